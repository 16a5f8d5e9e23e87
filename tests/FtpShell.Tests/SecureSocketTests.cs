using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using EnterpriseDT.Mentalis.Security.Ssl;
using EnterpriseDT.Mentalis.Security.Ssl.Shared;
using CertificateWrappers;
using SslConfiguration;
using Xunit;

namespace FtpShell.Tests
{
	/// <summary>
	/// The TLS socket layer alone (SecureSocket over BouncyCastle) against the loopback implicit
	/// FTPS server.
	/// </summary>
	public class SecureSocketTests
	{
		private static SecureSocket Connect(ConnectionInfo info)
		{
			var socket = new SecureSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp,
				new ConnectionInfo(SecureProtocol.None), null);
			socket.Timeout = 10000;
			socket.Connect(new IPEndPoint(IPAddress.Parse(TestServers.Host), TestServers.ImplicitFtpsPort));
			socket.ChangeSecurityProtocol(info);
			return socket;
		}

		private static string ReadLine(SecureSocket socket)
		{
			var line = new StringBuilder();
			var b = new byte[1];
			while (socket.Receive(b) == 1 && b[0] != '\n')
				line.Append((char) b[0]);
			return line.ToString().TrimEnd('\r');
		}

		[Fact]
		public void HandshakeWithImplicitServerThenGreeting()
		{
			var socket = Connect(new ConnectionInfo(SecureProtocol.Tls12 | SecureProtocol.Tls13));
			try
			{
				Assert.NotEqual(SecureProtocol.None, socket.GetActiveProtocol());
				Assert.StartsWith("220", ReadLine(socket));
				Assert.NotNull(socket.GetRemoteCertificate());
			}
			finally
			{
				socket.Close();
			}
		}

		[Fact]
		public void UntrustedServerCertificateIsRefused()
		{
			var info = new ConnectionInfo(SecureProtocol.Tls12 | SecureProtocol.Tls13);
			info.SetCredentialVerification(CredentialVerification.Auto);
			info.SetServerName(TestServers.Host);
			var ex = Assert.Throws<SslHandshakeException>(() => Connect(info));
			Assert.Contains("could not be verified", ex.Message);
		}
	}
}
