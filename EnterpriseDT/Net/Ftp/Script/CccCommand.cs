/*
 * Handles the ccc script command. It checks that the engine reports SSL support and that the
 * protocol is explicit FTPS, then casts the connection's active client to SSLFTPClient and clears
 * its control channel.
 */
using System;
using EnterpriseDT.Net.Ftp.Ssl;

namespace EnterpriseDT.Net.Ftp.Script
{
    internal class CccCommand : ScriptCommand
	{
		
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, System.String command, System.String args)
		{
			if (!engine.SupportsSSL())
			{
				System.String msg = "ccc is not supported in this product";
				return new CommandResult(true, msg, msg);
			}
			
			if (engine.Protocol != FileTransferProtocol.FTPSExplicit)
			{
				System.String msg = "ccc can only be called for the ftps protocol";
				return new CommandResult(true, msg, msg);
			}
			
			
			// Both checks above return early, so this cast runs only when SSL is supported and the
			// protocol is FTPSExplicit.
			SSLFTPClient client = (SSLFTPClient) ftp.ActiveClient;
			client.ClearControlChannel();
			return new CommandResult("ccc called successfully", "Commands now unencrypted");
		}

		public override System.String HelpMessage()
		{
			return "ccc - clears the control channel, setting it back to plain unencrypted text." + 
					"This can be useful when using firewalls, which need to be able to inspect " +
					"the control channel to open data channel ports.";
		}
	}
}
