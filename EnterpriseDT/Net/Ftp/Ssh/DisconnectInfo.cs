/*
 * Pairs a numeric error code with a message, formatted by ToString as "message [errorcode=N]" for
 * error reporting.
 */
namespace EnterpriseDT.Net.Ftp.Ssh {
  internal class DisconnectInfo {
    private int errorCode;
    private string message;
    internal DisconnectInfo(int errorCode,string message){
     this.errorCode = errorCode;
     this.message = message;
    }
    public override string ToString(){
     return message + " [errorcode=" + errorCode.ToString() + ']';
    }
  }
}
