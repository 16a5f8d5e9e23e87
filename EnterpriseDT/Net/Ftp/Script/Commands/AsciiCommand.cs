using System;

using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;

namespace EnterpriseDT.Net.Ftp.Script.Commands
{
	/// <summary> ascii
	/// Command to change to ASCII transfer mode.
	/// </summary>
	internal class AsciiCommand : ScriptCommand
	{

		/// <summary>Execute this command. </summary>
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, string commandName, string arg)
		{
			// Applies to later transfers only; nothing is sent to the server here.
			ftp.TransferType = FTPTransferType.ASCII;

			return new CommandResult("Successfully set ASCII mode", "Type set to ASCII");
		}


		/// <summary>
		/// Return the help message
		/// </summary>
		public override string HelpMessage()
		{
			// The alias in parentheses is expected to be mapped to this command elsewhere.
			return "ascii (asc) - change to ASCII mode transfers (for text files).";
		}
	}
}
