/*
 * Holds SFTP response messages keyed by request ID so that one thread can deposit them with Add
 * while another waits for a given ID in GetMessage. A failure recorded by SetException or
 * SetDisconnected, or a closed state, is raised by CheckState on the next retrieval. All shared
 * state is guarded by locking on the store instance.
 */
namespace EnterpriseDT.Net.Ftp.Ssh {
  internal class SFTPMessageStore {
    private System.Exception exception;
    private SFTPMessageStore.MessageStoreState state = 
    SFTPMessageStore.MessageStoreState.OPEN;
    private System.Threading.AutoResetEvent messageEvent = 
    new System.Threading.AutoResetEvent(false);
    private System.Collections.Hashtable messages = 
    new System.Collections.Hashtable();
    /// <summary>
    /// Milliseconds; the constructor always replaces this default.
    /// </summary>
    private int timeout = 120000;
    private DisconnectInfo disconnectInfo = null;
    internal SFTPMessageStore(int timeout){
     this.timeout = timeout;
    }
    internal SFTPMessageStore.MessageStoreState GetState(){
     return state;
    }
    internal int Timeout {
      get {
        return timeout;
      }
      set {
        timeout = value;
        log.Debug(
         "Set timeout=" + timeout.ToString()
        );
      }
    }
    internal void Add(
     EnterpriseDT.Net.Ftp.Ssh.SFTPMessage message){
     lock(this){
      // Hashtable.Add throws if a message with the same request ID is still waiting in the store.
      messages.Add(message.RequestID,message);
      log.Debug(
       "AddMessage(" + message.RequestID.ToString() + ") - added to store"
      );
      // Wakes a GetMessage waiter early instead of letting it sleep out its 10 ms wait.
      messageEvent.Set();
     }
    }
    internal void SetException(System.Exception ex){
     lock(this){
      exception=ex;
      messageEvent.Set();
     }
    }
    internal void SetDisconnected(DisconnectInfo info){
     lock(this){
      disconnectInfo=info;
      messageEvent.Set();
     }
    }
    /// <summary>
    /// Non-blocking variant: checks the store once and returns null when the message has not
    /// arrived.
    /// </summary>
    internal EnterpriseDT.Net.Ftp.Ssh.SFTPMessage GetMessageAsync(uint requestId){
     lock(this){
      CheckState();

      EnterpriseDT.Net.Ftp.Ssh.SFTPMessage message = 
(EnterpriseDT.Net.Ftp.Ssh.SFTPMessage)messages[requestId];
      
      if(message != null){
       messages.Remove(requestId);
       return message;
      }
     }
     return null;
    }
    /// <summary>
    /// Checks run in order: stored exception, then disconnect, then closed state. Callers hold the
    /// lock.
    /// </summary>
    internal void CheckState(){
     if(exception != null){
      System.Exception stored = exception;
      // Cleared before throwing, so only the first retrieval after the failure sees it.
      exception=null;
      log.Debug("GetMessage - throwing stored exception");
      throw stored;
     }
     if(disconnectInfo != null){
      log.Debug(
       "Disconnected unexpectedly (" + disconnectInfo.ToString() + ")"
      );
      EnterpriseDT.Net.Ftp.Ssh.SFTPException ex = 
       new EnterpriseDT.Net.Ftp.Ssh.SFTPException(disconnectInfo.ToString());
      disconnectInfo=null;
      throw ex;
     }
     if(state != 
      SFTPMessageStore.MessageStoreState.OPEN){
      string msg = "Message store not open for retrieving messages";
      log.Debug(msg);
      throw new EnterpriseDT.Net.Ftp.Ssh.SFTPClosedException(msg);
     }
    }
    internal EnterpriseDT.Net.Ftp.Ssh.SFTPMessage GetMessage(uint requestId){
     System.DateTime start = System.DateTime.Now;
     try{
      while(true){
       lock(this){
        CheckState();
        EnterpriseDT.Net.Ftp.Ssh.SFTPMessage message = 
(EnterpriseDT.Net.Ftp.Ssh.SFTPMessage)messages[requestId];
        if(message != null){ 
         messages.Remove(requestId);
         return message;
        }
       }
       // The 10 ms cap makes this a polling loop that rechecks the store even when no event is
       // signalled.
       messageEvent.WaitOne(10,false);
       System.TimeSpan elapsed = System.DateTime.Now-start;
       // A timeout of zero or less waits forever. With 120000, the error comes on the first check
       // after two minutes.
       if(elapsed.TotalMilliseconds > timeout && timeout > 0){ 
        string msg = "GetMessage timed out (request id=" + requestId.ToString() + ")";
        log.Error(msg);
        throw new EnterpriseDT.Net.Ftp.Ssh.SFTPException(msg);
       }
      }
     }
     catch(EnterpriseDT.Net.Ftp.Ssh.SFTPClosedException)     
     {
      throw;
     }
     catch(System.Exception ex){
      log.Error(ex);
      throw;
     }
    }
    /// <summary>
    /// Pending messages are discarded, and every later retrieval throws SFTPClosedException.
    /// </summary>
    internal void Close(){
     lock(this){
      state = MessageStoreState.CLOSED;
      messages.Clear();
     }
    }

    private static EnterpriseDT.Util.Debug.Logger log = 
     EnterpriseDT.Util.Debug.Logger.GetLogger("SFTPMessageStore");
    internal enum MessageStoreState{
     OPEN,
     CLOSED
    }
  }
}
