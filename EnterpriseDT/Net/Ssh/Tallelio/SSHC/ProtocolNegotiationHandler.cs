/*
 * Reads the server's SSH identification line from incoming bytes that may arrive split over
 * several Update calls, keeping partial text in inputBuffer between calls. When a line from "SSH-"
 * up to '\n' is complete, it records the version and line terminator, keeps any later bytes as
 * surplus, and signals waiters through SetReady. A BLOCK line or an over-long line ends
 * negotiation through SetError. syncRoot guards all state, so the getters can be called from
 * another thread.
 */
using System;
using System.IO;
using System.Text;
using EnterpriseDT.Util.Debug;
using Ssh.Exceptions;

namespace EnterpriseDT.Net.Ssh.Tallelio.SSHC
{
class ProtocolNegotiationHandler : ReceiverBase,IDataHandler {
  private static Logger log=Logger.GetLogger("ProtocolNegotiationHandler");

  private static string MAGIC="SSH-";
  private static int MAX_VERSION_STRING_SIZE=255;
  protected string serverVersion;
  protected SSHConnectionParameter options;
  protected string lineTerminator;
  protected object syncRoot=new object();

  public ProtocolNegotiationHandler(SSHConnectionParameter a) {
	options = a;
  }
  public string GetServerVersion() {
    	lock(syncRoot) {
		  return serverVersion; 
		}
  }
  public string GetLineTerminator() {
		lock(syncRoot) {
	      return lineTerminator; 
		}
  }
  private StringBuilder inputBuffer=new StringBuilder();
  private byte[] surplusData=new byte[0];
  private bool headerParsed = false;
  private bool negotiationComplete=false;
  public void Update(byte[] a, int b, int c) {
 	lock (syncRoot) {
		try {
			log.Debug("offset="+b+",length="+c);
		  	string line="";
		  	int ch=0;
		  	MemoryStream ms=new MemoryStream(a,b,c);

		  	if(!headerParsed) {
			  // Any text before "SSH-" is collected too. The byte read when the loop stops is
			  // appended just below, so it is not lost, unless it is the '\n' that ends the line.
			  while((ch=ms.ReadByte())!=-1 && inputBuffer.ToString().IndexOf(MAGIC)<0 && inputBuffer.Length<MAX_VERSION_STRING_SIZE) {
				inputBuffer.Append((char)ch);
				// A whole line before the version is dropped (unless it is a BLOCK line), so the
				// 255-char cap counts the version line alone.
				if(ch=='\n' && !inputBuffer.ToString().ToUpper().Trim().StartsWith("BLOCK"))
				  inputBuffer.Length=0;
			  }
			  if(ch!=-1 && ch!='\n')
			    inputBuffer.Append((char)ch);
			  // Finishes the version line without its '\n'. It stops at the end of the chunk or at
			  // the 255-char cap, and does not read at all if the first loop already read the
			  // '\n'.
			  while(ch!='\n' && (ch=ms.ReadByte())!='\n' && inputBuffer.Length<MAX_VERSION_STRING_SIZE && ch!=-1)
				inputBuffer.Append((char)ch);

			  if(inputBuffer.ToString().ToUpper().Trim().StartsWith("BLOCK")) {
				log.Error("Connection actively blocked by server. Read: '"+inputBuffer.ToString()+"'");			  
		    	  throw new SshProtocolException("Connection actively blocked by server", inputBuffer.ToString());
			  }
			  if(inputBuffer.Length>=MAX_VERSION_STRING_SIZE && ch!='\n') {
				log.Error("Failed to find end of line. Read: '"+inputBuffer.ToString()+"'");
				throw new SshProtocolException("Missing line terminator", inputBuffer.ToString());
			  }
			  int startIndex=inputBuffer.ToString().IndexOf(MAGIC);
			  // Returning without any Set call leaves waiters blocked, and the partial text stays
			  // in inputBuffer for the next chunk.
			  if(startIndex<0) {
				log.Debug("Waiting for rest of version line. Read: '"+inputBuffer.ToString()+"'");			  
		    	return;				  
			  }
			  line =inputBuffer.ToString().Substring(startIndex);
			  if(line.Length>=MAGIC.Length && ch=='\n'){
				headerParsed = true;
				// The '\n' is never appended, so a trailing '\r' marks a CRLF line:
				// "SSH-2.0-x\r\n" gives "\r\n" and serverVersion "SSH-2.0-x".
				lineTerminator=line.ToString().EndsWith("\r") ? "\r\n" : "\n";
				serverVersion = line.TrimEnd('\n', '\r');		
			    log.Info("Server version = '"+serverVersion+"'");
				ByteWriter.SetServerVersion(serverVersion);
			  }
		  	  else {
				if(ch==-1) {
				  log.Debug("Waiting for rest of version line. Read: '"+inputBuffer.ToString()+"'");			  
		    	  return;
				}
		      }
			} else {
				log.Debug("More data arrived after protocol negotiation completed");				
			}
			// Bytes after the version line in this chunk, and every byte of a chunk that arrives
			// after negotiation, are copied onto the end of surplusData.
			ch=ms.ReadByte();
			if(ch>=0) {
				using(MemoryStream rest=new MemoryStream()) {
		        	if(surplusData.Length!=0)
		        		rest.Write(surplusData,0,surplusData.Length);
		        	rest.WriteByte((byte)ch);
		        	while((ch=ms.ReadByte())>=0)
						rest.WriteByte((byte)ch);
		        	surplusData=rest.ToArray();
					log.Debug(surplusData.Length+" surplus bytes available");
		        }
			}
		  	negotiationComplete = true;
		  
			// This runs on each call that completes, including later calls that only add surplus
			// bytes.
			SetReady();
	    } catch(Exception ex) {
		  log.Error(ex.Message);
	      OnError(ex,ex.Message);
	    }
	}
  } 

  public void OnError(Exception reason, string description) {
    lock(syncRoot)
      SetError(reason);
  }
  public void OnClosed() {
    lock(syncRoot)
      SetDone();
  }
  internal byte[] GetSurplusBytes() {
		lock(syncRoot) {
			return surplusData;
		}
  }
  internal bool IsNegotiationComplete() {
		lock(syncRoot) {
			return negotiationComplete;
		}
  }
}
}
