/*
 * Reports the connection's version string together with its build timestamp, without requiring a
 * connection; Execute returns the text that VersionMessage builds.
 */
using System;
using System.Text;
using EnterpriseDT.Net.Ftp;

namespace EnterpriseDT.Net.Ftp.Script
{
	/// <summary>
	/// Handles the 'version' command.
	/// </summary>
	public class VersionCommand : ScriptCommand
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public VersionCommand() : base () {
			MustBeConnected = false;
		}

		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp,
			string command, string args) {
			return new CommandResult(null, VersionMessage(ftp));
		}
		
		public override string HelpMessage() {
			return "version (ver) - displays version details.";
		}

		/// <summary>
		/// Formats the text as "version (built timestamp)". The ftp argument must be non-null
		/// because its properties are read directly.
		/// </summary>
		public static string VersionMessage(ExFTPConnection ftp) {
			StringBuilder builder = new StringBuilder(ftp.Version);
			builder.Append(" (built ").Append(ftp.BuildTimestamp).Append(")");
			return builder.ToString();
		}
	}
}
