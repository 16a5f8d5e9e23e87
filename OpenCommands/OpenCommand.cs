/*
 * Opens a new connection from the settings held by the script engine and stores it on the engine
 * as the current connection. The optional parameter overrides host and port for this attempt only
 * and leaves the engine's values unchanged. Licence, credentials, protocol, timeout, connect mode
 * and active port range are copied onto the connection. Protocol-specific setup follows: host keys
 * and key or password login for SFTP and SCP, or TLS version, client certificate and name checks
 * for the other protocols. Setup and connect failures come back as error results rather than
 * exceptions.
 */
using System;
using EnterpriseDT.Util;
using EnterpriseDT.Net.Ftp.Ssl;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;
namespace OpenCommands
{
    /// <summary>
    /// Implements the OPENCommand
    /// </summary>
    class OpenCommand : ScriptCommand
    {
        public OpenCommand()
        {
            // This is the command that creates the connection, so it must be allowed to run
            // without one.
            this.MustBeConnected = false;
        }

        public override string HelpMessage()
        {
            return "open - Opens the connection to the remote server. The user and password must already be "
                + "set via the set command. Can also use 'connect'. If the remote host is not already set, "
                + "it must be supplied here (and will override any previous setting for this connection attempt). "
                + "The port number can also be optionally supplied (but the host must be provided). e.g. "
                + "open ftphost.example:21";
        }


        public override CommandResult Execute(ScriptEngine engine, ExFTPConnection connection, String commandName, String parameter)
        {
            // Already have a connection?
            if (connection != null && connection.IsConnected)
            {
                // An already open connection is refused rather than replaced; it has to be closed
                // first.
                string message = "Connection open - close before calling open";
                return new CommandResult(true, message, message);
            }

            // host must be set via setting or by passing the value here
            string host = engine.RemoteHost;
            int port = engine.Port;
            if (parameter != null && parameter.Length > 0)
            {
                // Splitting on ':' turns 'host.example:2121' into host 'host.example' and port
                // 2121. A bare host keeps the engine's port, and anything after a second colon is
                // ignored.
                string[] opens = parameter.Split(':');
                host = opens[0];
                if (opens.Length > 1)
                {
                    try
                    {
                        port = Int32.Parse(opens[1]);
                    }
                    catch (FormatException f)
                    {
                        string message = "Could not determine port number: '" + parameter + "'";
                        return new CommandResult(true, message, message, new ScriptException(message));
                    }
                }
            }


            // connect

            try
            {
                // The connection argument is null or closed at this point. A new
                // SecureFTPConnection replaces it for the rest of the method, and only the licence
                // check comes before configuring it.
                connection = new SecureFTPConnection();
                if (engine.LicenseProperties == null)
                {
                    string message1 = "License not found - cannot open connection";
                    return new CommandResult(true, message1, message1);
                }
                connection.LicenseOwner = engine.LicenseProperties.LicenseOwner;
                connection.LicenseKey = engine.LicenseProperties.LicenseKey;
                connection.Protocol = engine.Protocol;
                connection.UserName = engine.User;
                connection.Password = engine.Password;
                connection.ServerAddress = host;
                // A port of zero or less leaves ServerPort untouched.
                if (port > 0)
                    connection.ServerPort = port;
                // The engine's timeout is multiplied by 1000 because the connection timeout is in
                // milliseconds, e.g. 30 becomes 30000.
                connection.Timeout = engine.Timeout * 1000;
                connection.ConnectMode = engine.ConnectMode;

                // add event listeners
                connection.CommandSent += new FTPMessageHandler(engine.GetMessageCollector().OnCommandSent);
                // Both handlers come from the engine's message collector, so every command sent
                // and reply received during this session is gathered by the engine.
                connection.ReplyReceived += new FTPMessageHandler(engine.GetMessageCollector().OnReplyReceived);

                // The active-mode port range is applied only when both ends are positive;
                // otherwise the connection keeps its own range.
                if (engine.ActiveLowPort > 0 && engine.ActiveHighPort > 0)
                {
                    connection.ActivePortRange.LowPort = engine.ActiveLowPort;
                    connection.ActivePortRange.HighPort = engine.ActiveHighPort;
                }

                // use server validation if public key or known hosts supplied
                SecureFTPConnection ssl = (SecureFTPConnection)connection;
                // Validation starts as Automatic or None according to the engine flag. The FTPS
                // branch below may later relax Automatic so that it skips the name check.
                ssl.ServerValidation = engine.ServerValidation
                    ? SecureFTPServerValidationType.Automatic
                    : SecureFTPServerValidationType.None;


                if (engine.Protocol == FileTransferProtocol.SFTP || engine.Protocol == FileTransferProtocol.SCP)
                {

                    // For SFTP and SCP, both a single public key and a known-hosts file are loaded
                    // into the connection's known hosts. The single key is registered under the
                    // host actually being contacted, including a host given in the parameter.
                    if (engine.ServerPublicKey != null)
                        ssl.KnownHosts.AddKnownHost(host, engine.ServerPublicKey);

                    if (engine.KnownHosts != null)
                        ssl.KnownHosts.LoadKnownHosts(engine.KnownHosts);

                    // Validation with neither a key nor a known-hosts file is refused before
                    // connecting, because there would be nothing to compare the server's key with.
                    if (engine.ServerValidation && engine.ServerPublicKey == null && engine.KnownHosts == null)
                    {
                        string message2 = "Server public key or knownhosts must be supplied for server validation";
                        return new CommandResult(true, message2, message2);
                    }

                    // A client private key switches login to public-key authentication with its
                    // passphrase. Without one, password authentication uses the user name and
                    // password set above.
                    if (engine.ClientPrivateKey != null)
                    {
                        ssl.ClientPrivateKeyFile = engine.ClientPrivateKey;
                        ssl.ClientPrivateKeyPassphrase = engine.ClientPrivateKeyPass;
                        ssl.AuthenticationMethod = EnterpriseDT.Net.Ssh.AuthenticationType.PublicKey;
                    }
                    else
                    {
                        ssl.AuthenticationMethod = EnterpriseDT.Net.Ssh.AuthenticationType.Password;
                    }
                }
                else
                {
                    // DETECT leaves the connection's own maximum SSL version unchanged; any other
                    // engine value caps it.
                    if (engine.MaxSSLVersion != SSLFTPSSLVersion.DETECT)
                    {
                        ssl.MaxSSLVersion = engine.MaxSSLVersion;
                    }


                    // Use a client certificate if supplied
                    if (engine.ClientCertificate != null)
                    {
                        // A certificate without a passphrase is refused before any load is
                        // attempted. A load failure is returned with the exception's message
                        // instead of being rethrown.
                        if (engine.ClientPassphrase == null)
                        {
                            string message3 = "Password must be supplied for client certificate";
                            return new CommandResult(true, message3, message3);
                        }

                        try
                        {
                            ssl.ClientCertificate = SSLFTPCertificate.CreateFromFile(
                                engine.ClientCertificate, engine.ClientPassphrase);
                        }
                        catch (Exception e)
                        {
                            string message = "Failed to load client certificate: " + e.Message;
                            return new CommandResult(true, message, message, new ScriptException(message));
                        }
                    }

                    if (engine.CommonName != null)
                        ssl.ServerCommonName = engine.CommonName;

                    // Ignoring the common name takes effect only when validation is on; it
                    // downgrades Automatic to the mode that skips the name check.
                    if (engine.ServerValidation && engine.IgnoreCommonName)
                        ssl.ServerValidation = SecureFTPServerValidationType.AutomaticNoNameCheck;
                }

                // do the physical connect
                connection.Connect();
            }
            catch (Exception e)
            {
                // The port is included only when it is positive, e.g. 'host.example:21', and the
                // exception message follows on a new line.
                string message = "Failed to open connection to " + host + (port > 0 ? ":" + Convert.ToString(port) : "")
                    + "\n\r" + e.Message;

                return new CommandResult(true, message, message, new ScriptException(message));
            }

            // Always set the type back to binary
            connection.TransferType = FTPTransferType.BINARY;

            // Remember current connection in case shell wants to disconnect it
            engine.Ftp = connection;

            // Only this success path stores the connection on the engine, so every earlier return
            // leaves the engine's current connection unchanged.
            string connMessage = "Opened connection to " + host + (port > 0 ? ":" + Convert.ToString(port) : "");
            return new CommandResult(connMessage, connMessage);
        }
    }
}
