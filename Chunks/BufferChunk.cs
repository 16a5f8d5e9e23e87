/*
 * Fixed-size byte array holding one run of unread bytes, which starts at offset and is count bytes
 * long. Writes append after that run and reads advance offset, so space before offset comes back
 * only through Reset.
 */
using System;

namespace Chunks
{
    internal class BufferChunk
    {
        private byte[] data;
        private int offset = 0;
        private int count = 0;
        
        internal BufferChunk(int size)
        {
            data = new byte[size];
            Reset();
        }
        
        internal void Reset()
        {
            offset = 0;
            count = 0;
        }
        
        /// <summary>
        /// Appends at offset+count, and throws instead of copying part of the input when length
        /// exceeds the space left.
        /// </summary>
        internal void CopyIn(byte[] source, int sourceOffset, int length)
        {
            if (length > GetAvailable())
                throw new ApplicationException("Copy buffer overwrite");
                
            Buffer.BlockCopy(source, sourceOffset, data, offset + count, length);
            count += length;
        }
        
        internal byte[] GetArray()
        {
            return data;
        }
        
        internal int GetUsedCount()
        {
            return count;
        }
        
        internal void SetUsedCount(int value)
        {
            count = value;
        }
        
        internal int GetOffset()
        {
            return offset;
        }
        
        internal void SetOffset(int value)
        {
            offset = value;
        }
        
        /// <summary>
        /// This is the space after the unread run: a 10-byte chunk with offset 4 and count 3 has 3
        /// bytes left.
        /// </summary>
        internal int GetAvailable()
        {
            return data.Length - offset - count;
        }
    }
}
