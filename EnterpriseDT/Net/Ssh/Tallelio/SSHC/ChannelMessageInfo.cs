using System;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ssh.Tallelio.SSHC
{
/**
 * A SSH channel. This is the basic component of SSH.
 * A SSHChannel provides a virtual connection between the client and the server.
 * Most kind of SSH communication like terminal or shell, X11 forwarding and port forwarding 
 * are transmitted via this channel.
 */
internal abstract class SSHChannel {
  /**
   * This function writes the buffer to the data channel. 
   */
  internal void SendData(byte[] buffer,int index,int len) {
    // The layout is the message type, the recipient channel id, then len as a 4-byte big-endian
    // count followed by the bytes. The size passed in is only the starting capacity; the writer is
    // disposed when the block ends.
    using (SSH2DataWriter s=new SSH2DataWriter(len)) {
	  s.WritePacketType(PacketType.SSH_MSG_CHANNEL_DATA);
	  s.Write(RemoteId);
	  s.WriteAsString(buffer,index,len);
	  byte[] packet=s.ToByteArray();
	  SendPacket(packet); 
	  packet=null;
    }
  }
  internal void SendEof() {
    // Once the channel is closed this returns without sending anything.
    if (IsClosed) return;
    SSH2DataWriter packet=new SSH2DataWriter(); 
    packet.WritePacketType(PacketType.SSH_MSG_CHANNEL_EOF);
    packet.Write(RemoteId);
    SendPacket(packet.ToByteArray()); 
    log.Debug("Channel "+ChannelId+": sent SSH_MSG_CHANNEL_EOF");
  }
  abstract internal bool IsClosed {
    get;
  }
  
  virtual internal void Close ()
  {
  	if(IsClosed)
  	  log.Debug("Channel "+ChannelId+" already closed");
  	else if(closeSent)
  	  log.Debug("Closed already sent");
  	else {
      // closeSent is set before the message goes out, so any later call only logs, even if
      // SendClose threw.
      closeSent=true;
	  SendClose();
  	  // we have to wait response so that this channel can free all resources.

  	  DateTime start=DateTime.Now;
  	  long spent=0;   	  
  	  int count = 0;
	  // This polls every 50 ms until IsClosed turns true. Nothing here sets it; it has to change
	  // on another thread.
	  while(!IsClosed) {

 		// This logs on passes 0, 10, 20 and so on, roughly every 500 ms of sleeping.
 		if(count++%10==0)
			log.Debug("Waiting for connection to close ...");
			

  	    System.Threading.Thread.Sleep(50);
  	    spent=(long)(DateTime.Now-start).TotalMilliseconds;  		
        // options.Timeout is counted in milliseconds here. For example, 30000 gives about 600
        // polls before CloseWithReason is called and the wait ends.
        if(spent>options.Timeout) {
          log.Info("Timed out waiting for close reply");
          CloseWithReason("Timed out"); 
          break;
        }
      }
	  log.Debug("Channel "+ChannelId+" closed");
	}
  } 
  internal void SendClose ()
  {
  	log.Debug("Closing channel " + ChannelId);
  	SSH2DataWriter packet=new SSH2DataWriter(); 
    packet.WritePacketType(PacketType.SSH_MSG_CHANNEL_CLOSE);   
    packet.Write(RemoteId);
	SendPacket(packet.ToByteArray());
	log.Debug("Channel "+ChannelId+": sent SSH_MSG_CHANNEL_CLOSE");
  }
  /**
   * reject the request in bad case
   */
  internal void SendRequestFailure() {
    // This is a global message with no recipient channel id, so only the type byte is written.
    SSH2DataWriter packet=new SSH2DataWriter(); 
    packet.Write((byte)PacketType.SSH_MSG_REQUEST_FAILURE);    
    SendPacket(packet.ToByteArray());
	log.Debug("Channel "+ChannelId+": sent SSH_MSG_REQUEST_FAILURE");	
  } 
  /** 
   * update the window
   */
  internal void SendWindowAdjust(int width)
  {
  	SSH2DataWriter packet=new SSH2DataWriter(); 
    packet.WritePacketType(PacketType.SSH_MSG_CHANNEL_WINDOW_ADJUST);    	
    packet.Write(RemoteId);
    packet.Write(width);
	SendPacket(packet.ToByteArray());
	log.Debug("Channel "+ChannelId+": sent SSH_MSG_CHANNEL_WINDOW_ADJUST");		
  }
  /**
   * send SSH_MSG_CHANNEL_REQUEST(env)
   * internal function for terminal emulation
   */
  internal void SendEnv(string name, string value)
  {
  	SSH2DataWriter packet=new SSH2DataWriter(); 
  	
    packet.WritePacketType(PacketType.SSH_MSG_CHANNEL_REQUEST);
    packet.Write(RemoteId);
    packet.Write("env");
    // want-reply is false, so the peer sends no success or failure for env.
    packet.Write(false);	

    packet.Write(name);
    packet.Write(value);
    SendPacket(packet.ToByteArray());
	log.Debug("Channel "+ChannelId+": sent SSH_MSG_CHANNEL_REQUEST (env)");
  }
  /**
   * send SSH_MSG_CHANNEL_REQUEST(break)
   * internal function for terminal emulation
   */
  internal void SendBreak(int length)
  {
  	SSH2DataWriter packet=new SSH2DataWriter(); 
  	
    packet.WritePacketType(PacketType.SSH_MSG_CHANNEL_REQUEST);
    packet.Write(RemoteId);
    packet.Write("break");
    // want-reply is true, so the peer answers with success or failure.
    packet.Write(true);
    packet.Write(length);
    SendPacket(packet.ToByteArray());
	log.Debug("Channel "+ChannelId+": sent SSH_MSG_CHANNEL_REQUEST (break)");	
  }

  abstract internal void SendPacket(byte[] msg);
  abstract internal void Write(byte[] msg);
  abstract internal void CloseWithReason(string description);
  abstract internal void Write(byte[] msg, int offset, int length);

  Logger log=Logger.GetLogger("SSHChannel");

  protected ChannelDataWindow window=new ChannelDataWindow();

  /**
   * The "local id" is used to name the channel on the local (recipient) side.
   */
  protected int ChannelId;

  /**
   * The "remote id" is used to name the channel on the remote (sender) side
   */
  protected int RemoteId;
  protected uint RemoteWindow;
  protected uint MaxPacketSize;
  protected int PacketLimit;
  protected SSHConnectionParameter options;
  /// <summary>
  /// 131072 bytes is 128 KiB.
  /// </summary>
  protected uint DefaultWindowSize=131072;
  protected bool EofSent=false, closeSent=false, IsOpenConfirmed=false;
   
  protected SSHChannel (int id, SSHConnectionParameter connectionOptions) {
	ChannelId = id;
	options = connectionOptions;
  }

  internal int GetChannelId() {
	return ChannelId;
  }
  internal int GetRemoteId() {
	return RemoteId;
  }
  internal uint GetRemoteWindow() {
	return RemoteWindow;
  }
  internal uint GetWindowSize() {
	return window.WindowSpace;
  }
  internal int GetPacketLimit() {
	return PacketLimit;
  }
  internal void ExpandWindow(int size) {
	window.WaitForWindowSpace(size);
  }
  internal void SetError(Exception reason = null) {
	window.StopWindow(reason);
  }
}
}
