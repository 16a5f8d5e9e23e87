using System;
using System.Collections;
using SSHConnection = EnterpriseDT.Net.Ssh.Tallelio.SSHC.SSHConnection;
using Logger = EnterpriseDT.Util.Debug.Logger;

namespace EnterpriseDT.Net.Ftp.Ssh
{
	/// <summary>
	/// Implements ISSHConnectionEventReceiver with blank methods
	/// </summary>
	class SSHConnectionReceiver : EnterpriseDT.Net.Ssh.Tallelio.SSHC.ISSHConnectionEventReceiver 
	{
		/// <summary>
		/// Null means no prompt answers are configured, so every keyboard-interactive round gets an
		/// empty response list.
		/// </summary>
		private SSHAuthPrompt[] prompts=null;
		private bool closed=false;

		/// <summary>
		/// Set only by OnConnectionClosed and never cleared, so one receiver serves one connection.
		/// </summary>
		internal bool Closed { get { return closed; } }
		
		internal SSHAuthPrompt[] Prompts
		{
			set { prompts = value; }
			get { return prompts;  }
		}

		internal SSHConnectionReceiver()
		{
		}
			
		///<summary> notify debug message from the server </summary>
		public void OnDebugMessage(bool always_display, byte[] data)
		{
			log.Debug("SSH_MSG_DEBUG message received [" + System.Text.Encoding.ASCII.GetString(data) + "]");
		}
		/// <summary> notify 'ignore message' from the server </summary>
		public void OnIgnoreMessage(byte[] data)
		{
			log.Debug("SSH_MSG_IGNORE message received");
		}
		/// <summary> notify 'keyboard interactive authentication' from the server 
		/// </summary>
		public string[] OnAuthenticationPrompt(string[] msg)
		{
			if (prompts == null)
				return new string[0];
			else
			{
				ArrayList responses = new ArrayList();
				// Each server prompt takes the first configured prompt whose text it contains,
				// ignoring case, e.g. "Password:" matches the prompt "password". A prompt that
				// matches none keeps a null entry, so answers stay paired with prompts by position.
				for (int j=0; j < msg.Length; j++)
				{
					responses.Add(null);
					for (int i = 0; i < prompts.Length; i++)
					{
						if (msg[j].ToUpper().IndexOf(prompts[i].Prompt.ToUpper()) >= 0)
						{
							responses[j] = prompts[i].Response;
							break;
						}
					}
				}
				return (string[]) responses.ToArray(typeof(string));
			}
		}

		///<summary> notify the error </summary>
		public virtual void OnError(Exception error,String msg) 
		{
			log.Error(msg, error);
		}
		/// <summary> This method notifies that the terminal was closed from the server </summary>
		public virtual void OnConnectionClosed(int code,String msg) 
		{
			closed = true;
			log.Debug("Connection closed: " + msg + " (code=" + code + ")");
		}
		/// <summary> notify unknown SSH message from the server </summary>
		public void OnUnknownMessage(byte type, byte[] data)
		{
			log.Debug("Unknown Message " + type);
		}
		/// <summary> the connection is port-forwarding request. </summary>
		public EnterpriseDT.Net.Ssh.Tallelio.SSHC.PortForwardingCheckResult CheckPortForwardingRequest(String host,int port,String originator_host,int originator_port)
		{
			EnterpriseDT.Net.Ssh.Tallelio.SSHC.PortForwardingCheckResult pfcr = new EnterpriseDT.Net.Ssh.Tallelio.SSHC.PortForwardingCheckResult();
			// Every port-forwarding request from the server is refused.
			pfcr.allowed = false;
			pfcr.channel = null;
			pfcr.reason_code = 0;
			pfcr.reason_message = null;
			return pfcr;
		}

		public void EstablishPortforwarding(EnterpriseDT.Net.Ssh.Tallelio.SSHC.ISSHChannelEventReceiver rec,EnterpriseDT.Net.Ssh.Tallelio.SSHC.SSHChannel channel)
		{
		}
		
		private static Logger log = Logger.GetLogger("SSHConnectionReceiver");
	}
}
