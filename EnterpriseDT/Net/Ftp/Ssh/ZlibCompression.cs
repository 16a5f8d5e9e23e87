/*
 * Wraps a zlib ZStream to compress or decompress SSH payloads, with Init choosing one direction
 * per instance. Compress and Uncompress each clear a reusable output MemoryStream, hand the whole
 * input buffer to the stream and drain output through the 16384-byte tmp buffer until no more
 * comes. The ZStream keeps its state across calls, so successive buffers for one direction go
 * through the same instance in order.
 */
using Org.BouncyCastle.Utilities.Zlib;

namespace EnterpriseDT.Net.Ftp.Ssh
{
	/// <summary>
	/// ZlibCompression
	/// </summary>
    class ZlibCompression : SSHCompression
	{
		private static int BUF_SIZE=16384;
		private ZStream stream;
		private CompressionType type;
        private System.IO.MemoryStream compressStream;
        private System.IO.MemoryStream uncompressStream;
		private byte[] tmp;

		/// <summary>
		/// Constructor
		/// </summary>
		public ZlibCompression()
		{
			this.stream=new ZStream();
            this.tmp = new byte[BUF_SIZE];
            uncompressStream = new System.IO.MemoryStream(BUF_SIZE);
            compressStream = new System.IO.MemoryStream(BUF_SIZE);
		}

		/// <summary>
		/// Initialise the compression
		/// </summary>
		/// <param name="type">compression or uncompression</param>
		/// <param name="level">compression level</param>
		public void Init(CompressionType type, int level)
		{
			// A type other than DEFLATER or INFLATER leaves the stream without deflateInit or
			// inflateInit.
			this.type=type;
			if(type==CompressionType.DEFLATER)
			{
				stream.deflateInit(level);
			}
			else if(type==CompressionType.INFLATER)
			{
				stream.inflateInit();
			}
		}

		/// <summary>
		/// Compress byte array
		/// </summary>
		/// <param name="buffer">byte array to compress</param>
		/// <returns>compressed res</returns>
		public byte[] Compress(byte[] buffer)
		{
			compressStream.Position = 0;
			compressStream.SetLength(0);
			stream.next_in=buffer;
			stream.next_in_index=0;
			stream.avail_in=buffer.Length;
			do
			{
				stream.next_out=tmp;
				stream.next_out_index=0;
				stream.avail_out=BUF_SIZE;
				// Partial flush pushes out all compressed bytes for this buffer without ending the
				// stream, so the peer can decode each buffer as it arrives.
				int status=stream.deflate(JZlib.Z_PARTIAL_FLUSH);
				if(status!=JZlib.Z_OK)
				{
					throw new System.IO.IOException("compress: deflate returned error status: "+status);
				}
				// If tmp was filled exactly, avail_out is 0 and more output may remain, so the
				// loop runs again; e.g. 40000 output bytes drain as 16384, 16384, then 7232.
				int len=BUF_SIZE-stream.avail_out;
				
				compressStream.Write(tmp, 0, len);
			}while(stream.avail_out==0);

			return compressStream.ToArray();
		}

		/// <summary>
		/// Uncompress the data
		/// </summary>
		/// <param name="buffer">byte array to uncompress</param>
		/// <returns>uncompressed result</returns>
		public byte[] Uncompress(byte[] buffer)
		{
			uncompressStream.Position = 0;
			uncompressStream.SetLength(0);
			
			stream.next_in=buffer;
			stream.next_in_index=0;
			stream.avail_in=buffer.Length;
			
			while(true)
			{
				stream.next_out=tmp;
				stream.next_out_index=0;
				stream.avail_out=BUF_SIZE;
				
				int status=stream.inflate(JZlib.Z_PARTIAL_FLUSH);
				switch(status)
				{
					case JZlib.Z_OK:
						// More output may follow, so the loop continues with a fresh tmp.
						uncompressStream.Write(tmp, 0, BUF_SIZE-stream.avail_out);
						break;
					
					// Treated as completion rather than failure, so the output gathered so far is
					// returned.
					case JZlib.Z_BUF_ERROR:
						// no more input to process
						return uncompressStream.ToArray();

					case JZlib.Z_STREAM_END:
						uncompressStream.Write(tmp, 0, BUF_SIZE-stream.avail_out);
						return uncompressStream.ToArray();

					// Any other status, such as corrupt input, aborts with an IOException carrying
					// the status code.
					default:		
						throw new System.IO.IOException("uncompress: inflate returned error status: "+status); 
				}	
			}	//while
		}//uncompress
	}	//ZlibCompression
}
