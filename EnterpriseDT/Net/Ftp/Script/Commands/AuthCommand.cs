using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;

namespace EnterpriseDT.Net.Ftp.Script.Commands
{
	/// <summary> auth
	/// Command to auth FTP connection to secure mode. 
	/// </summary>
	internal class AuthCommand : ScriptCommand
	{

		/// <summary>Execute the command. </summary>
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, string commandName, string arg)
		{
			// Reported as an error result instead of throwing, so the script keeps running.
			if(!engine.SupportsSSL())
			{
				string msg = "auth is not supported in this product";
				return new CommandResult(true, msg, msg);
			}

			// check protocol
			if(engine.Protocol != FileTransferProtocol.FTP)
			{
				string msg = "auth can only be called for the ftp protocol";
				return new CommandResult(true, msg, msg);
			}

			// The cast holds because SupportsSSL above is true only for the secure connection
			// type.
			SecureFTPConnection ftpSSL = (SecureFTPConnection)ftp;
			
			// force connection into secure mode
			ftpSSL.SecureConnection();

			// now we're using ftps
			engine.Protocol = FileTransferProtocol.FTPSExplicit;

			return new CommandResult("auth successful","Connection now secure");
		}


		/// <summary>
		/// Return the help message
		/// </summary>
		public override string HelpMessage()
		{
			return "auth - Change from unencrypted 'plain' FTP into secure FTP. Supported options are ssl, tls, or tls-c. e.g. auth tls";
		}

	}

}
