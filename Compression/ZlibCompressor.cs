/*
 * Wraps one BouncyCastle ZStream that either deflates or inflates, turning each byte array passed
 * to Compress or Decompress into a complete output array. Init selects the direction and, for
 * deflate, the level, and must run before either call. The stream keeps its state across calls, so
 * successive inputs form one continuous compressed stream. Both directions use the shared BUFSIZE
 * scratch array tmp. Each filled chunk is copied into that direction's MemoryStream, which is
 * emptied at the start of every call, so calls on one instance must not overlap.
 */
using System.IO;

namespace Compression
{
    class ZlibCompressor : ICompressor
    {
        /// <summary>
        /// Size of each output chunk: one deflate or inflate pass writes at most this many bytes
        /// into tmp before they are copied out.
        /// </summary>
        private static int BUFSIZE = 16384;

        private Org.BouncyCastle.Utilities.Zlib.ZStream stream;
        private EnterpriseDT.Net.Ftp.Ssh.CompressionType type;
        private MemoryStream compress_buffer;
        private MemoryStream uncompress_buffer;
        private byte[] tmp;

        public ZlibCompressor()
            : base()
        {
            stream = new Org.BouncyCastle.Utilities.Zlib.ZStream();
            tmp = new byte[BUFSIZE];
            uncompress_buffer = new MemoryStream(BUFSIZE);
            compress_buffer = new MemoryStream(BUFSIZE);
        }

        public void Init(EnterpriseDT.Net.Ftp.Ssh.CompressionType t, int compression_level)
        {
            type = t;

            if (t == EnterpriseDT.Net.Ftp.Ssh.CompressionType.DEFLATER)
            {
                stream.deflateInit(compression_level);
            }
            else if (t == EnterpriseDT.Net.Ftp.Ssh.CompressionType.INFLATER)
            {
                stream.inflateInit();
            }
        }

        public byte[] Compress(byte[] buffer)
        {
            // Resetting position and length reuses the buffer's grown capacity instead of
            // allocating a new stream per call.
            compress_buffer.Position = 0;
            compress_buffer.SetLength(0);

            stream.next_in = buffer;
            stream.next_in_index = 0;
            stream.avail_in = buffer.Length;

            do
            {
                stream.next_out = tmp;
                stream.next_out_index = 0;
                stream.avail_out = BUFSIZE;

                // A partial flush makes deflate emit all output for this input now, rather than
                // holding some back for a later call.
                int status = stream.deflate(Org.BouncyCastle.Utilities.Zlib.ZStream.Z_PARTIAL_FLUSH);
                if (status != Org.BouncyCastle.Utilities.Zlib.ZStream.Z_OK)
                {
                    throw new IOException("compress: deflate returned error status: " + status);
                }

                // avail_out counts the unused space left in tmp, so this is the number of bytes
                // produced. When it reaches zero the chunk was full and another pass runs. For
                // 40000 bytes of output the passes write 16384, 16384, then 7232.
                int count = (BUFSIZE - stream.avail_out);
                compress_buffer.Write(tmp, 0, count);
            } while (stream.avail_out == 0);

            return compress_buffer.ToArray();
        }

        public byte[] Decompress(byte[] buffer)
        {
            uncompress_buffer.Position = 0;
            uncompress_buffer.SetLength(0);

            stream.next_in = buffer;
            stream.next_in_index = 0;
            stream.avail_in = buffer.Length;

            while (true)
            {
                stream.next_out = tmp;
                stream.next_out_index = 0;
                stream.avail_out = BUFSIZE;

                int status = stream.inflate(Org.BouncyCastle.Utilities.Zlib.ZStream.Z_PARTIAL_FLUSH);
                switch (status)
                {
                    case Org.BouncyCastle.Utilities.Zlib.ZStream.Z_OK:
                        // Z_OK loops again even when tmp was not filled; only the buffer-error and
                        // stream-end statuses leave the loop.
                        uncompress_buffer.Write(tmp, 0, BUFSIZE - stream.avail_out);
                        continue;

                    case Org.BouncyCastle.Utilities.Zlib.ZStream.Z_BUF_ERROR:
                        // Z_BUF_ERROR means inflate could make no further progress with the input
                        // given, so the output gathered so far is the result.
                        return uncompress_buffer.ToArray();

                    case Org.BouncyCastle.Utilities.Zlib.ZStream.Z_STREAM_END:
                        uncompress_buffer.Write(tmp, 0, BUFSIZE - stream.avail_out);
                        return uncompress_buffer.ToArray();

                    default:
                        throw new IOException("uncompress: inflate returned error status: " + status);
                }
            }
        }
    }
}
