using System;
using System.IO;
using System.Text;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// What a connection asks of the client of its protocol: FTP and FTPS
	/// (<see cref="FTPClient"/>), SFTP, SCP and HTTP.
	/// </summary>
	public interface IFileTransferClient
	{
		/// <summary>True while connected to the server</summary>
		bool IsConnected { get; }

		/// <summary>The server's address</summary>
		string RemoteHost { get; set; }

		/// <summary>The server's port</summary>
		int ControlPort { get; set; }

		/// <summary>Socket timeout in milliseconds (0 means none)</summary>
		int Timeout { get; set; }

		/// <summary>ASCII or binary transfers</summary>
		FTPTransferType TransferType { get; set; }

		/// <summary>Whether stream transfers close the stream when done</summary>
		bool CloseStreamsAfterTransfer { get; set; }

		/// <summary>The encoding of ASCII transfers and listings</summary>
		Encoding DataEncoding { get; set; }

		/// <summary>Whether listings include hidden files</summary>
		bool ShowHiddenFiles { get; set; }

		/// <summary>The server's greeting</summary>
		string[] WelcomeMessage { get; }

		/// <summary>Whether a failed download deletes the partial local file</summary>
		bool DeleteOnFailure { get; set; }

		/// <summary>The size of the transfer buffers</summary>
		int TransferBufferSize { get; set; }

		/// <summary>Bytes between BytesTransferred events</summary>
		long TransferNotifyInterval { get; set; }

		/// <summary>Whether listings raise BytesTransferred</summary>
		bool TransferNotifyListings { get; set; }

		/// <summary>True if the next transfer resumes</summary>
		bool IsResuming { get; }

		/// <summary>Raised as bytes are transferred</summary>
		event BytesTransferredHandler BytesTransferred;

		/// <summary>Raised when a transfer starts</summary>
		event TransferHandler TransferStartedEx;

		/// <summary>Raised when a transfer ends</summary>
		event TransferHandler TransferCompleteEx;

		/// <summary>Connects to the server</summary>
		void Connect();

		/// <summary>Leaves the server politely and closes the connection</summary>
		void Quit();

		/// <summary>Closes the connection at once</summary>
		void QuitImmediately();

		/// <summary>True if the server still answers</summary>
		bool TestConnection();

		void Get(Stream destStream, string remoteFile);

		void Get(string localPath, string remoteFile);

		byte[] Get(string remoteFile);

		void Put(byte[] bytes, string remoteFile);

		void Put(byte[] bytes, string remoteFile, bool append);

		void Put(string localPath, string remoteFile);

		void Put(string localPath, string remoteFile, bool append);

		long Put(Stream srcStream, string remoteFile);

		long Put(Stream srcStream, string remoteFile, bool append);

		void ChDir(string dir);

		void CdUp();

		string Pwd();

		void MkDir(string dir);

		void RmDir(string dir);

		void Delete(string remoteFile);

		void Rename(string from, string to);

		long Size(string remoteFile);

		DateTime ModTime(string remoteFile);

		void SetModTime(string remoteFile, DateTime modTime);

		bool Exists(string remoteFile);

		string[] Dir();

		string[] Dir(string dirname);

		string[] Dir(string dirname, bool full);

		FTPFile[] DirDetails();

		FTPFile[] DirDetails(string dirname);

		FTPFile[] DirDetails(string dirname, FTPFileCallback dirListCallback);

		/// <summary>Makes the next transfer resume from the destination's size</summary>
		void Resume();

		/// <summary>Makes the next download resume from the offset</summary>
		void ResumeDownload(long offset);

		/// <summary>Cancels a Resume not yet used</summary>
		void CancelResume();

		/// <summary>Stops the transfer in progress</summary>
		void CancelTransfer();
	}
}
