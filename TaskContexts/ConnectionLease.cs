/*
 * Snapshots a connection's server directory, connect mode and transfer type at construction, and
 * later copies them onto another connection.
 */
using EnterpriseDT.Net.Ftp;

namespace TaskContexts
{
	internal class ConnectionLease
	{
		private string _serverDirectory;
		private FTPConnectMode _connectMode;
		private FTPTransferType _transferType;

		internal ConnectionLease(FTPConnection connection)
		{
			_serverDirectory = connection.ServerDirectory;
			_connectMode = connection.ConnectMode;
			_transferType = connection.TransferType;
		}

		public string ServerDirectory
		{
			get
			{
				return _serverDirectory;
			}
		}

		public FTPConnectMode ConnectMode
		{
			get
			{
				return _connectMode;
			}
		}

		public FTPTransferType TransferType
		{
			get
			{
				return _transferType;
			}
		}

		public void ApplyTo(ExFTPConnection connection)
		{
			// Only differing values are assigned, so matching settings trigger no setter. A null
			// snapshot directory leaves the target's directory unchanged.
			if (ServerDirectory != null && connection.ServerDirectory != ServerDirectory)
				connection.ServerDirectory = ServerDirectory;
			if (connection.ConnectMode != ConnectMode)
				connection.ConnectMode = ConnectMode;
			if (connection.TransferType != TransferType)
				connection.TransferType = TransferType;
		}
	}
}
