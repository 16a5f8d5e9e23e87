using System;
using System.Net.Sockets;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ssh.Tallelio.SSHC
{
/// <summary>
/// This is the base for outgoing byte transports. Incoming bytes, close and error go to handler.
/// </summary>
abstract class TransportStream {
	internal abstract void Write(byte[] msg, int offset, int length);
	internal abstract void WriteByte(byte msg);
	internal abstract void Flush();
	internal abstract void Close();
	internal abstract bool HasPendingData();

	protected TransportStream(IDataHandler r, ILogTag tag) {
		handler = r;
	    logTag = tag;
  }
  /// <summary>
  /// This replaces the receiver of data arriving after the call.
  /// </summary>
  public void SetHandler(IDataHandler r) {
    handler = r; 
  }
  protected IDataHandler handler;
  protected ILogTag logTag;
}
}

namespace EnterpriseDT.Net.Ssh.Tallelio.SSHC
{
class PlainSocketStream : TransportStream {
	private Socket _socket;
    private byte[] _buffer;
	private bool _stopped;

  internal PlainSocketStream(Socket socket,IDataHandler r, int timeout,ILogTag tag) : base(r,tag) {
    _socket = socket;
    // NoDelay turns off Nagle batching, so small SSH packets go out at once.
    _socket.NoDelay = true;
	// Both timeouts are in milliseconds. ReceiveTimeout applies only to synchronous receives, not
	// to BeginReceive.
	_socket.ReceiveTimeout = timeout;
	_socket.SendTimeout    = timeout;
    // One 64 KiB buffer is reused for every receive. The handler must take what it needs before
    // returning, because the next BeginReceive overwrites it.
    _buffer=new byte[65536];
	_stopped = false;
  }

  internal override void Write(byte[] msg, int offset, int length) {
    _socket.Send(msg, offset, length,SocketFlags.None);
	if (LogSocket.DebugEnabled)
	  LogSocket.Debug("Sent {0} bytes (NoDelay={1}, SendBufferSize={2}, ReceiveBufferSize={3})",length,_socket.NoDelay,_socket.SendBufferSize,_socket.ReceiveBufferSize);
  }
  internal override void  WriteByte(byte msg) {
    byte [] buffer=new byte[1];
    buffer[0]=msg;
    _socket.Send(buffer, 0, 1,SocketFlags.None);
	if (LogSocket.DebugEnabled)
	  LogSocket.Debug("Sent 1 byte (NoDelay={0}, SendBufferSize={1}, ReceiveBufferSize={2})",_socket.NoDelay,_socket.SendBufferSize,_socket.ReceiveBufferSize);
  }
  
  internal override void Flush() {}
  internal override void Close() {
    _socket.Close();
	_stopped = true;
  }
  internal void StartReceive() {
    _socket.BeginReceive(_buffer, 0, _buffer.Length,SocketFlags.None, new AsyncCallback(RepeatCallback), null);
  }
  internal override bool HasPendingData() {
    return _socket.Available>0;
  }
  
  /// <summary>
  /// Only one receive is outstanding at a time; each callback starts the next. A length of 0 means
  /// the peer closed. Any exception, including one from handler.Update, closes the socket and is
  /// reported as an error.
  /// </summary>
  void RepeatCallback(IAsyncResult ar) {
    Logger.SetTag(logTag);
    try {
      int len=_socket.EndReceive(ar);
       if (LogSocket.DebugEnabled)
        LogSocket.Debug("RepeatCallback received " +len + " bytes");
      if(len>0) {
        handler.Update(_buffer, 0, len);
        // Close sets _stopped, so a close during Update ends the loop.
        if(!_stopped)
	      _socket.BeginReceive(_buffer, 0, _buffer.Length,SocketFlags.None, new AsyncCallback(RepeatCallback), null);
      } else {
        Close();
        handler.OnClosed();
      }
      return;
    } catch(Exception tex) {
      Close();
	  handler.OnError(tex, tex.Message);
      return;
    } finally {
      Logger.ClearTag();
    }
  }
  private static Logger LogSocket=Logger.GetLogger("PlainSocket");
}
}

// Channel used as a transport: nothing uses it yet, and it needs the channel receiver interface
// it was written against (kept out, README)
#if SSH_CHANNEL_STREAM
namespace Ssh.Tcp
{
class SshChannelStream : TransportStream ,ChannelReceiver {

  internal SshChannelStream(IDataHandler r, ILogTag tag) : base(r,tag) {
	_opened=false;
  }
  public string GetTransportName() {
    return "TCP";
  }
  internal ScpChannelBase SSHChannel {
    get { return _channel; }
    set { _channel=value; }
  }

  internal override void Write(byte[] msg, int offset, int length) {
    // Writes are refused until MarkReady has been called and a channel is set.
    if(!_opened || _channel==null) throw new SSHException("channel not ready");
    _channel.Write(msg,offset,length);
  }
  internal override void  WriteByte(byte msg) {
    if(!_opened || _channel==null) throw new SSHException("channel not ready");
    byte [] b=new byte[1];
    b[0]=msg;
    _channel.Write(b);
  }
  
  internal override bool HasPendingData() {
    return _channel.getConnection().DataAvailable();
  }

  internal override void Flush() {

  }
  internal override void Close() {
    if(!_opened || _channel==null) throw new SSHException("channel not ready");
    _channel.Close();
	// The whole connection is closed too when its connection count is at most 1.
	if(_channel.getConnection().GetConnectionCount()<=1)
	  _channel.getConnection().Close();
  }
    
  // ----------------------------------- ChannelReceiver

  public void ProcessData(byte[] a, int b, int c) {handler.Update(a,b,c);}
  public void OnChannelClosed() {handler.OnClosed();}
  public void OnChannelError(Exception ex, string b) {handler.OnError(ex,b);}
  public void OnStreamClosed() {handler.OnClosed();}

  public void MarkReady() {
    _opened=true;
  }
  /// <summary>
  /// 
  /// </summary>
  /// <param name="id"></param>
  /// <param name="name"></param>
  public void HandleExtendedData(int id, byte[] name) {}
  /// <summary>
  /// 
  /// </summary>
  /// <param name="type"></param>
  /// <param name="data"></param>
  public void HandleData(byte type, byte[] data, int offset, int length) {}
  // ---------------------------------
  private bool _opened;
  private ScpChannelBase _channel;
}
}
#endif
