/*
 * Switches the data-channel protection of an explicit FTPS connection between encrypted and clear.
 * It can run under its own name with a parameter, or under the command names 'private' or 'clear',
 * where the name alone decides the level. SSL support and the protocol are checked before the
 * connection is touched. The chosen level is then sent through the connection's active client, and
 * the reply message repeats the name the command was called by.
 */
using System;
using EnterpriseDT.Net.Ftp.Script;
using EnterpriseDT.Net.Ftp.Ssl;
using EnterpriseDT.Net.Ftp;

namespace ProtectCommands
{
    class ProtectCommand : ScriptCommand
    {
        public override CommandResult Execute(ScriptEngine engine, ExFTPConnection connection, string commandName, string parameter)
        {
            if (!engine.IsSslSupported())
            {
                string errMsg = "protect is not supported in this product";
                return new CommandResult(true, errMsg, errMsg);
            }

            // Only explicit FTPS is accepted; implicit FTPS and every other protocol get an error
            // result.
            if (!(engine.Protocol == FileTransferProtocol.FTPSExplicit))
            {
                string errMsg = "protect can only be called for the ftps protocol";
                return new CommandResult(true, errMsg, errMsg);
            }

            // Parse the command in case scripts are being used
            SSLFTPDataProtectionType prot = SSLFTPDataProtectionType.Private;
            // Parameter matching ignores case, so 'P', 'private' and 'PRIVATE' give Private, while
            // 'c' or 'Clear' give Clear. The command name is compared case-sensitively. The
            // private test runs first, so a command named 'private' wins whatever the parameter
            // says.
            if (commandName.Equals("private") || parameter.ToUpper().Equals("private".ToUpper())
                || parameter.ToUpper().Equals("p".ToUpper()))
                prot = SSLFTPDataProtectionType.Private;
            else if (commandName.Equals("clear") || parameter.ToUpper().Equals("clear".ToUpper())
                || parameter.ToUpper().Equals("c".ToUpper()))
                prot = SSLFTPDataProtectionType.Clear;
            else
            {
                string errMsg = "'" + parameter + "' is not 'private' or 'clear'";
                return new CommandResult(true, errMsg, errMsg);
            }


            SSLFTPClient ssl = (SSLFTPClient)connection.ActiveClient;
            ssl.Prot(prot);

            // The message reuses the invoking name, e.g. 'clear succeeded' or 'protect succeeded'.
            return new CommandResult(commandName + " succeeded", commandName + " succeeded");
        }


        public override String HelpMessage()
        {
            return "protect (prot) - Change the protection level of the data channel. Supported options "
                + "are 'clear' (or 'c') to set data channels to unencrypted and "
                + " 'private' (or 'p') to set data channels to encrypted. e.g. 'protect clear' or 'prot c'. "
                + "Alternatively 'private' has the same effect as 'protect private', and 'clear' has the "
                + "same effect as 'protect clear'. ";
        }
    }
}
