using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Ssl;
using EnterpriseDT.Net.Ftp.Script;

namespace EnterpriseDT.Net.Ftp.Script.Commands
{
	/// <summary> ccc
	/// Command to clear the control channel. 
	/// </summary>
	internal class ClearControlChannelCommand : ScriptCommand
	{

		/// <summary>Execute the command. </summary>
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, string commandName, string arg)
		{
			// Unsupported products get an error result instead of a failed cast below.
			if(!engine.SupportsSSL())
			{
				string msg = "ccc is not supported in this product";
				return new CommandResult(true, msg, msg);
			}

			// check protocol
			if(engine.Protocol != FileTransferProtocol.FTPSExplicit)
			{
				string msg = "ccc can only be called for the ftps protocol";
				return new CommandResult(true, msg, msg);
			}

			// clear control channel
			SSLFTPClient f = (SSLFTPClient)ftp.ActiveClient;
			// The protocol stays FTPSExplicit afterwards, so ccc can be called again.
			f.ClearControlChannel();
			return new CommandResult("ccc called successfully","Commands now unencrypted");
		}


		/// <summary>
		/// Return the help message
		/// </summary>
		public override string HelpMessage()
		{
			return "ccc - clears the control channel, setting it back to plain unencrypted text.This can be useful when using firewalls, which need to be able to inspect the control channel to open data channel ports.";
		}

	}
}
