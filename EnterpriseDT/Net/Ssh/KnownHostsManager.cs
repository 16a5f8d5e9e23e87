using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Tallelio.PKI;
using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ssh
{
	/// <summary>
	/// The hosts whose public keys are known, against which a server's host key is checked.
	/// Keys come from OpenSSH known_hosts files (host patterns "host", "[host]:port" or hashed
	/// "|1|salt|hash") or from a single public key file (OpenSSH or SECSH format) per host.
	/// </summary>
	public class KnownHostsManager
	{
		private static Logger log = Logger.GetLogger("KnownHostsManager");

		/// <summary>
		/// One host's key: the host names it is known by, as written in known_hosts
		/// </summary>
		private class KnownHost
		{
			internal string[] Names;
			internal PublicKey Key;
			/// <summary>Added for a host named without a port: the key holds for any port</summary>
			internal bool AnyPort;
		}

		private List<KnownHost> hosts = new List<KnownHost>();
		private string knownHostsFile;

		/// <summary>
		/// Number of host keys known
		/// </summary>
		public int NumHosts
		{
			get { lock (hosts) return hosts.Count; }
		}

		/// <summary>
		/// The known_hosts file last loaded; setting it loads the file
		/// </summary>
		public string KnownHostsFile
		{
			get { return knownHostsFile; }
			set
			{
				if (value != null && value.Length > 0)
					LoadKnownHosts(value);
				knownHostsFile = value;
			}
		}

		/// <summary>
		/// Adds the public key in pubKeyFile (OpenSSH or SECSH format) as the key of host, on any
		/// port unless host is written "[host]:port"
		/// </summary>
		public void AddKnownHost(string host, string pubKeyFile)
		{
			byte[] formattedKey = File.ReadAllBytes(pubKeyFile);
			IPublicKeyFormat[] formats = { new OpenSSHPublicKeyFormat(), new SECSHPublicKeyFormat() };
			foreach (IPublicKeyFormat format in formats)
			{
				if (format.IsFormatted(formattedKey))
				{
					PublicKey key = new PublicKeyFactory().GeneratePublicKey(format.GetKeyBlob(formattedKey), null);
					Add(new string[] { host }, key, !host.StartsWith("["));
					log.Debug("Added key of {0} from {1}", host, pubKeyFile);
					return;
				}
			}
			throw new SFTPException("Unrecognised public key format in " + pubKeyFile);
		}

		/// <summary>
		/// Adds the host keys listed in an OpenSSH known_hosts file. Lines of key types not
		/// supported, markers (@revoked, @cert-authority) and comments are skipped.
		/// </summary>
		public void LoadKnownHosts(string file)
		{
			int count = 0;
			foreach (string rawLine in File.ReadAllLines(file))
			{
				string line = rawLine.Trim();
				if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("@"))
					continue;
				string[] parts = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length < 3)
					continue;
				try
				{
					byte[] blob = Base64.Decode(Encoding.ASCII.GetBytes(parts[2]));
					Add(parts[0].Split(','), new PublicKeyFactory().GeneratePublicKey(blob, null), false);
					count++;
				}
				catch (Exception e)
				{
					log.Warn("Skipped known_hosts entry for " + parts[0] + ": " + e.Message);
				}
			}
			knownHostsFile = file;
			log.Debug("Loaded {0} host keys from {1}", count, file);
		}

		private void Add(string[] names, PublicKey key, bool anyPort)
		{
			KnownHost h = new KnownHost();
			h.Names = names;
			h.Key = key;
			h.AnyPort = anyPort;
			lock (hosts)
				hosts.Add(h);
		}

		/// <summary>
		/// Whether key is a known key of host at port (the check the SSH connection makes
		/// through SSHConnectionParameter.KeyCheck)
		/// </summary>
		internal bool IsKnownHost(string host, int port, PublicKey key)
		{
			string name = port == 22 ? host : "[" + host + "]:" + port;
			lock (hosts)
			{
				foreach (KnownHost h in hosts)
				{
					if (!h.Key.Equals(key))
						continue;
					foreach (string pattern in h.Names)
					{
						if (pattern == name || (h.AnyPort && pattern == host) || HashedMatch(pattern, name))
						{
							log.Debug("Host key of {0} is known", name);
							return true;
						}
					}
				}
			}
			log.Warn("Host key " + key.Fingerprint + " of " + name + " is not known");
			return false;
		}

		/// <summary>
		/// A hashed known_hosts name, "|1|base64 salt|base64 HMAC-SHA1(salt, name)"
		/// </summary>
		private static bool HashedMatch(string pattern, string name)
		{
			if (!pattern.StartsWith("|1|"))
				return false;
			string[] parts = pattern.Split('|');
			if (parts.Length != 4)
				return false;
			using (HMACSHA1 hmac = new HMACSHA1(Convert.FromBase64String(parts[2])))
				return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(name))) == parts[3];
		}
	}
}
