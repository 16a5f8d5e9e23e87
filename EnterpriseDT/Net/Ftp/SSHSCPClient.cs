using System;
using System.IO;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// SCP client: files are copied with the server's scp command over an exec channel;
	/// commands run over exec channels too. Directory and file operations need SFTP.
	/// </summary>
	public class SSHSCPClient : SSHClientBase
	{
		private static Logger log = Logger.GetLogger("SSHSCPClient");

		/// <summary>
		/// Standard SSH port
		/// </summary>
		public const int DEFAULT_PORT = 22;

		public SSHSCPClient()
		{
		}

		/// <summary>
		/// Opens an exec channel running command, its data going to a buffer the SCP channel
		/// reads
		/// </summary>
		private SCPChannel OpenChannel(string command)
		{
			CheckConnected();
			log.Debug("SCP command: " + command);
			SCPChannel channel = new SCPChannel(connection, connection.NextChannelId());
			SCPChannelReceiver receiver = new SCPChannelReceiver(connectionReceiver);
			// A non-positive connection timeout is passed to the buffer as 0.
			ReceiveBuffer buffer = new ReceiveBuffer(ReceiveBuffer.Direction.Read, connection.Param.Timeout > 0 ? connection.Param.Timeout : 0);
			receiver.SetDataSink(buffer);
			channel.TransferBuffer = buffer;
			connection.OpenSessionChannel(channel, receiver, "exec", command);
			return channel;
		}

		/// <summary>
		/// A path quoted for the remote shell
		/// </summary>
		private static string Quote(string path)
		{
			// Wraps the path in single quotes and turns each embedded quote into '\'' so the
			// remote shell sees one literal argument: a'b becomes 'a'\''b'.
			return "'" + path.Replace("'", "'\\''") + "'";
		}

		internal override void GetStream(Stream dest, string remoteFile)
		{
			SCPChannel channel = OpenChannel("scp -f " + Quote(remoteFile));
			try
			{
				long size = channel.ReceiveFileHeader();
				long count = 0, lastNotified = 0;
				// At least one byte even when TransferBufferSize is zero, so every read can make
				// progress.
				byte[] buf = new byte[Math.Max(1, TransferBufferSize)];
				while (count < size)
				{
					if (cancelTransfer)
						throw new FTPException("Transfer cancelled");
					// Never asks for more than the bytes still due, so whatever the server sends
					// after the file data stays on the channel for FinishTransfer. With size 10000
					// and a 32700-byte buffer, one read asks for at most 10000.
					int n = channel.ReadData(buf, 0, (int)Math.Min(buf.Length, size - count));
					if (n <= 0)
						throw new IOException("SCP received an unexpected EOF");
					dest.Write(buf, 0, n);
					count += n;
					OnBytesTransferred(remoteFile, count, 0, ref lastNotified, false);
				}
				channel.FinishTransfer();
				OnBytesTransferred(remoteFile, count, 0, ref lastNotified, true);
			}
			finally
			{
				channel.Close();
			}
		}

		/// <summary>
		/// scp needs the size first, so src is read to its end before it is sent
		/// </summary>
		internal override long PutStream(Stream src, string remoteFile, bool append)
		{
			// Rejected before src is read or a channel is opened.
			if (append)
				throw new FTPException("SCP cannot append to a file");
			MemoryStream data = new MemoryStream();
			src.CopyTo(data);
			SCPChannel channel = OpenChannel("scp -t " + Quote(remoteFile));
			try
			{
				// The remote scp -t must acknowledge before the file header is sent.
				channel.ReadAck();
				channel.SendFileHeader(EnterpriseDT.Util.PathUtil.GetFileName(remoteFile), data.Length);
				long count = 0, lastNotified = 0;
				// GetBuffer returns the backing array, which can be longer than data.Length. The
				// loop is bounded by data.Length, so spare capacity is never sent.
				byte[] buf = data.GetBuffer();
				int chunk = Math.Max(1, TransferBufferSize);
				while (count < data.Length)
				{
					if (cancelTransfer)
						throw new FTPException("Transfer cancelled");
					int n = (int)Math.Min(chunk, data.Length - count);
					channel.WriteData(buf, (int)count, n);
					count += n;
					OnBytesTransferred(remoteFile, count, 0, ref lastNotified, false);
				}
				// The file end goes before EOF, and the final progress event follows both.
				channel.SendFileEnd();
				channel.SendEof();
				OnBytesTransferred(remoteFile, count, 0, ref lastNotified, true);
				return count;
			}
			finally
			{
				channel.Close();
			}
		}

		// ---------------------------------------------------------------- not in SCP

		private static FTPException NotSupported(string operation)
		{
			return new FTPException(operation + " is not supported by SCP (use SFTP)");
		}

		public override string Pwd() { throw NotSupported("Pwd"); }
		public override void ChDir(string dir) { throw NotSupported("ChDir"); }
		public override void CdUp() { throw NotSupported("CdUp"); }
		public override void MkDir(string dir) { throw NotSupported("MkDir"); }
		public override void RmDir(string dir) { throw NotSupported("RmDir"); }
		public override void Delete(string remoteFile) { throw NotSupported("Delete"); }
		public override void Rename(string from, string to) { throw NotSupported("Rename"); }
		public override long Size(string remoteFile) { throw NotSupported("Size"); }
		public override DateTime ModTime(string remoteFile) { throw NotSupported("ModTime"); }
		public override void SetModTime(string remoteFile, DateTime modTime) { throw NotSupported("SetModTime"); }
		public override bool Exists(string remoteFile) { throw NotSupported("Exists"); }
		public override string[] Dir(string dirname, bool full) { throw NotSupported("Dir"); }
		public override FTPFile[] DirDetails(string dirname, FTPFileCallback dirListCallback) { throw NotSupported("DirDetails"); }
		public override uint GetRemoteCRC(string path, long offset, int length) { throw NotSupported("GetRemoteCRC"); }
	}
}
