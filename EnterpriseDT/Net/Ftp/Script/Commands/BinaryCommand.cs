using System;

using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;

namespace EnterpriseDT.Net.Ftp.Script.Commands
{
	/// <summary> binary
	/// Command to change to binary transfer mode. 
	/// </summary>
	internal class BinaryCommand : ScriptCommand
	{

		/// <summary>Execute the command. </summary>
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, string commandName, string arg)
		{
			ftp.TransferType = FTPTransferType.BINARY;
 
			return new CommandResult("Successfully set binary mode", "Type set to binary");
		}


		/// <summary>
		/// Return the help message
		/// </summary>
		public override string HelpMessage()
		{
			return "binary (bin)- change to binary mode transfers (for binary files, e.g. images).";
		}
	}
}
