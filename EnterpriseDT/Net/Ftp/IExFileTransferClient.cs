using System;

using EnterpriseDT.Net.Proxy;
using EnterpriseDT.Util.Socks;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// What <see cref="ExFTPClient"/>, the HTTP client and the SSH clients share beyond
	/// <see cref="IFileTransferClient"/>: multiple-file operations, proxies, throttling,
	/// CRCs and licensing.
	/// </summary>
	public interface IExFileTransferClient : IFileTransferClient
	{
		int CountBeforeSleep { get; set; }

		bool SleepEnabled { get; set; }

		int SleepTime { get; set; }

		/// <summary>
		/// Passed to each bulk put and get call in SSHClientBase.
		/// </summary>
		bool DetectTransferMode { get; set; }

		SocksContext SocksContext { get; set; }

		ProxySettings ProxySettings { get; set; }

		string LicenseOwner { get; set; }

		string LicenseKey { get; set; }

		void Unlock(string owner, string key);

		/// <summary>Maximum bytes a second (-1 or 0: no limit)</summary>
		int MaxTransferRate { get; set; }

		/// <summary>
		/// CRC of length bytes from offset in a local file. GetRemoteCRC takes the same range on
		/// the server.
		/// </summary>
		uint GetLocalCRC(string path, long offset, int length);

		uint GetRemoteCRC(string path, long offset, int length);

		/// <summary>
		/// With includeSubdirectories set, the listing descends through the bulk operations.
		/// </summary>
		FTPFile[] DirDetails(string directory, bool includeSubdirectories);

		void MultipleDelete(string wildcard);

		void MultipleDelete(FileFilter filter);

		void MultipleDelete(string remoteDir, string wildcard, bool recurse);

		void MultipleDelete(string remoteDir, FileFilter filter, bool recurse);

		void MultipleDeleteDirectories(string remoteDir);

		void MultiplePut(string localDir, string wildcard);

		void MultiplePut(string localDir, FileFilter filter);

		void MultiplePut(string localDir, string remoteDir, string wildcard, bool recurse);

		void MultiplePut(string localDir, string remoteDir, FileFilter filter, bool recurse);

		void MultipleGet(string localDir, string wildcard);

		void MultipleGet(string localDir, FileFilter filter);

		void MultipleGet(string localDir, string remoteDir, string wildcard, bool recurse);

		void MultipleGet(string localDir, string remoteDir, FileFilter filter, bool recurse);
	}
}
