using System;
using System.ComponentModel;

namespace EnterpriseDT.Net.Proxy
{
	/// <summary>
	/// <para>Settings for proxying internet communication either through an HTTP
	/// or SOCKS proxy.</para>
	/// </summary>
	public class ProxySettings
	{
		/// <summary>
		/// User name to connect to the proxy with
		/// </summary>
		private String username;

		/// <summary>
		/// Password to connect to the proxy with
		/// </summary>
		private String password;

		/// <summary>
		/// Name of proxy to connect through
		/// </summary>
		private String proxyAddress = null;

		/// <summary>
		/// Name of proxy address as seen from the outside network.  Very
		/// often the proxy is behind a firewall, where the proxyAddress is 
		/// valid to here, but not from the outside network.
		/// </summary>
		private String publicProxyAddress = null;

		/// <summary>
		/// Port of proxy to connect through
		/// </summary>
		private int proxyPort = -1;

		/**
		 * True if null authentication enabled for SOCKS5
		 */
		private bool nullAuthenticationEnabled = false;
	
		/**
		 * True if password authentication enabled for SOCKS5
		 */
		private bool passwordAuthenticationEnabled = false;

		/// <summary>
		/// NoProxy with a null address and port -1 is the default unproxied state.
		/// </summary>
		private ProxyType proxyType = ProxyType.NoProxy;

		/// <summary>
		/// Default Constructor; Set ProxyType to NoProxy, ProxyAddress to null, ProxyPort to -1
		/// </summary>
		public ProxySettings() 
        { 
        }

		/// <summary>
		/// Constructor to set ProxyAddress and ProxyPort, while the other ProxySettings properties 
		/// are set to the default values 
		/// </summary>
		/// <param name="proxyAddress">Address to be used to connect to the proxy.</param>
		/// <param name="proxyPort">Port to be used to connect to the proxy.</param>
		public ProxySettings(String proxyAddress, int proxyPort)
		{
			// Only address and port are set; the type stays NoProxy until it is assigned.
			this.proxyAddress = proxyAddress;
			this.proxyPort = proxyPort;
		}

		/// <summary>
		/// Constructor to set required information to connect through a proxy
		/// </summary>
		/// <param name="proxyAddress">Address to be used to connect to the proxy.</param>
		/// <param name="proxyPort">Port to be used to connect to the proxy.</param>
		/// <param name="userName">User name</param>
		/// <param name="password">Password</param>
		public ProxySettings(String proxyAddress, int proxyPort, String userName, String password)
		{
			this.proxyAddress = proxyAddress;
			this.proxyPort = proxyPort;
			this.username = userName;
			this.password = password;
		}

		/// <summary>
		/// Address to be used to connect to the proxy. 
		/// This property should be set to null (instead of empty Sting) when proxying is not required.
		/// </summary>
		[DefaultValue(null)]
		[System.ComponentModel.Description("Address to be used to connect to the proxy.")]
		[System.ComponentModel.RefreshProperties(RefreshProperties.All)]
		public String ProxyAddress 
		{
			get { return this.proxyAddress; }
			set
			{ 
				// Despite its name this holds "value changed"; the event fires only on a real
				// change, so assigning the same value raises nothing.
				bool oldValue = ProxyAddress != value;

				this.proxyAddress = value;
					
				// The event is raised after the field is written, so handlers reading the property
				// see the new value.
				if (oldValue)
					OnPropertyChanged("ProxyAddress");
			}
		}
		
		/// <summary>
		/// Address that the proxy server presents to the 'outside' network. Very often
		/// the proxy is behind a firewall, so that the proxyAddress is valid to here, but not
		/// from the 'outside' network.
		/// </summary>
		[DefaultValue(null)]
		[System.ComponentModel.RefreshProperties(RefreshProperties.All)]
		[System.ComponentModel.Description("Address that the proxy server presents to the 'outside' network.")]
		public String PublicProxyAddress
		{
			get { return this.publicProxyAddress; }
			set
			{ 
				bool oldValue = PublicProxyAddress != value;

				this.publicProxyAddress = value;

				if (oldValue)
					OnPropertyChanged("PublicProxyAddress");
			}
		}

		/**
		 * Port to be used to connect to the proxy.
		 * This property should be set to -1 when proxying is not required.
		 */ 
		[System.ComponentModel.RefreshProperties(RefreshProperties.All)]
		[DefaultValue(-1)]
		[System.ComponentModel.Description("Port to be used to connect to the proxy.")]
		public int ProxyPort 
		{
			get { return this.proxyPort; }
			set
			{ 
				// The same change-only rule applies to value-type properties.
				bool oldValue = !(ProxyPort == value);

				this.proxyPort = value;

				if (oldValue)
					OnPropertyChanged("ProxyPort");
			}
		}

		/// <summary>
		/// Username credential to be used to connect to the proxy.
		/// This property should be set to null (instead of empty String) when proxying is not required.
		/// </summary>
		[DefaultValue(null)]
		[System.ComponentModel.Description("User name used to authenticate to the proxy.")]
		[System.ComponentModel.RefreshProperties(RefreshProperties.All)]
		public String UserName 
		{ 
			get { return this.username; }
			set
			{ 
				bool oldValue = UserName != value;

				this.username = value;

				if (oldValue)
					OnPropertyChanged("UserName");
			}
		}

		/// <summary>
		/// Password credential to be used to connect to the proxy.
		/// This property should be set to null (instead of empty String) when proxying is not required.
		/// </summary>
		[PasswordPropertyText(true)]
		[System.ComponentModel.RefreshProperties(RefreshProperties.All)]
		[System.ComponentModel.Description("Password used to authenticate to the proxy.")]
		[DefaultValue(null)]
		public String Password 
		{ 
			get { return this.password; }
			set
			{ 	
				// String != compares contents, so a new string with the same text counts as
				// unchanged.
				bool oldValue = Password != value;

				this.password = value;

				if (oldValue)
					OnPropertyChanged("Password");
			}
		}
        
		/// <summary>
		/// Type of proxy to (attempt to) use. Defaults to ProxyType.NoProxy if no proxying is to 
		/// be performed.
		/// </summary>
		[DefaultValue(EnterpriseDT.Net.Proxy.ProxyType.NoProxy)]
		[System.ComponentModel.Description("Type of proxy being used.")]
		[System.ComponentModel.RefreshProperties(RefreshProperties.All)]
		public ProxyType ProxyType 
		{ 
			get { return this.proxyType; }
			set
			{ 
				bool oldValue = !(ProxyType == value);

				this.proxyType = value;

				if (oldValue)
					OnPropertyChanged("ProxyType");
			}
		}

		/// <summary>
		/// Null authentication enabled.
		/// </summary>
		[System.ComponentModel.Description("True if null authentication enabled for SOCKS5.")]
		[DefaultValue(false)]
		[System.ComponentModel.RefreshProperties(RefreshProperties.All)]
		public bool NullAuthenticationEnabled 
		{
			get { return nullAuthenticationEnabled; }
			set
			{ 
				bool oldValue = !(NullAuthenticationEnabled == value);

				this.nullAuthenticationEnabled = value;

				if (oldValue)
					OnPropertyChanged("NullAuthenticationEnabled");
			}
		}

		/// <summary>
		/// Password authentication enabled.
		/// </summary>
		[DefaultValue(false)]
		[System.ComponentModel.Description("True if password authentication enabled for SOCKS5.")]
		[System.ComponentModel.RefreshProperties(RefreshProperties.All)]
		public bool PasswordAuthenticationEnabled 
		{
			get { return passwordAuthenticationEnabled; }
			set
			{ 
				bool oldValue = !(PasswordAuthenticationEnabled == value);

				this.passwordAuthenticationEnabled = value;

				if (oldValue)
					OnPropertyChanged("PasswordAuthenticationEnabled");
			}
		}

		/// <summary>
		/// The event is exposed as a get/set pair on a private delegate field rather than a public
		/// event, so setting it replaces every existing handler.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		internal PropertyChangedEventHandler GetPropertyChanged()
		{
			return PropertyChanged;
		}

		[System.Runtime.CompilerServices.SpecialName]
		internal void SetPropertyChanged(PropertyChangedEventHandler value)
		{
			// Passing null removes every handler, and later property changes then notify no one.
			PropertyChanged = value;
		}

		/// <summary>
		/// Override Object.Equals method to perform appropriate comparisons between this object
		/// and other object
		/// </summary>
		/// <param name="obj">Other object to be compared with</param>
		/// <returns>True if the objects are equal</returns>
		public override bool Equals(System.Object obj)
		{
			// Null and objects of a different runtime type, subclasses included, are never equal.
			if (obj == null)
				return false;

			if (this.GetType() != obj.GetType())
				return false;

			ProxySettings other = (ProxySettings)obj;
            
			if ((this.ProxyType) != other.ProxyType)
				return false;

			// Address fields compare by string contents; null equals only null.
			if (this.ProxyAddress != other.ProxyAddress)
				return false;

			if (this.PublicProxyAddress != other.PublicProxyAddress)
				return false;

			if (!(this.ProxyPort == other.ProxyPort))
				return false;

			if (!(this.NullAuthenticationEnabled == other.NullAuthenticationEnabled))
				return false;

			if (!(this.PasswordAuthenticationEnabled == other.PasswordAuthenticationEnabled))
				return false;
			
			// UserName and Password are left out, so settings differing only in credentials
			// compare equal.
			return true;
		}
        
		/// <summary>
		/// Override Object.GetHashCode method to calculate the hash code based on various properties in this object
		/// </summary>
		/// <returns></returns>
		public override System.Int32 GetHashCode()
		{
			// The hash comes from the ToString text, which for NoProxy is the same for every
			// instance.
			return this.ToString().GetHashCode();
		}
	        
		/// <summary>
		/// Override Object.ToString method to give a string representation of the proxy settings
		/// </summary>
		/// <returns>Returning "NoProxy" if ProxyType == ProxyType.NoProxy; for other ProxyType, 
		/// the string returned contains the following information: proxy type, proxy address, proxy port, 
		/// username, number of characters in password</returns>
		public override String ToString() 
		{
			// For NoProxy only the type name is returned; address, port and credentials are left
			// out.
			if (ProxyType == ProxyType.NoProxy)
				return ProxyType.NoProxy.ToString(); 
		
			String proxyString = String.Format("{0} {1}:{2}", this.ProxyType, this.proxyAddress, this.proxyPort);

			// The user part is added only for a non-empty user name, so a password without a user
			// name never shows.
			if (this.username != null && this.username.Length > 0) 
			{
				proxyString += " (" + this.username;
				// The password is shown only as asterisks of the same length, e.g. "abc" gives
				// "***".
				if (this.password != null && this.password.Length > 0)
					proxyString += "," + new String('*', this.password.Length);
				proxyString += ")";
			}
	    
			return proxyString;
		}

		/// <summary>
		/// Utilized for databinding when going through the properties
		/// </summary>
		/// <param name="name"></param>
		private void OnPropertyChanged(String name) 
		{
			// With no handlers attached, property changes notify no one.
			if (PropertyChanged != null) 
				PropertyChanged(this, new PropertyChangedEventArgs(name));
		}

		private System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
	}
}
