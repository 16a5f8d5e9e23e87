/*
 * Opens a new SecureFTPConnection from the engine's settings and stores it on the engine as Ftp.
 * An already connected ftp argument is refused; otherwise a host[:port] argument overrides the
 * engine's host and port for this attempt. Common settings are applied first: license, protocol,
 * credentials, timeout, connect mode, message logging and active port range. Then come either SSH
 * settings for SFTP and SCP or SSL settings for other protocols, before Connect is called. Any
 * exception during setup or Connect becomes a failed result rather than propagating.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using EnterpriseDT.Net.Ftp.Ssl;
using EnterpriseDT.Net.Ftp.Script;
using EnterpriseDT.Net.Ssh;

namespace EnterpriseDT.Net.Ftp.Script
{
    internal class OpenCommand : ScriptCommand
	{
		public OpenCommand()
		{
			MustBeConnected = false;
		}
		
		public override System.String HelpMessage()
		{
			return "open - Opens the connection to the remote server. The user and password must already be set via " + 
					"the set command. Can also use 'connect'. If the remote host is not already set, it must be supplied " +
					"here (and will override any previous setting for this connection attempt). The port number can also be optionally supplied " + 
					"(but the host must be provided). e.g. open ftpserver.example:21";
		}
		
		/// <summary> Opens a connection to the remote server</summary>
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, System.String command, System.String args)
		{
			// Only a connected passed-in connection blocks this; a disconnected one is replaced
			// below.
			if (ftp != null && ftp.IsConnected)
			{
				System.String msg = "Connection open - close before calling open";
				return new CommandResult(true, msg, msg);
			}

			System.String host = engine.RemoteHost;
			int port = engine.Port;

			if (args != null && args.Length > 0)
			{
				// Splitting on ':' turns 'server:2121' into host 'server' and port 2121; with no
				// colon the engine's port is kept.
				System.String[] hostPart = args.Split(new char[] { ':' });
				host = hostPart[0];
				if (hostPart.Length > 1)
				{
					try
					{
						port = System.Int32.Parse(hostPart[1]);
					}
					catch (System.FormatException)
					{
						System.String msg = "Could not determine port number: '" + args + "'";
						return new CommandResult(true, msg, msg, new ScriptException(msg));
					}
				}
			}
			
			try
			{	
				// A fresh connection is always created, replacing whatever was passed in as ftp.
				ftp = new SecureFTPConnection();
				// Without license properties on the engine, no settings are applied and no
				// connection is attempted.
				if (engine.LicenseProperties == null)
				{
					System.String serverMsg = "License not found - cannot open connection";
					return new CommandResult(true, serverMsg, serverMsg);
				}
				ftp.LicenseOwner = engine.LicenseProperties.LicenseOwner;
				ftp.LicenseKey = engine.LicenseProperties.LicenseKey;
				
				ftp.Protocol = engine.Protocol;
				ftp.UserName = engine.User;
				ftp.Password = engine.Password;
				ftp.ServerAddress = host;
				// A port of 0 or less leaves the connection's default port.
				if (port > 0)
					ftp.ServerPort = port;
				// engine.Timeout is multiplied by 1000, so 30 becomes 30000.
				ftp.Timeout = engine.Timeout * 1000;	// ms
				ftp.ConnectMode = engine.ConnectMode;
				// Every command sent and reply received is appended to the engine's shared
				// MessageCollector list.
				ftp.CommandSent += new FTPMessageHandler(engine.MessageCollector.LogCommand);
				ftp.ReplyReceived += new FTPMessageHandler(engine.MessageCollector.LogReply);
				// The active port range is set only when both bounds are positive.
				if (engine.ActiveLowPort > 0 && engine.ActiveHighPort > 0)
				{
					ftp.ActivePortRange.LowPort = engine.ActiveLowPort;
					ftp.ActivePortRange.HighPort = engine.ActiveHighPort;
				}

				SecureFTPConnection sftp = (SecureFTPConnection) ftp;
				// Validation starts as Automatic or None from the engine flag; the FTPS branch may
				// later relax Automatic to AutomaticNoNameCheck.
				sftp.ServerValidation = engine.ServerValidation ? SecureFTPServerValidationType.Automatic : SecureFTPServerValidationType.None;
				if (engine.Protocol == FileTransferProtocol.SFTP || 
					engine.Protocol == FileTransferProtocol.SCP)
				{
					// A single public key and a known-hosts file can both be loaded. The check
					// below only requires that at least one was given when validation is on.
					if (engine.ServerPublicKey != null)
						sftp.KnownHosts.AddKnownHost(host, engine.ServerPublicKey);
					if (engine.KnownHosts != null)
						sftp.KnownHosts.LoadKnownHosts(engine.KnownHosts);

					if (engine.ServerValidation && engine.ServerPublicKey == null && engine.KnownHosts == null)
					{
						System.String s = "Server public key or knownhosts must be supplied for " +
								"server validation";
						return new CommandResult(true, s, s);
					}
					
					// A private key switches authentication to public key, with its passphrase;
					// otherwise password authentication is used.
					if (engine.ClientPrivateKey != null)
					{
						sftp.ClientPrivateKeyFile = engine.ClientPrivateKey;
						sftp.ClientPrivateKeyPassphrase = engine.ClientPrivateKeyPass;
						sftp.AuthenticationMethod = AuthenticationType.PublicKey;
					}
					else
					{
						sftp.AuthenticationMethod = AuthenticationType.Password;
					}
				}
				else
				{
					// DETECT leaves the connection's own maximum SSL version untouched.
					if (engine.MaxSSLVersion != SSLFTPSSLVersion.DETECT)
					{
						sftp.MaxSSLVersion = engine.MaxSSLVersion;	
					}
					// Setup the client cert details if supplied
					if (engine.ClientCertificate != null)
					{
						// A client certificate without a passphrase fails before the certificate
						// file is read.
						if (engine.ClientPassphrase == null)
						{
							System.String msg = "Password must be supplied for client certificate";
							return new CommandResult(true, msg, msg);
						}
						
						try
						{
							// certificates are PKCS12 files
							sftp.ClientCertificate  = 
								SSLFTPCertificate.CreateFromFile(engine.ClientCertificate, engine.ClientPassphrase);
						}
						catch (System.Exception e)
						{
							System.String msg = "Failed to load client certificate: " + e.Message;
							return new CommandResult(true, msg, msg, new ScriptException(msg));
						}
					}
                    // A configured common name is passed on regardless of validation;
                    // IgnoreCommonName has an effect only when ServerValidation is on.
                    if (engine.CommonName != null)
                        sftp.ServerCommonName = engine.CommonName;
					// server validation must be enabled
					if (engine.ServerValidation)
					{
						if (engine.IgnoreCommonName)
							sftp.ServerValidation = SecureFTPServerValidationType.AutomaticNoNameCheck;
					}
				}

				ftp.Connect();
			}
			catch (System.Exception e)
			{
				// The failure message names the port only when it is positive, as in
				// 'server:2121'; the exception text follows on a new line.
				System.String msg = "Failed to open connection to " + host + (port > 0 ? ":" + System.Convert.ToString(port) : "") +
                    "\n\r" + e.Message;
                return new CommandResult(true, msg, msg, new ScriptException(msg));
			}
			
			// Default to binary transfers
			ftp.TransferType = FTPTransferType.BINARY;			
			// The connection is stored on the engine only after a successful Connect, so a failed
			// attempt leaves engine.Ftp unchanged.
			engine.Ftp = ftp;
			System.String s2 = "Opened connection to " + host + (port > 0 ? ":" + System.Convert.ToString(port) : "");
			return new CommandResult(s2, s2);
		}
	}
}
