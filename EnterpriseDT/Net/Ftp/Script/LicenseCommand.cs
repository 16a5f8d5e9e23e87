/*
 * Shows license details, optionally replacing them first: an argument of exactly two
 * whitespace-separated tokens becomes a new LicenseProperties on the engine. The report names a
 * trial or production licence and says whether it has expired by comparing ExpiryDate with the
 * current time.
 */
using System;
using System.Text;
using EnterpriseDT.Util.License;

namespace EnterpriseDT.Net.Ftp.Script
{
    internal class LicenseCommand : ScriptCommand
	{
		public LicenseCommand()
		{
			MustBeConnected = false;
		}
		
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, System.String command, System.String args)
		{
			if (args.Trim().Length > 0)
			{
				// Split() with no separators splits on single whitespace characters. Two spaces
				// between owner and key therefore give three tokens, one of them empty, and the
				// values are ignored.
				System.String[] tokens = args.Split();
				if (tokens.Length == 2)
				{
					engine.LicenseProperties = new EnterpriseDT.Util.License.LicenseProperties(tokens[0], tokens[1]);
				}
			}
			
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			EnterpriseDT.Util.License.LicenseProperties license = engine.LicenseProperties;
			if (license != null)
			{
				System.String expires = license.ExpiryDate.ToString();
				System.String tline1 = "Production licence";
				if (license.IsTrial())
				{
					tline1 = "Trial licence";
				}
				sb.Append(tline1);
				if (license.ExpiryDate.CompareTo(System.DateTime.Now) < 0)
					sb.Append(" has expired");
				else
					sb.Append(" expires ").Append(expires);
			}
			else
			{
				sb.Append("No license found");
			}
			return new CommandResult(null, sb.ToString());
		}
		
		public override System.String HelpMessage()
		{
			return "license (licence) - display license details.";
		}
	}
}
