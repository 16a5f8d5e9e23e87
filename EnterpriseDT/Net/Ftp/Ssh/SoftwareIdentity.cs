using System;
using System.Text;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;

namespace EnterpriseDT.Net.Ftp.Ssh
{
	/// <summary>
	/// Identity of the software at either end, as the identity extension carries it
	/// </summary>
	public class SoftwareIdentity
	{
		private string softwareName, softwareVersion, softwareEdition;
		private byte apiVersion;
		private uint instanceID;

		public SoftwareIdentity(string name, string version, string edition, byte apiVersion, uint instanceID)
		{
			softwareName = name;
			softwareVersion = version;
			softwareEdition = edition;
			this.apiVersion = apiVersion;
			this.instanceID = instanceID;
		}

		/// <summary>
		/// Reads the identity: name, version and edition strings, the API version byte and the
		/// instance id
		/// </summary>
		public SoftwareIdentity(SSHDataReader reader)
		{
			softwareName = Encoding.UTF8.GetString(reader.ReadString());
			softwareVersion = Encoding.UTF8.GetString(reader.ReadString());
			softwareEdition = Encoding.UTF8.GetString(reader.ReadString());
			apiVersion = reader.ReadByte();
			instanceID = reader.ReadUInt32();
		}

		/// <summary>
		/// The whole SFTP message carrying the identity: length, type, request id, the
		/// extension name (left out when null), then the identity's fields
		/// </summary>
		internal byte[] ToByteArray(string extendedRequest, byte messageType, uint requestId)
		{
			using (SSH2DataWriter body = new SSH2DataWriter())
			{
				body.Write(messageType);
				body.Write(requestId);
				if (extendedRequest != null)
					body.Write(extendedRequest);
				body.Write(softwareName);
				body.Write(softwareVersion);
				body.Write(softwareEdition);
				body.Write(apiVersion);
				body.Write(instanceID);
				byte[] b = body.ToByteArray();
				using (SSH2DataWriter w = new SSH2DataWriter())
				{
					w.WriteAsString(b);
					return w.ToByteArray();
				}
			}
		}

		public override string ToString()
		{
			return softwareName + " " + softwareVersion + " " + softwareEdition + " (API " + apiVersion + ", instance " + instanceID + ")";
		}

		public string SoftwareName { get { return softwareName; } }
		public string SoftwareVersion { get { return softwareVersion; } }
		public string SoftwareEdition { get { return softwareEdition; } }
		public byte APIVersion { get { return apiVersion; } }
		public uint InstanceID { get { return instanceID; } }
	}

	/// <summary>
	/// A keyboard-interactive prompt and the response given to it
	/// </summary>
	public class SSHAuthPrompt
	{
		private string prompt, response;

		public SSHAuthPrompt(string prompt, string response)
		{
			this.prompt = prompt;
			this.response = response;
		}

		public string Prompt { get { return prompt; } set { prompt = value; } }
		public string Response { get { return response; } set { response = value; } }
	}
}
