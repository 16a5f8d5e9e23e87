/*
 * Shows the licence held by the script engine and can optionally replace it. A parameter made of
 * exactly two whitespace-separated words is stored on the engine as owner and key before the
 * report. The report then names the engine's licence as trial or production and gives either its
 * expiry date or the fact that it has expired.
 */
using System;
using EnterpriseDT.Util;
using EnterpriseDT.Util.License;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;
using System.Text;

namespace LicenseCommands
{
    /// <summary>
    /// Implements the License command
    /// </summary>
    class LicenseCommand : ScriptCommand
    {
        public LicenseCommand()
        {
            this.MustBeConnected = false;
        }

        public override CommandResult Execute(ScriptEngine engine, ExFTPConnection connection, string commandName,
            string parameter)
        {
            // use supplied license owner and license key
            if (parameter.Trim().Length > 0)
            {
                // Split() with no arguments splits on any whitespace and keeps empty entries, so
                // owner and key separated by two spaces give three parts and are ignored without a
                // message.
                string[] bits = parameter.Split();
                if (bits.Length == 2)
                {
                    engine.LicenseProperties = new LicenseProperties(bits[0], bits[1]);
                }
            }

            StringBuilder sb = new StringBuilder();
            LicenseProperties lp = engine.LicenseProperties;
            if (lp != null)
            {
                string expiry = lp.ExpiryDate.ToString();
                string type = "Production licence";
                if (lp.IsTrial())
                {
                    type = "Trial licence";
                }

				sb.Append(type);
                // An expiry date earlier than the current time replaces the date with ' has
                // expired'.
                if (lp.ExpiryDate.CompareTo(DateTime.Now) < 0)
					sb.Append(" has expired");
				else
					sb.Append(" expires ").Append(expiry);
            }
            else
            {
                sb.Append("No license found");
            }

            return new CommandResult(null, sb.ToString());
        }

        public override String HelpMessage()
        {
            return "license (licence) - display license details.";
        }
    }
}
