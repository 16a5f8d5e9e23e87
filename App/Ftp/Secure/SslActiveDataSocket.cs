/*
 * Wraps the active-mode FTP data channel in SSL/TLS: the base class listens for and accepts the
 * server's connection, and this class secures the accepted socket. GetStream accepts, runs the
 * handshake once and returns the accepted socket's stream. Close can shut SSL down before closing
 * the accepted socket and then the listening one. Compatibility flags fixed at construction decide
 * whether that shutdown happens and whether Close waits for it.
 */
using System;
using EnterpriseDT.Net;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Mentalis.Security.Ssl;
using System.IO;
using EnterpriseDT.Net.Ftp.Ssl;
using SecureSockets;
using ProxyConnectors;

namespace App.Ftp.Secure {

internal class SslActiveDataSocket : FTPActiveDataSocket
{
    private SecureProtocol protocol;
    /// <summary>
    /// Both start true and are turned off only by their matching flag bit; for example, setting
    /// SSLDisableDataClosure makes closeSslOnClose false.
    /// </summary>
    private bool closeSslOnClose, waitForSslShutdown;
	/// <summary>
	/// Stops repeated GetStream calls from redoing the handshake. It is set only after
	/// ChangeSecurityProtocol returns, so a handshake that throws leaves it false.
	/// </summary>
	private bool handshakeDone;
    private EnterpriseDT.Util.Debug.Logger log = EnterpriseDT.Util.Debug.Logger.GetLogger("SSLFTPActiveDataSocket");
    private SecureFTPCompatibilityFlags compatibilityFlags = SecureFTPCompatibilityFlags.Standard;
    
    internal SslActiveDataSocket(SecureProtocol protocol, ProxyConnector listener, BaseSocket baseSocket, SecureFTPCompatibilityFlags compatFlags) : base(listener, baseSocket)
    {
        this.protocol = protocol;
        compatibilityFlags  = compatFlags;
        closeSslOnClose = (compatFlags & SecureFTPCompatibilityFlags.SSLDisableDataClosure) == 0;
        waitForSslShutdown = (compatFlags & SecureFTPCompatibilityFlags.SSLDisableDataWaitOnClose) == 0;
        handshakeDone = false;
        if (log.DebugEnabled) log.Debug(String.Format("Created active data-socket: Protocol={0}, CompatibilityFlags={1}", protocol, compatFlags));
    }
    
    /// <summary>
    /// Both casts assume the base sockets are SslSocket instances and throw InvalidCastException
    /// otherwise. The accepted socket gives null until a connection has been accepted.
    /// </summary>
    private SecureSocket GetListeningSecureSocket() {
        return ((SslSocket)sock).SecureSocket;
    }
    
    private SecureSocket GetAcceptedSecureSocket() {
        return acceptedSock != null ? ((SslSocket)acceptedSock).SecureSocket : null;
    }

    internal override Stream GetStream()
    {
	    AcceptConnection();
	    if(protocol != SecureProtocol.None && !handshakeDone) {	    
            log.Debug("Beginning " + protocol.ToString() + " handshake on active data-channel");
            GetAcceptedSecureSocket().ChangeSecurityProtocol(protocol);
            handshakeDone = true;
		    log.Debug("Handshake complete");
        }
	    return acceptedSock.GetStream();	               
    }

    internal override bool Poll(int waitTime, System.Net.Sockets.SelectMode selectMode)
    {
	    return true;
    }

    internal override int Available {
        get {
            // With no accepted connection this throws IOException instead of reporting zero bytes.
            if(GetAcceptedSecureSocket() != null) return GetAcceptedSecureSocket().Available;
            else throw new IOException("Not accepted yet");
        }
    }

    internal override void Close()
    {
	    if(GetAcceptedSecureSocket() != null && GetAcceptedSecureSocket().Connected) {	    
            log.Debug("Closing active data-channel.");		
            // SSL shutdown is sent only when the flags allow it and the socket reports a non-zero
            // active protocol. When waitForSslShutdown is false, the BeginShutdownSSL result is
            // dropped and closing goes on at once.
            if(closeSslOnClose && (int)GetAcceptedSecureSocket().GetActiveProtocol() != 0) {
                log.Debug("Starting BeginShutdownSSL on active data socket");
                System.IAsyncResult ar = GetAcceptedSecureSocket().BeginShutdownSSL(null, null);
                if(waitForSslShutdown){
                    GetAcceptedSecureSocket().EndShutdownSSL(ar);
                    log.Debug("Completed EndShutdownSSL on active data socket complete");
                }
                else {
                    log.Debug("Not waiting for EndShutdownSSL");
                }
            }
            log.Debug("Closing active data-channel explicitly");   
            GetAcceptedSecureSocket().Close();
            log.Debug("Active data-channel closed");   
	    }
        else {
            log.Debug("Attempt to close unconnected active data-channel.");
        }             		    
        // The listening socket is closed on every path, even when no connection was ever accepted.
        sock.Close();
    }
}
}
