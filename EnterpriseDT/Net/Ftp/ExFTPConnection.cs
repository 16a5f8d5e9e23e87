using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Runtime.Serialization;
using System.Net;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

using EnterpriseDT.Net;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Util.Socks;
using EnterpriseDT.Util.License;
using EnterpriseDT.Net.Ftp.Parsers;
using EnterpriseDT.Net.Ftp.Http;

using FtpSynchronization;
using TaskProcessing;
using ConnectionPooling;
using TaskContexts;
using FtpCaching;
using RecursiveOperations;

namespace EnterpriseDT.Net.Ftp
{

	/// <summary>
	/// Generic File Transfer Connection (client) that encompasses FTP and all its variants.
	/// </summary>
	[Serializable]
	public class ExFTPConnection : FTPConnection, ICloneable, IXmlSerializable, ISerializable
	{    
		////////////////////////
		// Constructors etc   //
		////////////////////////

		public ExFTPConnection(IContainer container)
			: this() 
		{
			// Adding the component to the container means the container's Dispose also disposes
			// this connection.
			container.Add(this);
		}

		public ExFTPConnection() 
			: this(new ExFTPClient())
		{
			components = new System.ComponentModel.Container();
		}
		
		private System.ComponentModel.Container components = null;

		private EnterpriseDT.Util.Debug.Logger log = EnterpriseDT.Util.Debug.Logger.GetLogger("ExFTPConnection");

		private ConnectionPool pool;

		private FTPTaskProcessor taskProcessor;

		private ConcurrentTransferSettings poolSettings;

		/// <summary>
		/// Currently Executing Task
		/// </summary>
		private FTPTask currentTask = null;
		
		/// <summary>
		/// Mutex to synchronize access to currentTask property
		/// </summary>
		private object currentTaskLock = new Object();

		/// <summary>
		/// HTTP client used for HTTP transfers.
		/// </summary>
		protected Http.HttpClient httpClient = new Http.HttpClient();

		/// <summary>
		/// Counters used to set unique identifiers on each task created.
		/// </summary>
		private static int taskCounter = 1;
		private static object taskCounterLock = new Object();

		/// <summary>
		/// Performs recursive directory operations
		/// </summary>
		private ConnRecursiveOperations rops;
		
		/// <summary>
		/// Determines whether or not the transfer mode in operations involving multiple files
		/// is automatically changed between ASCII and binary as appropriate.
		/// </summary>
		private bool detectTransferMode = true;

		/// <summary>
		/// Set to true to keep the connection alive when idling between transfers.
		/// </summary>
		private bool keepConnectionAliveIdle = false;

		/// <summary>
		/// If set then the keepalive will be set for the control channel to prevent timeouts.
		/// </summary>
		private bool keepConnectionAliveTransfer = false;

		/// <summary>
		/// The time (in seconds) between idle keepalive messages.
		/// </summary>
		private int keepAliveTime = 30;
		
		/// <summary>
		/// Keepalive thread.
		/// </summary>
		private Thread keepAliveThread = null;

		/// <summary>
		/// Indicates if the keepalive thread is running.
		/// </summary>
		private bool keepAliveRunning = false;
		
		/// <summary>
		/// The last time a reply was received.
		/// </summary>
		private DateTime lastReplyTime = DateTime.MinValue;

		/// <summary>
		/// Number of keep-alive threads started in this runtime - 
		/// used for debugging only
		/// </summary>
		private static int keepAliveThreadCount = 0;

		/// <summary>
		/// Mutex for access to keepAliveThreadCount
		/// </summary>
		private static object keepAliveThreadCountMutex = new Object();
		
		protected bool loadingProperties = false;

		/// <summary>
		/// The serialized simple properties - used during XML serialization and deserialization
		/// </summary>
		private static ArrayList simpleXmlProperties;

		private FtpSynchronizer synchronizer;

		private FTPSyncRules defaultSyncRules = new FTPSyncRules();

		private DirectoryListingCache dirCache;

		internal LicenseProperties licenseProps;

		protected string key;

		protected string owner;

		private int retryCount = 3;

		private int retryDelay = 5000;

		private bool integrityCheckTransfers = false;

		private bool forceConnectModeExtensions = false;

		protected bool compressionPreferred_ = false;

		private bool crcSupported = true;

		private bool isDirCached = false;

		static ExFTPConnection()
		{
			// This list fixes both the order in which simple properties are written and the order
			// in which ParseXml sets them back. Setters with side effects depend on that order.
			simpleXmlProperties = new ArrayList();
			simpleXmlProperties.Add("Name");
			// Protocol comes before ServerPort in this list. During loading, the Protocol setter's
			// default-port swap therefore runs first, and the saved ServerPort then overwrites
			// whatever it chose.
			simpleXmlProperties.Add("Protocol");
            simpleXmlProperties.Add("AutoLogin");
            simpleXmlProperties.Add("AutoFeatures");
			simpleXmlProperties.Add("AutoPassiveIPSubstitution");
			simpleXmlProperties.Add("CloseStreamsAfterTransfer");
			simpleXmlProperties.Add("CompressionPreferred");
			simpleXmlProperties.Add("ConnectMode");
            simpleXmlProperties.Add("DeleteOnFailure");
            simpleXmlProperties.Add("DetectTransferMode");
			simpleXmlProperties.Add("ForceConnectModeExtensions");
			simpleXmlProperties.Add("IntegrityCheckTransfers");
			simpleXmlProperties.Add("KeepAliveIdle");
			simpleXmlProperties.Add("KeepAlivePeriodSecs");
			simpleXmlProperties.Add("KeepAliveTransfer");
			simpleXmlProperties.Add("LocalDirectory");
			simpleXmlProperties.Add("MaxTransferRate");
			simpleXmlProperties.Add("MultiTransferCountBeforeSleep");
			simpleXmlProperties.Add("MultiTransferSleepEnabled");
			simpleXmlProperties.Add("MultiTransferSleepTime");
            simpleXmlProperties.Add("Password");
			simpleXmlProperties.Add("AccountInfo");			
			simpleXmlProperties.Add("SynchronizePassiveConnections");
			simpleXmlProperties.Add("PublicIPAddress");
			simpleXmlProperties.Add("ServerAddress");
			simpleXmlProperties.Add("ServerDirectory");
			simpleXmlProperties.Add("ServerPort");
			simpleXmlProperties.Add("ShowHiddenFiles");
			simpleXmlProperties.Add("StrictReturnCodes");
			simpleXmlProperties.Add("TCPBufferSize");
			simpleXmlProperties.Add("TimeDifference");
			simpleXmlProperties.Add("Timeout");
			simpleXmlProperties.Add("TransferBufferSize");
			simpleXmlProperties.Add("TransferNotifyInterval");
			simpleXmlProperties.Add("TransferNotifyListings");
			simpleXmlProperties.Add("TransferType");
			simpleXmlProperties.Add("UseGuiThreadIfAvailable");
			simpleXmlProperties.Add("UserName");
			simpleXmlProperties.Add("Version");
		}

		protected ExFTPConnection(ExFTPClient ftpClient) : base(ftpClient)
		{
			this.pool = new ConnectionPool(this);
			this.poolSettings = new ConcurrentTransferSettings(pool);
            // Changes to concurrent settings are passed on as "ConcurrentTransferSettings.<name>"
            // property changes.
            this.poolSettings.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(poolSettings_PropertyChanged);
			this.taskProcessor = new FTPTaskProcessor(this, pool);
			
			this.rops = new ConnRecursiveOperations(this);

			this.synchronizer = new FtpSynchronizer(this, logTag);
			
			// The proxy handler is attached to the settings of the client active at construction,
			// which is the FTP client.
			ExActiveClient.ProxySettings.SetPropertyChanged(
				new System.ComponentModel.PropertyChangedEventHandler(OnProxySettingsChanged));

            // HTTP byte counts go through the same handler as FTP, so BytesTransferred fires for
            // both protocols.
            this.httpClient.BytesTransferred += new BytesTransferredHandler(ftpClient_BytesTransferred);
		}

		/// <summary>
		/// Deserlialization constructor.
		/// </summary>
		/// <param name="information">Deserialized data.</param>
		/// <param name="context">Context.</param>
		public ExFTPConnection( SerializationInfo information, StreamingContext context )
			: this()
		{
			// Deserialization rebuilds the state from the XML string stored by GetObjectData, not
			// from separate fields.
			ReadXml(information.GetString("XML"));			
		}


		/// <summary>
		/// Generates a mirror-copy of the current instance.
		/// </summary>
		/// <returns>Cloned instance.</returns>
		public virtual object Clone()
		{
			// Use XML to create a copy
			ExFTPConnection clone = (ExFTPConnection) Activator.CreateInstance(GetType());
			// Activator.CreateInstance requires that every subclass keep a public parameterless
			// constructor.
			clone.CopyProperties(this);
			return clone;
		}

		/// <summary>
		/// Copy properties from supplied object to this instance
		/// </summary>
		/// <param name="source">Object from which to copy properties.</param>
		public virtual void CopyProperties(ExFTPConnection source)
		{
			// Properties are copied by writing the source to XML and reading that XML into this
			// instance. Only what WriteXml emits is copied, and values equal to their DefaultValue
			// are restored from the attribute.
			using (MemoryStream stream = new MemoryStream())
			{
				XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8);			
				writer.WriteStartDocument();
				writer.WriteStartElement(source.GetType().Name);
				source.WriteXml(writer);
				writer.WriteEndElement();
				writer.WriteEndDocument();
				writer.Flush();
				// The stream is rewound before reading, because the writer leaves its position at
				// the end of the document.
				stream.Seek(0, System.IO.SeekOrigin.Begin);
				XmlTextReader reader = new XmlTextReader(stream);

				// populate this object with the properties from the source object
				ReadXml(reader);

				writer.Close();
				reader.Close();	
			}
		}


		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// An open connection is closed during Dispose, which also stops the pool, the
				// queued tasks and the keep-alive thread.
				if (IsConnected)
					Close(true, null);
				
				if (components != null)
					components.Dispose();					                
			}
			
			base.Dispose(disposing);
		}

		////////////////////////
		// Base Properties    //
		////////////////////////

		[PropertyOrder(0)]
		[Category("Connection"), Description("File transfer protocol to use."), DefaultValue(FileTransferProtocol.FTP)]
		public override FileTransferProtocol Protocol
		{
			get { return ftpType; }
			set
			{ 
				CheckConnection(false);
				if ((value != FileTransferProtocol.FTP) && (value != FileTransferProtocol.HTTP))
			   		throw new FTPException("ExFTPConnection only supports standard FTP and HTTP.  " + value.ToString() + 
						" is supported in SecureFTPConnection.\nSecureFTPConnection is available in zalvoTro/PRO (vendor.example/products/pro).");
				// The old protocol is still in ftpType here, so the port swap below compares
				// against the previous value. Switching FTP to HTTP with port 21 gives port 80,
				// and switching back with port 80 gives port 21. Any other port is kept as it is.
				bool changed = (this.ftpType != value);
				// The active client is swapped before ftpType is updated, so later property reads
				// go to the client for the new protocol.
				if (value == FileTransferProtocol.HTTP) 
					this.ActiveClient = httpClient;
				else
					this.ActiveClient = ftpClient;
				// update the port if the default is in use
				if ((changed) && this.ftpType.Equals(FileTransferProtocol.FTP) && 
						(this.ServerPort == 21)) 
					this.ServerPort = 80;
				else if ((changed) && this.ftpType.Equals(FileTransferProtocol.HTTP) && 
						(this.ServerPort == 80)) 
					this.ServerPort = 21;
				// ftpType must be assigned only after the port adjustment, because that adjustment
				// tests the outgoing protocol.
				ftpType = value;
				if (changed)
					OnPropertyChanged("Protocol");
				}
		}

		[Category("Transfer"), Description("TCP timeout (in milliseconds) on the underlying sockets (0 means none).")]
		[DefaultValue(120000)]
		public override int Timeout
		{
			get { return base.Timeout; }
			set 
			{ 
				bool changed = (Timeout != value);
				ftpClient.Timeout = value;
				httpClient.Timeout = value;
				
				if(changed) OnPropertyChanged("Timeout");
			}
		}

		[Category("Transfer"), Description("The size of the application buffers used in reading and writing data.")]
		[DefaultValue(32768-68)]
		public override int TransferBufferSize
		{
			get { return base.TransferBufferSize; }
			set 
			{
				bool changed = (TransferBufferSize != value);
				ftpClient.TransferBufferSize = value;
				httpClient.TransferBufferSize = value;
				
				if(changed) OnPropertyChanged("TransferBufferSize");
			}
		}

		[Category("Transfer"), Description("Determines if stream-based transfer-methods should close the stream once the transfer is completed."), DefaultValue(true)]
		public override bool CloseStreamsAfterTransfer
		{
			get { return base.CloseStreamsAfterTransfer; }
			set 
			{
				bool changed = (CloseStreamsAfterTransfer != value);
				ftpClient.CloseStreamsAfterTransfer = value;
				httpClient.CloseStreamsAfterTransfer = value;
				
				if(changed) OnPropertyChanged("CloseStreamsAfterTransfer");
			}
		}

		[Category("Transfer"), Description("The number of bytes transferred between each notification of the BytesTransferred event."), DefaultValue(4096L)]
		public override long TransferNotifyInterval
		{
			get { return base.TransferNotifyInterval; }
			set 
			{
				bool changed = (TransferNotifyInterval != value);
				ftpClient.TransferNotifyInterval = value;
				httpClient.TransferNotifyInterval = value;

				if(changed) OnPropertyChanged("TransferNotifyInterval");
			}
		}

		[Category("Transfer"), Description("Controls if BytesTransferred event is triggered during directory listings."), DefaultValue(false)]
		public override bool TransferNotifyListings
		{
			get { return base.TransferNotifyListings; }
			set
			{
				bool changed = (TransferNotifyListings != value);
				ftpClient.TransferNotifyListings = value;
				httpClient.TransferNotifyListings = value;
				
				if(changed) OnPropertyChanged("TransferNotifyListings");
			}
		}
	
		///////////////////////////////////////////////////////////////////////
		//
		// FTP/FTPS 
		//
		///////////////////////////////////////////////////////////////////////


		[Category("FTP/FTPS"), Description("Enable integrity checking for transfers in binary mode."), DefaultValue(false)]
		public bool IntegrityCheckTransfers
		{
			get { return integrityCheckTransfers; }
			set 
			{ 
				bool changed = (integrityCheckTransfers != value);
				integrityCheckTransfers = value;
				
				if(changed) OnPropertyChanged("IntegrityCheckTransfers");
			}
		}

		[Category("FTP/FTPS"), Description("Force the use of EPRT and EPSV extensions even for IPv4."), DefaultValue(false)]
		public bool ForceConnectModeExtensions
		{
			get { return forceConnectModeExtensions; }
			set 
			{ 
				bool changed = (forceConnectModeExtensions != value);
				forceConnectModeExtensions = value;
				((ExFTPClient)ftpClient).ForceConnectModeExtensions = value;
				
				if(changed) OnPropertyChanged("ForceConnectModeExtensions");
			}
		}

		[Category("Transfer"), Description("Enable/disable MODE Z compression for transfers."), DefaultValue(false)]
		public virtual bool CompressionPreferred
		{
			get { return compressionPreferred_; }
			set 
			{ 
				bool changed = (compressionPreferred_ != value);
				compressionPreferred_ = value;
				// Compression is enabled at once only when it is switched on while connected.
				// Otherwise PostLogin applies it at the next login. Switching it off sends nothing
				// to the server.
				if (compressionPreferred_ && changed && IsConnected) {
					try {
						((ExFTPClient)ftpClient).EnableModeZCompression();
					}
					catch (Exception e) {
						log.Warn("Failed to enable MODE Z compression: " + e.Message);
					}
				}
				
				if(changed) OnPropertyChanged("CompressionPreferred");
			}
		}
		
		///////////////////////////////////////////////////////////////////////
		//
		// FTP/FTPS/HTTP
		//
		///////////////////////////////////////////////////////////////////////

		[Category("FTP/FTPS/HTTP"), Description("The character-encoding to use for data transfers in ASCII mode only."), DefaultValue(null)]
		public override Encoding DataEncoding
		{
			get { return base.DataEncoding; }
			set 
			{
				bool changed = (DataEncoding != value);
				ftpClient.DataEncoding = value;
				httpClient.DataEncoding = value;
				
				if(changed) OnPropertyChanged("DataEncoding");
			}
		}


		///////////////////////////////////////////////////////////////////////
		//
		// Overridden to forward to appropriate client instance 
		//
		///////////////////////////////////////////////////////////////////////

		[Category("Connection"), Description("The domain-name or IP address of the FTP server."), DefaultValue(null)]
		public override string ServerAddress
		{
			get { return base.ServerAddress; }
			set 
			{
				bool changed = this.ServerAddress != value;
				ftpClient.RemoteHost = value;
				httpClient.RemoteHost = value;
				
				if(changed) OnPropertyChanged("ServerAddress");
			}
		}
		
		[Category("Connection"), Description("Port on the server to which to connect."), DefaultValue(21)]
		public override int ServerPort
		{
			get { return base.ServerPort; }
			set 
			{
				bool changed = (ServerPort != value);
				ftpClient.ControlPort = value;
				httpClient.ControlPort = value;
				
				if(changed) OnPropertyChanged("ServerPort");
			}
		}

		[Category("Transfer"), Description("Controls whether or not a file is deleted when a failure occurs while it is transferred."), DefaultValue(true)]
		public override bool DeleteOnFailure
		{
			get { return base.DeleteOnFailure; }
			set 
			{
				bool changed = (DeleteOnFailure != value);
				ftpClient.DeleteOnFailure = value;
				httpClient.DeleteOnFailure = value;

				if(changed) OnPropertyChanged("DeleteOnFailure");
			}
		}

		[PropertyOrder(3)]
		[Category("Connection"), Description("User-name of account on the server."), DefaultValue(null)]
		public override string UserName
		{
			get { return base.UserName; }
			set 
			{
				bool changed = this.UserName != value;
				httpClient.UserName = value;				
				base.UserName = value;

				if(changed) OnPropertyChanged("UserName");
			}
		}

		[PropertyOrder(4)]
		[Category("Connection"), Description("Password of account on the server."), DefaultValue(null)]
		public override string Password
		{
			get { return base.Password; }
			set 
			{
				bool changed = this.Password != value;
				httpClient.Password = value;
				base.Password = value;
				
				if(changed) OnPropertyChanged("Password");
			}
		}

		/// <summary>
		/// Determines if this client is currently executing transferring a file, listing
		/// directory contents or is executing an asynchronous file transfer.  This is useful
		/// for determining if another transfer can be started.
		/// </summary>
		[Browsable(false)]
		public override bool IsTransferring
		{
			get
			{
				// Transfers running on pooled connections count as transferring too, so the
				// keep-alive thread does not probe while any of them is active.
				return base.IsTransferring || pool.HasActiveTransfers();
			}
		}

		/// <summary>
		/// The character-encoding to use for FTP control commands.
		/// </summary>
		[Category("FTP/FTPS"), Description("The character-encoding to use for FTP control commands."), DefaultValue(null)]
		public override Encoding CommandEncoding
		{
			get { return base.CommandEncoding; }
			set { base.CommandEncoding = value; }
		}

		///////////////////////////////////////////////////////////////////////
		//
		// FTP/FTPS 
		//
		///////////////////////////////////////////////////////////////////////

		[Category("FTP/FTPS"), Description("Determines whether or not \"sleeping\" is enabled during multiple FTP/FTPS data transfers."), DefaultValue(false)]
		public virtual bool MultiTransferSleepEnabled
		{
			get { return rops.SleepEnabled; }
			set 
			{
				bool changed = (MultiTransferSleepEnabled != value);
				rops.SleepEnabled = value;
				
				if(changed) OnPropertyChanged("MultiTransferSleepEnabled");
			}
		}

		[Category("FTP/FTPS"), Description("Number of transfers before \"sleeping\" during multiple FTP/FTPS data transfers."), DefaultValue(100)]
		public virtual int MultiTransferCountBeforeSleep
		{
			get { return rops.CountBeforeSleep; }
			set 
			{
				bool changed = (MultiTransferCountBeforeSleep != value);
				rops.CountBeforeSleep = value;
				
				if(changed) OnPropertyChanged("MultiTransferCountBeforeSleep");
			}
		}

		[Category("FTP/FTPS"), Description("Number of seconds spent \"sleeping\" during multiple FTP/FTPS data transfers."), DefaultValue(60)]
		public virtual int MultiTransferSleepTime
		{
			get { return rops.SleepTime; }
			set 
			{
				bool changed = (MultiTransferSleepTime != value);
				rops.SleepTime = value;
				
				if(changed) OnPropertyChanged("MultiTransferSleepTime");
			}
		}

		///////////////////////////////////////////////////////////////////////
		//
		// All protocols 
		//
		///////////////////////////////////////////////////////////////////////


		[Category("Transfer"), Description("Determines whether the transfer mode in operations involving multiple files is automatically changed between ASCII and binary as appropriate."), DefaultValue(true)]
		public bool DetectTransferMode
		{
			get { return detectTransferMode; }
			set 
			{
				bool changed = (DetectTransferMode != value);
				detectTransferMode = value;

				if(changed) OnPropertyChanged("DetectTransferMode");
			}
		}

		#region Socks Proxy Properties

		/// <summary>
		/// Settings related to the use of Socks 4 and 5 proxies.
		/// This property alone has been deprecated. Use instead the ProxySettings property, which includes 
		/// Socks 4 and 5 settings as well as Http Proxy settings.
		/// </summary>
		[Browsable(false), EditorBrowsable(EditorBrowsableState.Never),
		 DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
		 Obsolete("Use ProxySettings")]
		public virtual SocksContext SocksProxySettings
		{
			get 
			{ 
				return ExActiveClient.SocksContext;
			}
			set
			{
				ExActiveClient.SocksContext = value;
			}
		}
		#endregion

		/// <summary>
		/// HTTP proxy settings.
		/// </summary>
		[PropertyOrder(9),Category("Connection"), Description("Settings for HTTP and SOCKS proxies."), DefaultValue(null),
		 DesignerSerializationVisibility(DesignerSerializationVisibility.Content), 
		 TypeConverter(typeof(ExpandableObjectConverter))]	
		public virtual Proxy.ProxySettings ProxySettings
		{
			get
			{
				return this.ExActiveClient.ProxySettings;
			}
			set
			{
				bool changed = !Object.ReferenceEquals(ProxySettings, value);
				this.ExActiveClient.ProxySettings = value;
				// The handler is attached to the new settings object so that its changes are
				// reported. A null value means no proxy and has no handler.
				if (value != null) value.SetPropertyChanged(
					new System.ComponentModel.PropertyChangedEventHandler(OnProxySettingsChanged));
				if(changed) OnPropertyChanged("ProxySettings");
			}
		}

		/// <summary>
		/// If <code>KeepAliveTransfer</code> is set then the client will periodically contact the server
		/// during large transfers so that the connection doesn't timeout.
		/// </summary>
		[PropertyOrder(11),Category("Connection"), Description("If KeepAliveTransfer is set then the client will periodically contact the server during large transfers so that the connection doesn't time out."), DefaultValue(false)]
		public bool KeepAliveTransfer
		{
			get { return keepConnectionAliveTransfer; }
			set 
			{
				bool changed = (KeepAliveTransfer != value);
				keepConnectionAliveTransfer = value;
				// The wake-up interval takes the period in force at this moment. Changing
				// KeepAlivePeriodSecs afterwards leaves this interval as it was.
				if (!keepConnectionAliveTransfer)
					ftpClient.ServerWakeupInterval = 0;
				else
					ftpClient.ServerWakeupInterval = KeepAlivePeriodSecs;
		
				if(changed) OnPropertyChanged("KeepAliveTransfer");
			}
		}

		/// <summary>
		/// If <code>KeepAliveIdle</code> is set then the client will periodically contact the
		/// server in idle time so that the connection doesn't timeout.
		/// </summary>
		[PropertyOrder(10),Category("Connection"), Description("If KeepAliveIdle is set then the client will periodically contact the server in idle time so that the connection doesn't time out."), DefaultValue(true)]
		public bool KeepAliveIdle
		{
			get { return keepConnectionAliveIdle; }
			set 
			{ 
				bool changed = (KeepAliveIdle != value);
				// When not connected, the thread is not started here. OnConnected starts it later
				// if the flag is still set.
				if (value && IsConnected)
					StartKeepAliveThread();
				else
					StopKeepAliveThread();
				this.keepConnectionAliveIdle = value;
				if(changed) OnPropertyChanged("KeepAliveIdle");
			}
		}

		/// <summary>
		/// <code>KeepAlivePeriod</code> is the period (in seconds) at which the client contacts the
		/// server so that the connection doesn't timeout.
		/// </summary>
		[PropertyOrder(12),Category("Connection"), Description("KeepAlivePeriodSecs is the period (in seconds) at which the client contacts the server so that the connection doesn't time out."), DefaultValue(30)]
		public int KeepAlivePeriodSecs
		{
			get
			{
				return keepAliveTime;
			}
			set
			{
				// Zero or negative periods are rejected. Values from 1 to 9 are accepted but
				// logged as a warning.
				if (value <= 0)
					throw new ArgumentException("KeepAlivePeriodSecs must be greater than zero.");
				if (value < 10)
					log.Warn("Values of KeepAlivePeriodSecs less than " + 10 + " seconds are not advised.");
				bool changed = (this.KeepAlivePeriodSecs != value);
				keepAliveTime = value;
				if(changed) OnPropertyChanged("KeepAlivePeriodSecs");
			}
		}

		/// <summary>
		/// Defines the rules that are used during synchronization operations where the
		/// rules are not specified in the argument(s) passed to a method like Synchronize()
		/// or BeginSynchronize().
		/// </summary>
		[Category("Transfer"), Description("Rules that are used during synchronization operations when no other rules are specified."),
		 DesignerSerializationVisibility(DesignerSerializationVisibility.Content), 
		 TypeConverter(typeof(ExpandableObjectConverter))]
		public FTPSyncRules DefaultSyncRules			
		{
			get { return defaultSyncRules; }
		}

		/// <summary>
		/// This property when set to a value greater than zero sets the number
		/// of times transfers that encounter a failure will be retried before
		/// the operation is abandoned and an error is reported.
		/// </summary>
		[Category("Transfer"), Description("Number of times to retry a failing file-transfer before giving up."), DefaultValue(3)]
		public int RetryCount
		{
			get { return retryCount; }
			// Negative values are clamped to zero, which disables retries.
			set { retryCount = Math.Max(0, value); }
		}

		/// <summary>
		/// This property sets the amount of milliseconds transfers that encounter a 
		/// failure will pause for before retrying ftp transfer if <code>RetryCount</code> 
		/// is greater than zero.
		/// </summary>
		[Category("Transfer"), Description("Milliseconds to wait for before retrying a failing file-transfer (if RetryCount>0).") , DefaultValue(5000)]
		public int RetryDelay
		{
			get { return retryDelay; }
			// Negative delays are clamped to zero, so retries follow one another at once.
			set { retryDelay = Math.Max(0, value); }
		}

		/// <summary>
		/// Controls maximum transfer rate in bytes/sec
		/// </summary>
		[Category("Transfer"), Description("Controls maximum transfer rate in bytes/sec."), DefaultValue(-1)]
		public virtual int MaxTransferRate
		{
			get 
			{ 
				return ExActiveClient.MaxTransferRate;
			}
			set 
			{ 
				log.Debug("Setting transfer limit of {0} bytes/sec", value);
				bool changed = (ExActiveClient.MaxTransferRate != value);
				ExActiveClient.MaxTransferRate = value;

				if(changed) OnPropertyChanged("MaxTransferRate");
			}
		}

		/// <summary>
		/// Set the license owner
		/// </summary>
		/// <remarks>
		/// This must be set before calling Open() - Open() will otherwise 
		/// throw an exception. License checking will occur at Open(), not 
		/// when the property is set.
		/// </remarks>
		[Category("Licensing"), Description("License owner."), DefaultValue(null)]
		public virtual string LicenseOwner
		{
			get { return owner; }
			set
			{
				bool changed = (this.LicenseOwner != value);
				owner = value;
				
				if(changed) OnPropertyChanged("LicenseOwner");
			}
		}

		/// <summary>
		/// Set the license key
		/// </summary>
		/// <remarks>
		/// This must be set before calling Open() - Open() will otherwise 
		/// throw an exception. License checking will occur at Open(), not 
		/// when the property is set.
		/// </remarks>
		[Category("Licensing"), Description("License key."), DefaultValue(null)]
		public virtual string LicenseKey
		{
			get { return key; }
			set
			{
				bool changed = (this.LicenseKey != value);
				key = value;

				if(changed) OnPropertyChanged("LicenseKey");
			}
		}

		/// <summary>
		/// Provides the implementation that indicates that the control channel is secure
		/// </summary>
		virtual internal bool IsControlChannelSecure 
		{
			get { return false; }
		}

		/// <summary>
		/// The client which handles both standard FTP and HTTP
		/// </summary>
		internal protected IExFileTransferClient ExActiveClient 
		{
			get { return (IExFileTransferClient)ActiveClient; }
		}

		/// <summary>
		/// Get the currently executing task
		/// </summary>
		internal FTPTask CurrentTask
		{
			get
			{
				lock(currentTaskLock)
				{
					return currentTask;
				}
			}
			set
			{
				lock(currentTaskLock)
				{
					currentTask = value;
				}
			}
		}

		internal FTPTaskProcessor TaskProcessor
		{
			get { return taskProcessor; }
		}
		
		internal AbstractRecursiveOperations RecursiveOperations
		{
			get { return rops; }
		}

		///////////////////////////////////////////////////////////////////////
		//
		// All protocols 
		//
		///////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Settings for concurrent transfers such as automatic and forced connection creation.
		/// </summary>
		[PropertyOrder(13), Category("Connection"), Description("Settings for concurrent transfers."),
		 DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
		 TypeConverter(typeof(ExpandableObjectConverter))]
		public ConcurrentTransferSettings ConcurrentTransferSettings
		{
			get { return poolSettings; }
		}

		[Category("Transfer"), Description("Cache directory listings"), DefaultValue(false)]
		public bool CacheListings
		{
			get { return isDirCached; }
			set 
			{ 
				// A cache is created only on the false-to-true change and disposed only on
				// true-to-false. Setting the same value again keeps the existing cache and its
				// contents.
				bool currentValue = isDirCached;
				isDirCached = value;
				
				if (currentValue && !isDirCached)
				{
					// clear cache and get rid of it
					if (dirCache != null)
					{
						dirCache.Detach();
						dirCache = null;
					}
				}
				else if (!currentValue && isDirCached)
				{
					dirCache = new DirectoryListingCache(this);
				}
			}
		}

		#region Events

		/// <summary>
		/// Error event
		/// </summary>
		[Category("Connection"), Description("Occurs when the component encounters an error.")]
		public virtual event FTPErrorEventHandler Error;

		/// <summary>
		/// Synchronize event
		/// </summary>
		[Category("Transfer"), Description("Triggered before synchronization actions are begun.")]
		public event FTPSyncEventHandler Synchronizing;

		/// <summary>
		/// Synchronized event
		/// </summary>
		[Category("Transfer"), Description("Triggered when synchronization actions have been completed.")]
		public event FTPSyncEventHandler Synchronized;
		
		/// <summary>
		/// Synchronize file event
		/// </summary>
		[Category("Transfer"), Description("Triggered when a decision is being made on how to synchronize a particular file (i.e. transfer, delete or skip).")]
		public event FTPSyncFileEventHandler SynchronizingFile;

		/// <summary>
		/// Properties loaded event
		/// </summary>
		[Category("Property Changed"), Description("Occurs when properties are loaded from a file.")]
		public virtual event FTPLoadSaveEventHandler PropertiesLoaded;

		/// <summary>
		/// Properties cleared event
		/// </summary>
		[Category("Property Changed"), Description("Occurs when properties are cleared.")]
		public virtual event FTPLoadSaveEventHandler PropertiesCleared;

		/// <summary>
		/// Properties saved event
		/// </summary>
		[Category("Property Changed"), Description("Occurs when properties are saved to a file.")]
		public virtual event FTPLoadSaveEventHandler PropertiesSaved;

		/// <summary>
		/// Event triggered when an asynchronous task is queued.
		/// </summary>
		[Category("Async Tasks"), Description("Occurs when an asynchronous task is queued.")]
		public event FTPTaskEventHandler TaskQueued;
		
		/// <summary>
		/// Event triggered when an asynchronous task is about to run.
		/// </summary>
		[Category("Async Tasks"), Description("Occurs just before an asynchronous task is about to run.")]
		public event FTPTaskEventHandler TaskRunning;

		/// <summary>
		/// Event triggered when an asynchronous task completes.
		/// </summary>
		[Category("Async Tasks"), Description("Occurs after an asynchronous task has completed.")]
		public event FTPTaskEventHandler TaskCompleted;

		/// <summary>
		/// Event triggered when an asynchronous task is cancelled.
		/// </summary>
		[Category("Async Tasks"), Description("Occurs after an asynchronous task has been cancelled")]
		public event FTPTaskEventHandler TaskCancelled;

		#endregion

		///////////////////////////////////////////////////////////////////////
		//
		// Connection methods.
		//
		///////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Connect to the server.
		/// </summary>
		[MethodIdentifier(MethodIdentifier.Connect)]
		public override void Connect() 
		{
			// Check for a license
			CheckLicense();
			// The licence is checked and the client unlocked before any connection is opened. An
			// invalid licence throws before the pool or the main connection touches the network.
			ExActiveClient.Unlock(owner, key);

			// Open the connections in the connection pool
			pool.ResetPool();

			// Open the main connection
			base.Connect();
		}

		/// <summary>
		/// Performs post-login commands.
		/// </summary>
		public override void PostLogin()
		{
			base.PostLogin();
			// A new session may reach a server with different features, so CRC support is assumed
			// again until a check proves it missing.
			crcSupported = true;
						
			// default application mode
			if ((ftpType == FileTransferProtocol.FTP || ftpType == FileTransferProtocol.FTPSExplicit || ftpType == FileTransferProtocol.FTPSImplicit) && 
					compressionPreferred_) {
				try {
					((ExFTPClient)ftpClient).EnableModeZCompression();
				}
				catch (Exception e) {
					log.Warn("Failed to enable MODE Z compression: " + e.Message);
				}
			}
		}

		protected override bool PerformAutoLogin() {
			// this class is special in that, for HTTP, there is no login applicable. But,
			// we still allow setting of the UserName and Password, and invoke OnLoggingIn and OnLoggedIn,
			// for better continuity with other connection types.
			if (Protocol.Equals(FileTransferProtocol.HTTP)) {
				OnLoggingIn(UserName, Password, false);
				((HttpClient)ActiveClient).UserName = UserName;
				((HttpClient)ActiveClient).Password = Password;
				OnLoggedIn(UserName, Password, true);
				return true;
			}
			else 
				return base.PerformAutoLogin();
		}

		public void AbortAsynchronous(bool interruptCurrentTransfer)
		{
			// The current transfer is interrupted only when asked to. The task queue is always
			// purged, and pool transfers are always cancelled.
			if(interruptCurrentTransfer && base.IsTransferring)
				CancelTransfer();
			taskProcessor.PurgeQueue(null);
			pool.CancelSlaveTransfers();
		}

		/// <summary>
		/// Close connection and cease communications with the server.
		/// </summary>
		/// <param name="abruptClose">When true, the connection is closed immediately.</param>
		[MethodIdentifier(MethodIdentifier.Close, typeof(bool))]
		public override void Close(bool abruptClose)
		{
			Close(abruptClose, null);
		}
		internal override void Close(bool abruptClose, Exception ex)
		{
			// The cache is cleared on every close, so listings from one session are never served
			// in the next.
			ClearDirectoryCache();
									
			// Abort pending asynchronous transfers
			AbortAsynchronous(abruptClose);
			
			// Close the connections in the connection pool
			if (pool.Enabled)
				pool.CloseAllConnections(abruptClose, ex);
		
			// Close the main connection
			base.Close(abruptClose, ex);
		}

		///////////////////////////////////////////////////////////////////////
		//
		// Methods related to Asynchronous operations
		//
		///////////////////////////////////////////////////////////////////////

		#region Asynchronous Methods

		/// <summary>
		/// Begins an Asynchronous Connect operation.
		/// </summary>
		/// <param name="callback">Async callback.</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginConnect(AsyncCallback callback, object state)
		{
			// The log tag is set only while the task is queued, so entries from this call are tied
			// to this connection. It is cleared even if queuing throws.
			try {
				Logger.SetTag(logTag);
				return BeginTask(MethodIdentifier.Connect, false, callback, state);
			}
			finally {
				Logger.ClearTag();	
			}
		}

		/// <summary>
		/// Ends an Asynchronous Connect operation.
		/// </summary>
		/// <param name="asyncResult">Asynchronous task ID.</param>
		public virtual void EndConnect(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.Connect);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		/// <summary>
		/// Begins an Asynchronous Close operation.
		/// </summary>
		/// <param name="callback">Async callback.</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginClose(AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.Close, false, callback, state, false);
		}

		/// <summary>
		/// Begins an Asynchronous Close operation.
		/// </summary>
		/// <param name="abruptClose">When true, the task should immediately close</param>
		/// <param name="callback">Async callback.</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginClose(bool abruptClose, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.Close, false, callback, state, abruptClose);
		}

		/// <summary>
		/// Ends an Asynchronous Close operation.
		/// </summary>
		/// <param name="asyncResult">Asynchronous task ID.</param>
		public virtual void EndClose(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.Close);
			((FTPTask)asyncResult).WaitForCompletion();
		}


		/// <summary>
		/// Begins an Asynchronous login operation
		/// </summary>
		/// <param name="callback">Async callback.</param>
		/// <param name="state">Async state.</param>
		/// <exception cref="IOException">on failure transferring the data</exception>
		/// <exception cref="FTPException">on all other error conditions</exception>
		/// <exception cref="ArgumentException">if username or password is incorrect</exception>
		/// <exception cref="InvalidOperationException">if user already 
		/// logged in, or if user tried to send username and password before server
		/// challenged him for them.</exception>
		public virtual IAsyncResult BeginLogin(AsyncCallback callback, object state)
		{
			CheckFTPType(true);
			return BeginTask(MethodIdentifier.Login, false, callback, state);
		}

		/// <summary>
		/// Ends an Asynchronous <c>Login()</c> operation
		/// </summary>
		/// <param name="asyncResult">Async task.</param>
		/// <exception cref="IOException">on failure transferring the data</exception>
		/// <exception cref="FTPException">on all other error conditions</exception>
		/// <exception cref="ArgumentException">if username or password is incorrect</exception>
		/// <exception cref="InvalidOperationException">if user already 
		/// logged in, or if user tried to send username and password before server
		/// challenged him for them.</exception>
		public virtual void EndLogin(IAsyncResult asyncResult)
		{
			CheckFTPType(true);
			CheckAsyncResult(asyncResult, MethodIdentifier.Login);
			((FTPTask)asyncResult).WaitForCompletion();
		}


		/// <summary>
		/// Begins an Asynchronous <c>SendUserName()</c> operation
		/// </summary>
		/// <param name="user">User.</param>
		/// <param name="callback">Async callback.</param>
		/// <param name="state">Async state.</param>
		/// <exception cref="IOException">on failure transferring the data</exception>
		/// <exception cref="FTPException">on all other error conditions</exception>
		public virtual IAsyncResult BeginSendUserName(string user, AsyncCallback callback, object state)
		{
			CheckFTPType(true);
			return BeginTask(MethodIdentifier.SendUserName, false, callback, state, user);
		}

		/// <summary>
		/// Ends an Asynchronous <c>SendUserName()</c> operation
		/// </summary>
		/// <param name="asyncResult">Async task.</param>
		/// <exception cref="IOException">on failure transferring the data</exception>
		/// <exception cref="FTPException">on all other error conditions</exception>
		public virtual void EndSendUserName(IAsyncResult asyncResult)
		{
			CheckFTPType(true);
			CheckAsyncResult(asyncResult, MethodIdentifier.SendUserName);
			((FTPTask)asyncResult).WaitForCompletion();
		}


		/// <summary>
		/// Begins an Asynchronous <c>SendPassword()</c> operation
		/// </summary>
		/// <param name="password">Password.</param>
		/// <param name="callback">Async callback.</param>
		/// <param name="state">Async state.</param>
		/// <exception cref="IOException">on failure transferring the data</exception>
		/// <exception cref="FTPException">on all other error conditions</exception>
		public virtual IAsyncResult BeginSendPassword(string password, AsyncCallback callback, object state)
		{
			CheckFTPType(true);
			return BeginTask(MethodIdentifier.SendPassword, false, callback, state, password);
		}

		/// <summary>
		/// Ends an Asynchronous <c>SendPassword()</c> operation
		/// </summary>
		/// <param name="asyncResult">Async task.</param>
		/// <exception cref="IOException">on failure transferring the data</exception>
		/// <exception cref="FTPException">on all other error conditions</exception>
		public virtual void EndSendPassword(IAsyncResult asyncResult)
		{
			CheckFTPType(true);
			CheckAsyncResult(asyncResult, MethodIdentifier.SendPassword);
			((FTPTask)asyncResult).WaitForCompletion();
		}


		#endregion

		///////////////////////////////////////////////////////////////////////
		//
		// Asynchronous methods.
		//
		///////////////////////////////////////////////////////////////////////

		#region Transfer methods

		[MethodIdentifier(MethodIdentifier.Login)]
		public override void Login()
		{
			base.Login();
		}

		[MethodIdentifier(MethodIdentifier.SendUserName, typeof(string))]
		public override void SendUserName(String user)
		{
			base.SendUserName(user);
		}

		[MethodIdentifier(MethodIdentifier.SendPassword, typeof(string))]
		public override void SendPassword(String loginPassword)
		{
			base.SendPassword(loginPassword);
		}
		
		[Obsolete("Use ResumeNextTransfer")]
		[MethodIdentifier(MethodIdentifier.ResumeTransfer)]
		public override void ResumeTransfer()
		{
			base.ResumeTransfer();
		}

		[MethodIdentifier(MethodIdentifier.ResumeNextTransfer)]
		public override void ResumeNextTransfer()
		{
			base.ResumeNextTransfer();
		}

		[MethodIdentifier(MethodIdentifier.ResumeNextDownload, typeof(long))]
		public override void ResumeNextDownload(long offset)
		{
			base.ResumeNextDownload(offset);
		}

		public override void CancelTransfer()
		{
			// Synchronization is cancelled first, so it does not start new transfers while the
			// current one and the pool transfers are being cancelled.
			synchronizer.Cancel();
			base.CancelTransfer();
			pool.CancelSlaveTransfers();
		}

		public bool CancelTask(IAsyncResult task)
		{
			try
			{
				Logger.SetTag(logTag);

				// Task IDs come only from objects returned by Begin methods, so any other
				// IAsyncResult is rejected.
				if(!(task is FTPTask))
					throw new ArgumentException("Only an object returned by a connection's BeginXYZ() method may be passed to CancelTask.");

				FTPTask asyncTask = (FTPTask)task;
				return CancelTask(asyncTask.TaskID);
			}
			finally
			{
				Logger.ClearTag();
			}
		}

		public bool CancelTask(int taskID)
		{
			return taskProcessor.CancelTask(taskID);
		}

		/// <summary>
		/// Begins an Asynchronous ResumeTransfer operation.
		/// </summary>
		/// <param name="callback">Async callback.</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginResumeTransfer(AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.ResumeTransfer, false, callback, state);
		}

		/// <summary>
		/// Ends an Asynchronous ResumeTransfer operation.
		/// </summary>
		/// <param name="asyncResult">Asynchronous task ID.</param>
		public virtual void EndResumeTransfer(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.ResumeTransfer);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		[MethodIdentifier(MethodIdentifier.TransferFileFXP, typeof(ExFTPConnection), typeof(string), typeof(string))]
		public void TransferFileFXP(ExFTPConnection destination, string sourceFile, string destinationFile)
		{
			// Both ends must use plain FTP, because the two servers exchange data directly using
			// PASV and PORT.
			if (Protocol != FileTransferProtocol.FTP ||
				destination.Protocol != FileTransferProtocol.FTP)
			{
				throw new FTPException("FXP is only supported for standard FTP");
			}

			FTPClient sourceClient = ftpClient;
			FTPClient targetClient = (FTPClient)destination.ActiveClient;

			// Both connections are flagged busy for the whole exchange, and the finally block
			// clears the flags even when a reply fails validation.
			isTransferringData = true;
			destination.SetWaitingForTransfer(true);
			try
			{
				// The source server is put into passive mode, and its reply gives the address and
				// port the target will connect to.
				FTPReply reply = sourceClient.Command("PASV");
				sourceClient.ValidateReply(reply, "227");
				string pasvResponse = reply.ReplyText;

				// parse out IP and port from reply
				string addrStr = sourceClient.ParseAddress(pasvResponse);
				if (addrStr == null)
				{
					throw new MalformedReplyException("Malformed PASV reply: " + pasvResponse);
				}

				// build PORT command from IP and port returned by PASV
				StringBuilder portCmd = new StringBuilder("PORT ")
					.Append(addrStr);
				// PORT on the target is sent the source's passive address, so the target opens the
				// data connection to the source itself.
				reply = targetClient.Command(portCmd.ToString());
				targetClient.ValidateReply(reply, new string[] { "200", "250" });

				// Send a STOR to the destination (gets the 150/125 messages so data transfer can start)
				reply = targetClient.Command("STOR " + destinationFile);
				targetClient.ValidateReply(reply, new string[] { "125", "150", "151", "350" });

				// send a RETR to the source to start the transfer
				reply = sourceClient.Command("RETR " + sourceFile);
				sourceClient.ValidateReply(reply, new string[] { "125", "150" });

				// finalize the transfer - waits for responses on our ends
				targetClient.ValidateTransfer();
				sourceClient.ValidateTransfer();
			}
			finally
			{
				isTransferringData = false;
				destination.SetWaitingForTransfer(false);
			}
		}

		[MethodIdentifier(MethodIdentifier.UploadStream, typeof(Stream), typeof(string))]
		public override void UploadStream(Stream srcStream, string remoteFile)
		{
			base.UploadStream(srcStream, remoteFile);
		}

		[MethodIdentifier(MethodIdentifier.UploadByteArray, typeof(Byte[]), typeof(string))]
		public override void UploadByteArray(Byte[] bytes, string remoteFile)
		{
			base.UploadByteArray(bytes, remoteFile);
		}


		[MethodIdentifier(MethodIdentifier.UploadStream, typeof(Stream), typeof(string), typeof(bool))]
		public override void UploadStream(Stream srcStream, string remoteFile, bool append)
		{
			base.UploadStream(srcStream, remoteFile, append);
		}

		[MethodIdentifier(MethodIdentifier.UploadByteArray, typeof(Byte[]), typeof(string), typeof(bool))]
		public override void UploadByteArray(Byte[] bytes, string remoteFile, bool append)
		{
			base.UploadByteArray(bytes, remoteFile, append);
		}


		/// <exception cref="IOException">on failure transferring the data</exception>
		/// <exception cref="FTPException">on all other error conditions</exception>
		[Obsolete("Use UploadFile(string, string, WriteMode)")]
		public override void UploadFile(string localPath, string remoteFile, bool append)
		{
			WriteMode writeMode = append ? WriteMode.Append : WriteMode.Overwrite;
			// With concurrent transfers enabled, the blocking call queues a task and waits on it,
			// so the transfer uses the pool instead of the main connection.
			if(!poolSettings.Enabled) 
				SyncUploadFile(localPath, remoteFile, writeMode);
			else 
				((FTPTask)BeginUploadFile(localPath, remoteFile, writeMode, null, null)).WaitForCompletion();
		}
		
		[MethodIdentifier(MethodIdentifier.UploadFile, typeof(string), typeof(string), typeof(WriteMode))]
		protected internal void SyncUploadFile(string localPath, string remoteFile, WriteMode writeMode)
		{
			// can only resume if binary!
			if ((WriteMode.Resume == writeMode) && !(TransferType == FTPTransferType.BINARY)) {
				// Resume is turned into Overwrite before the retry logic starts, so an ASCII
				// upload never asks the server for an offset.
				log.Debug("Can't resume if not binary mode - overwriting");
				writeMode = WriteMode.Overwrite;
			}
			lock (clientLock)
			{
				// Append uploads and a zero retry count skip the retry loop. An append cannot be
				// resumed without risking a second copy of the data already sent.
				if (retryCount == 0 || writeMode == WriteMode.Append)
				{
					// fast track
					base.UploadFile(localPath, remoteFile, writeMode);
				}
				else
				{
					int attemptNumber = 1;
					for (;;)
					{
						try
						{
							// From the second attempt onward, binary uploads switch to Resume so
							// the bytes already on the server are kept. ASCII transfers keep their
							// original mode because they cannot be resumed by offset.
							if (attemptNumber > 1 && this.TransferType == FTPTransferType.BINARY)
								writeMode = WriteMode.Resume;
							log.Debug("Attempt {0}: {1} {2}", attemptNumber, remoteFile, writeMode);
							// A dropped connection is turned into an IOException.
							// ProcessTransferException treats it as retryable and may reconnect
							// before the next pass.
							if (IsConnected)
							{
								base.UploadFile(localPath, remoteFile, writeMode);
								break;
							}
							else
							{

								log.Warn("Connection broken - attempt failed");
								throw new IOException("Connection broken");
							}

						}
						catch (Exception ex)
						{
							// Exceptions that ProcessTransferException does not accept, or
							// failures after the last permitted attempt, are rethrown with their
							// original stack.
							if (!ProcessTransferException(ex, attemptNumber))
								throw;
						}
						attemptNumber++;
					}
				}

				// The integrity check runs inside the lock after every path, including the fast
				// track, so no other operation can change the remote file between the transfer and
				// the check.
				IntegrityCheckTransfer(localPath, remoteFile, writeMode == WriteMode.Append);
			}
		}

		/// <summary>
		/// Perform an integrity check of the data we just transferred by comparing the local file
		/// size with the size of the remote file
		/// </summary>
		/// <exception cref="FTPIntegrityCheckException">if the check fails</exception>
		private void IntegrityCheckTransfer(string localPath, string remoteFile, bool append)
		{	
			if (integrityCheckTransfers)
			{
				// HTTP and SCP not supported, nor are ASCII and append mode transfers
				if (!(ftpType == FileTransferProtocol.HTTP) &&
					!(ftpType == FileTransferProtocol.SCP) &&
					!append && 
					TransferType == FTPTransferType.BINARY)
				{
					// use CRCs if supported - faster
					if (crcSupported)
					{
						try
						{
							IntegrityCheckTransferCRC(localPath, remoteFile);
						}
						catch (FTPIntegrityCheckException)
						{
							throw;
						}
						catch (FTPException ex)
						{
							// Once set to false, crcSupported stays off for every later transfer.
							// It is set back to true only in PostLogin, so each new login probes
							// CRC support again.
							crcSupported = false;
							log.Debug("CRC checking not supported. Using size (" + ex.Message + ")");
							IntegrityCheckTransferSize(localPath, remoteFile);
						}
						catch (System.NotSupportedException ex)
						{
							crcSupported = false;
							log.Debug("CRC checking not supported. Using size (" + ex.Message + ")");
							IntegrityCheckTransferSize(localPath, remoteFile);
						}
					}
					else
					{
						// CRC already tested as not supported
						log.Debug("CRC checking not supported. Using size");
						IntegrityCheckTransferSize(localPath, remoteFile);
					}
				}
				else
				{
					log.Warn("Could not integrity check transfer - must be binary, FTP/FTPS and not append mode");
				}
			}
		}
	
		private void IntegrityCheckTransferCRC(string localPath, string remoteFile)
		{
			// Offset 0 and length -1 ask for the CRC of the whole remote file. The local call
			// below uses -1 for both to cover the whole local file.
			uint remoteCRC = ExActiveClient.GetRemoteCRC(remoteFile, 0, -1);
			string file = localPath;
			// A relative local path is resolved against the local directory, matching how the
			// transfer itself located the file.
			if (localDir != null)
				file = RelativePathToAbsolute(localDir, localPath);
			uint localCRC = ExActiveClient.GetLocalCRC(file, -1, -1);

			if (remoteCRC == localCRC)
			{
				log.Debug("CRCs match - files identical");
			}
			else
			{
				string msg = string.Format("Integrity check failure - CRCs do not match ({0} != {1})", localCRC, remoteCRC);
				log.Error(msg);
				throw new FTPIntegrityCheckException(msg);
			}
		}
	
		private void IntegrityCheckTransferSize(string localPath, string remoteFile)
		{
			// switch to binary to get remote file size
			FTPTransferType type = TransferType;
			// The remote size is read in binary mode because an ASCII-mode size can differ from
			// the byte count on disk. The original type is restored right after.
			if (type == FTPTransferType.ASCII)
				TransferType = FTPTransferType.BINARY;
			long remoteSize = ExActiveClient.Size(remoteFile);
			if (type == FTPTransferType.ASCII)
				TransferType = FTPTransferType.ASCII;
			
			// get local file size
			string file = localPath;
			if (localDir != null)
				file = RelativePathToAbsolute(localDir, localPath);
			FileInfo info = new FileInfo(file);
			// FileInfo.Length throws FileNotFoundException if the local file is missing. That
			// error propagates instead of being reported as a size mismatch.
			long localSize = info.Length;
			
			if (remoteSize == localSize)
			{
				log.Debug("Sizes match - files assumed identical");
			}
			else
			{
				// integrity check failure
				string msg = "Integrity check failure - sizes do not match (" 
					+ localSize + " != " + remoteSize + ")";
				log.Error(msg);
				throw new FTPIntegrityCheckException(msg);
			}
		}
		
		[MethodIdentifier(MethodIdentifier.UploadDirectory, typeof(string), typeof(string))]
		public virtual void UploadDirectory(string localDirectory, string remoteDirectory)
		{
			UploadMultiple(localDirectory, remoteDirectory, "*", true);
		}

		public virtual void UploadMultiple(string localDirectory, string wildcard) 
		{
			if(!poolSettings.Enabled) 
				SyncUploadMultiple(localDirectory, wildcard);
			else 
				((FTPTask)BeginUploadMultiple(localDirectory, wildcard, null, null)).WaitForCompletion();
		}
		
		[MethodIdentifier(MethodIdentifier.UploadMultiple, typeof(string), typeof(string))]
		protected void SyncUploadMultiple(string localDirectory, string wildcard)
		{
			// clientLock keeps the recursive operation from interleaving with other commands on
			// the same connection.
			lock(clientLock)
			{
				// A relative local directory is resolved against LocalDirectory. When
				// LocalDirectory is null, the path is passed on unchanged.
				string fullLocalDirectory = localDirectory;
				if (localDir != null)
					fullLocalDirectory = RelativePathToAbsolute(localDir, localDirectory);
				rops.PutFilesIntoCurrentDir(fullLocalDirectory, wildcard, detectTransferMode);
			}
		}

		public virtual void UploadMultiple(string localDirectory, FileFilter filter) 
		{
			if(!poolSettings.Enabled) 
				SyncUploadMultiple(localDirectory, filter);
			else 
				((FTPTask)BeginUploadMultiple(localDirectory, filter, null, null)).WaitForCompletion();
		}
		
		[MethodIdentifier(MethodIdentifier.UploadMultiple, typeof(string), typeof(FileFilter))]
		protected void SyncUploadMultiple(string localDirectory, FileFilter filter)
		{
			lock (clientLock)
			{
				string fullLocalDirectory = localDirectory;
				if (localDir != null)
					fullLocalDirectory = RelativePathToAbsolute(localDir, localDirectory);

				rops.PutFilesIntoCurrentDir(fullLocalDirectory, filter, detectTransferMode);
			}
		}

		public virtual void UploadMultiple(string localDirectory, string remoteDirectory, string wildcard, bool includeSubDirs) 
		{
			if(!poolSettings.Enabled) 
				SyncUploadMultiple(localDirectory, remoteDirectory, wildcard, includeSubDirs);
			else 
				((FTPTask)BeginUploadMultiple(localDirectory, remoteDirectory, wildcard, includeSubDirs, null, null)).WaitForCompletion();
		}
		
		[MethodIdentifier(MethodIdentifier.UploadMultiple, typeof(string), typeof(string), typeof(string), typeof(bool))]
		protected void SyncUploadMultiple(string localDirectory, string remoteDirectory, string wildcard, bool includeSubDirs)
		{
			lock(clientLock)
			{
				string fullLocalDirectory = localDirectory;
				if (localDir != null)
					fullLocalDirectory = RelativePathToAbsolute(localDir, localDirectory);
				rops.Put(fullLocalDirectory, remoteDirectory, wildcard, detectTransferMode, includeSubDirs);
			}
		}

		public virtual void UploadMultiple(string localDirectory, string remoteDirectory, FileFilter filter, bool includeSubDirs) 
		{
			if(!poolSettings.Enabled) 
				SyncUploadMultiple(localDirectory, remoteDirectory, filter, includeSubDirs);
			else 
				((FTPTask)BeginUploadMultiple(localDirectory, remoteDirectory, filter, includeSubDirs, null, null)).WaitForCompletion();
		}
		
		[MethodIdentifier(MethodIdentifier.UploadMultiple, typeof(string), typeof(string), typeof(FileFilter), typeof(bool))]
		protected void SyncUploadMultiple(string localDirectory, string remoteDirectory, FileFilter filter, bool includeSubDirs)
		{
			lock(clientLock)
			{
				string fullLocalDirectory = localDirectory;
				if (localDir != null)
					fullLocalDirectory = RelativePathToAbsolute(localDir, localDirectory);
				rops.Put(fullLocalDirectory, remoteDirectory, filter, detectTransferMode, includeSubDirs);
			}
		}

		/// <summary>
		/// Begins an Asynchronous TransferFileFXP transfer.
		/// </summary>
		/// <param name="destination">The destination connection.</param>
		/// <param name="sourceFile">The source file.</param>
		/// <param name="destinationFile">The destination file.</param>
		/// <param name="callback">Async callback.</param>
		/// <param name="state">Async state.</param>
		/// <returns>An IAsyncResult object that can be used to monitor or cancel the task.</returns>
		public virtual IAsyncResult BeginTransferFileFXP(ExFTPConnection destination, string sourceFile, string destinationFile, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.TransferFileFXP, false, callback, state, destination, sourceFile, destinationFile);
		}

		/// <summary>
		/// Ends an Asynchronous TransferFileFXP transfer.
		/// </summary>
		/// <param name="asyncResult">The object returned by the corresponding call to BeginTransferFileFXP(..)</param>
		public virtual void EndTransferFileFXP(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.TransferFileFXP);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		/// <summary>
		/// Begin asynchronous upload.
		/// </summary>
		/// <param name="localPath">Local file to upload.</param>
		/// <param name="remoteFile">Remote file.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		public virtual IAsyncResult BeginUploadFile(string localPath, string remoteFile, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.UploadFile, true, callback, state, localPath, remoteFile, WriteMode.Overwrite);
		}

		/// <summary>
		/// Begin asynchronous upload.
		/// </summary>
		/// <param name="localPath">Local file to upload.</param>
		/// <param name="remoteFile">Remote file.</param>
		/// <param name="append">Append to remote file.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		[Obsolete("Use BeginUploadFile(string, string, WriteMode, AsyncCallback, object)")]
		public virtual IAsyncResult BeginUploadFile(string localPath, string remoteFile, bool append, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.UploadFile, true, callback, state, localPath, remoteFile, append ? WriteMode.Append : WriteMode.Overwrite);
		}

		/// <summary>
		/// Begin asynchronous upload.
		/// </summary>
		/// <param name="localPath">Local file to upload.</param>
		/// <param name="remoteFile">Remote file.</param>
		/// <param name="writeMode">Mode in which the remote file is written.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		public virtual IAsyncResult BeginUploadFile(string localPath, string remoteFile, WriteMode writeMode, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.UploadFile, true, callback, state, 
				localPath, remoteFile, writeMode);
		}
		
		/// <summary>
		/// Begin asynchronous upload.
		/// </summary>
		/// <param name="localDirectory">Local directory to upload.</param>
		/// <param name="remoteDirectory">Remote directory.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		public virtual IAsyncResult BeginUploadDirectory(string localDirectory, string remoteDirectory, AsyncCallback callback, object state)
		{
			if(!pool.Enabled)
				return BeginTask(MethodIdentifier.UploadDirectory, false, callback, state, localDirectory, remoteDirectory);
			else {
				FTPSyncRules rules = FTPSyncRules.CreateTransferRules(TransferDirection.UPLOAD, true);
				return BeginSynchronize(rules, localDirectory, remoteDirectory, callback, state);
			}
		}

		/// <summary>
		/// Ends an Asynchronous UploadDirectory operation.
		/// </summary>
		/// <param name="asyncResult">The AsyncTask object returned by BeginUpload() or the SyncTask object returneed by BeginSynchronize().</param>
		public virtual void EndUploadDirectory(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, 
				MethodIdentifier.UploadDirectory, MethodIdentifier.Synchronize);
			((FTPTask)asyncResult).WaitForCompletion();
		}
		
		/// <summary>
		/// Begin asynchronous upload of multiple files
		/// </summary>
		/// <param name="localDirectory">The local directory.</param>
		/// <param name="wildcard">The wildcard.</param>
		/// <param name="callback">The callback.</param>
		/// <param name="state">The state.</param>
		public virtual IAsyncResult BeginUploadMultiple(string localDirectory, string wildcard, AsyncCallback callback, object state)
		{
			// With the pool enabled, a multi-file upload becomes a synchronization task, so its
			// End method must accept Synchronize as well.
			if(!pool.Enabled)
				return BeginTask(MethodIdentifier.UploadMultiple, true, callback, state, localDirectory, wildcard);
			else {
				FTPSyncRules rules = FTPSyncRules.CreateTransferRules(TransferDirection.UPLOAD, true);
				rules.FilterType = FTPFilterType.Wildcard;
				rules.FileNameFilter = wildcard;
				// TransferAlways makes the upload send every matching file whether or not it
				// differs from the server copy, as a plain upload would.
				rules.TransferAlways = true;
				// A null server directory is replaced by the current ServerDirectory in
				// BeginSynchronize.
				return BeginSynchronize(rules, localDirectory, null, callback, state);
			}
		}

		/// <summary>
		/// Begin asynchronous upload of multiple files
		/// </summary>
		/// <param name="localDirectory">The local directory.</param>
		/// <param name="filter">The filter.</param>
		/// <param name="callback">The callback.</param>
		/// <param name="state">The state.</param>
		public virtual IAsyncResult BeginUploadMultiple(string localDirectory, FileFilter filter, AsyncCallback callback, object state)
		{
			if(!pool.Enabled)
				return BeginTask(MethodIdentifier.UploadMultiple, true, callback, state, localDirectory, filter);
			else {
				FTPSyncRules rules = FTPSyncRules.CreateTransferRules(TransferDirection.UPLOAD, true);
				rules.FilterType = FTPFilterType.Callback;
				rules.FilterCallback = filter;
				rules.TransferAlways = true;
				return BeginSynchronize(rules, localDirectory, null, callback, state);
			}
		}

		/// <summary>
		/// Begin asynchronous upload of multiple files.
		/// </summary>
		/// <param name="localDirectory">Local directory to upload.</param>
		/// <param name="remoteDirectory">Remote directory.</param>
		/// <param name="wildcard">File spec in local dir to upload.</param>
		/// <param name="includeSubDirs">If true then recursive operation.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		public virtual IAsyncResult BeginUploadMultiple(string localDirectory, string remoteDirectory, string wildcard, bool includeSubDirs, AsyncCallback callback, object state)
		{
			if(!pool.Enabled)
				return BeginTask(MethodIdentifier.UploadMultiple, true, callback, state, localDirectory, remoteDirectory, wildcard, includeSubDirs);
			else {
				FTPSyncRules rules = FTPSyncRules.CreateTransferRules(TransferDirection.UPLOAD, includeSubDirs);
				rules.FilterType = FTPFilterType.Wildcard;
				rules.FileNameFilter = wildcard;
				rules.TransferAlways = true;
				return BeginSynchronize(rules, localDirectory, remoteDirectory, callback, state);
			}
		}

		public virtual IAsyncResult BeginUploadMultiple(string localDirectory, string remoteDirectory, FileFilter filter, bool includeSubDirs, AsyncCallback callback, object state)
		{
			if(!pool.Enabled)
				return BeginTask(MethodIdentifier.UploadMultiple, true, callback, state, localDirectory, remoteDirectory, filter, includeSubDirs);
			else {
				FTPSyncRules rules = FTPSyncRules.CreateTransferRules(TransferDirection.UPLOAD, includeSubDirs);
				rules.FilterType = FTPFilterType.Callback;
				rules.FilterCallback = filter;
				rules.TransferAlways = true;
				return BeginSynchronize(rules, localDirectory, remoteDirectory, callback, state);
			}
		}

		/// <summary>
		/// Ends an Asynchronous UploadFile operation.
		/// </summary>
		/// <param name="asyncResult">Task ID</param>
		public virtual void EndUploadFile(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.UploadFile);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		/// <summary>
		/// Ends an Asynchronous UploadMultiple operation.
		/// </summary>
		/// <param name="asyncResult">The AsyncTask object returned by BeginUpload() or the SyncTask object returneed by BeginSynchronize().</param>
		public virtual void EndUploadMultiple(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, 
				MethodIdentifier.UploadMultiple, MethodIdentifier.Synchronize);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		/// <summary>
		/// Begins an Asynchronous UploadStream operation.
		/// </summary>
		/// <param name="srcStream">The source stream.</param>
		/// <param name="remoteFile">The remote file.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginUploadStream(Stream srcStream, string remoteFile, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.UploadStream, true, callback, state, srcStream, remoteFile);
		}

		/// <summary>
		/// Begins an Asynchronous UploadStream operation.
		/// </summary>
		/// <param name="srcStream">The source stream.</param>
		/// <param name="remoteFile">The remote file.</param>
		/// <param name="append">append to end of file</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginUploadStream(Stream srcStream, string remoteFile, bool append, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.UploadStream, true, callback, state, srcStream, remoteFile, append);
		}

		/// <summary>
		/// Ends an Asynchronous UploadStream operation.
		/// </summary>
		/// <param name="asyncResult">Asynchronous task ID.</param>
		public virtual void EndUploadStream(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.UploadStream);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		/// <summary>
		/// Begins an Asynchronous UploadByteArray operation.
		/// </summary>
		/// <param name="bytes">The byte array to upload.</param>
		/// <param name="remoteFile">The remote file.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginUploadByteArray(Byte[] bytes, string remoteFile, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.UploadByteArray, true, callback, state, bytes, remoteFile);
		}

		/// <summary>
		/// Begins an Asynchronous UploadByteArray operation.
		/// </summary>
		/// <param name="bytes">The byte array to upload.</param>
		/// <param name="remoteFile">The remote file.</param>
		/// <param name="append">append to end of file</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginUploadByteArray(Byte[] bytes, string remoteFile, bool append, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.UploadByteArray, true, callback, state, bytes, remoteFile, append);
		}

		/// <summary>
		/// Ends an Asynchronous UploadByteArray operation.
		/// </summary>
		/// <param name="asyncResult">Asynchronous task ID.</param>
		public virtual void EndUploadByteArray(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.UploadByteArray);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		#endregion

		#region Download methods

		[MethodIdentifier(MethodIdentifier.DownloadStream, typeof(Stream), typeof(string))]
		public override void DownloadStream(Stream destStream, string remoteFile)
		{
			base.DownloadStream(destStream, remoteFile);
		}

		[MethodIdentifier(MethodIdentifier.DownloadByteArray, typeof(string))]
		public override Byte[] DownloadByteArray(string remoteFile)
		{
			return base.DownloadByteArray(remoteFile);
		}

		public override void DownloadFile(string localPath, string remoteFile)
		{
			if(!poolSettings.Enabled) 
				SyncDownloadFile(localPath, remoteFile, WriteMode.Overwrite, new TransferParameters());
			else 
				((FTPTask)BeginDownloadFile(localPath, remoteFile, null, null)).WaitForCompletion();
		}

		public void DownloadFile(string localPath, string remoteFile, TransferParameters transferParams)
		{
			if(!poolSettings.Enabled) 
				SyncDownloadFile(localPath, remoteFile, WriteMode.Overwrite, transferParams);
			else 
				((FTPTask)BeginDownloadFile(localPath, remoteFile, transferParams, null, null)).WaitForCompletion();
		}
		
		[MethodIdentifier(MethodIdentifier.DownloadFile, typeof(string), typeof(string), typeof(WriteMode), typeof(TransferParameters))]
		protected internal void SyncDownloadFile(string localPath, string remoteFile, WriteMode writeMode, TransferParameters transferParams)
		{
			lock (clientLock)
			{
				// A zero retry count skips the loop and uses the two-argument download, so the
				// writeMode and transferParams passed in are not applied on this path.
				if (retryCount == 0)
				{
					// fast track
					base.DownloadFile(localPath, remoteFile);
				}
				else
				{
					int attemptNumber = 1;
					for (;;)
					{
						try
						{
							// As with uploads, later binary attempts resume the partial local file
							// instead of downloading it again from the start.
							if (attemptNumber > 1 && this.TransferType == FTPTransferType.BINARY)
								writeMode = WriteMode.Resume;
							log.Debug("Attempt #" + attemptNumber);

                            // The HTTP method and parameters are reapplied on every attempt,
                            // because a reconnect during a retry may have reset the HTTP client.
                            if (this.Protocol.Equals(FileTransferProtocol.HTTP)) {
                                // A null TransferParameters is replaced with a default instance,
                                // so a plain GET is issued.
                                if (transferParams == null)
                                    transferParams = new TransferParameters();
                                ((HttpClient)ActiveClient).HttpMethod = transferParams.HttpMethod;
                                ((HttpClient)ActiveClient).HttpParameters.Clear();
								((HttpClient)ActiveClient).HttpParameters.Add(transferParams.HttpParameters);
                            }
                                                        
							if (IsConnected)
								{
								base.DownloadFile(localPath, remoteFile, writeMode);
								break;
								}
							else
							{
								log.Warn("Connection broken - attempt failed");
								throw new IOException("Connection broken");
							}
						}
						catch (Exception ex)
						{
							if (!ProcessTransferException(ex, attemptNumber))
								throw;
						}
						attemptNumber++;
					}
					// The HTTP client is put back to a parameterless GET after a successful loop,
					// so later downloads do not inherit this request's method or parameters.
					if (this.Protocol.Equals(FileTransferProtocol.HTTP)) {
						((HttpClient)ActiveClient).HttpMethod = HttpMethod.GET; 
						((HttpClient)ActiveClient).HttpParameters.Clear();
					}
				}

				IntegrityCheckTransfer(localPath, remoteFile, false);
			}
		}

		[MethodIdentifier(MethodIdentifier.DownloadDirectory, typeof(string), typeof(string))]
		public virtual void DownloadDirectory(string localDirectory, string remoteDirectory)
		{
			DownloadMultiple(localDirectory, remoteDirectory, "*", true);
		}

		public void DownloadMultiple(string localDirectory, string wildcard)
		{
			if(!poolSettings.Enabled) 
				SyncDownloadMultiple(localDirectory, wildcard);
			else 
				((FTPTask)BeginDownloadMultiple(localDirectory, wildcard, null, null)).WaitForCompletion();
		}
		
		[MethodIdentifier(MethodIdentifier.DownloadMultiple, typeof(string), typeof(string))]
		protected void SyncDownloadMultiple(string localDirectory, string wildcard) 
		{
			lock(clientLock)
			{
				string fullLocalDirectory = localDirectory;
				if (localDir != null)
					fullLocalDirectory = RelativePathToAbsolute(localDir, localDirectory);
				rops.GetFilesFromCurrentDir(fullLocalDirectory, wildcard, detectTransferMode);
			}
		}

		public void DownloadMultiple(string localDirectory, FileFilter filter)
		{
			if(!poolSettings.Enabled) 
				SyncDownloadMultiple(localDirectory, filter);
			else 
				((FTPTask)BeginDownloadMultiple(localDirectory, filter, null, null)).WaitForCompletion();
		}
		
		[MethodIdentifier(MethodIdentifier.DownloadMultiple, typeof(string), typeof(FileFilter))]
		protected void SyncDownloadMultiple(string localDirectory, FileFilter filter) 
		{
			lock(clientLock)
			{
				string fullLocalDirectory = localDirectory;
				if (localDir != null)
					fullLocalDirectory = RelativePathToAbsolute(localDir, localDirectory);
				rops.GetFilesFromCurrentDir(fullLocalDirectory, filter, detectTransferMode);
			}
		}

		public void DownloadMultiple(string localDirectory, string remoteDirectory, string wildcard, bool includeSubDirs)
		{
			if(!poolSettings.Enabled) 
				SyncDownloadMultiple(localDirectory, remoteDirectory, wildcard, includeSubDirs);
			else 
				((FTPTask)BeginDownloadMultiple(localDirectory, remoteDirectory, wildcard, includeSubDirs, null, null)).WaitForCompletion();
		}
		
		[MethodIdentifier(MethodIdentifier.DownloadMultiple, typeof(string), typeof(string), typeof(string), typeof(bool))]
		protected void SyncDownloadMultiple(string localDirectory, string remoteDirectory, string wildcard, bool includeSubDirs) 
		{
			lock (clientLock)
			{
				string fullLocalDirectory = localDirectory;
				if (localDir != null)
					fullLocalDirectory = RelativePathToAbsolute(localDir, localDirectory);
				rops.Get(fullLocalDirectory, remoteDirectory, wildcard, detectTransferMode, includeSubDirs);
			}
		}

		public void DownloadMultiple(string localDirectory, string remoteDirectory, FileFilter filter, bool includeSubDirs)
		{
			if(!poolSettings.Enabled) 
				SyncDownloadMultiple(localDirectory, remoteDirectory, filter, includeSubDirs);
			else 
				((FTPTask)BeginDownloadMultiple(localDirectory, remoteDirectory, filter, includeSubDirs, null, null)).WaitForCompletion();
		}
		
		[MethodIdentifier(MethodIdentifier.DownloadMultiple, typeof(string), typeof(string), typeof(FileFilter), typeof(bool))]
		protected void SyncDownloadMultiple(string localDirectory, string remoteDirectory, FileFilter filter, bool includeSubDirs) 
		{
			lock (clientLock)
			{
				string fullLocalDirectory = localDirectory;
				if (localDir != null)
					fullLocalDirectory = RelativePathToAbsolute(localDir, localDirectory);
				rops.Get(fullLocalDirectory, remoteDirectory, filter, detectTransferMode, includeSubDirs);
			}
		}

		/// <summary>
		/// Begin asynchronous download.
		/// </summary>
		/// <param name="localPath">Local file for saving.</param>
		/// <param name="remoteFile">Remote file.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		public virtual IAsyncResult BeginDownloadFile(string localPath, string remoteFile, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.DownloadFile, true, callback, state, localPath, remoteFile, WriteMode.Overwrite, null);
		}
		
		public virtual IAsyncResult BeginDownloadFile(string localPath, string remoteFile, WriteMode writeMode, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.DownloadFile, true, callback, state, localPath, remoteFile, writeMode, null);
		}

		public virtual IAsyncResult BeginDownloadFile(string localPath, string remoteFile, TransferParameters transferParams, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.DownloadFile, true, callback, state, localPath, remoteFile, WriteMode.Overwrite, transferParams);
		}

		/// <summary>
		/// Begin asynchronous download.
		/// </summary>
		/// <param name="localDirectory">Local directory for saving.</param>
		/// <param name="remoteDirectory">Remote directory.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		public virtual IAsyncResult BeginDownloadDirectory(string localDirectory, string remoteDirectory, AsyncCallback callback, object state)
		{
			if(!pool.Enabled)
				return BeginTask(MethodIdentifier.DownloadDirectory, false, callback, state, localDirectory, remoteDirectory);
			else {
				FTPSyncRules rules = FTPSyncRules.CreateTransferRules(TransferDirection.DOWNLOAD, true);
				return BeginSynchronize(rules, localDirectory, remoteDirectory, callback, state);
			}
		}

		/// <summary>
		/// Begin asynchronous download.
		/// </summary>
		/// <param name="localDirectory">Local directory for saving.</param>
		/// <param name="wildcard">File spec in remote directory to download.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		public virtual IAsyncResult BeginDownloadMultiple(string localDirectory, string wildcard, AsyncCallback callback, object state)
		{
			if(!pool.Enabled)
				return BeginTask(MethodIdentifier.DownloadMultiple, true, callback, state, localDirectory, wildcard);
			else {
				// The pooled download variants do not set TransferAlways, so files that the
				// synchronization rules consider unchanged may be skipped.
				FTPSyncRules rules = FTPSyncRules.CreateTransferRules(TransferDirection.DOWNLOAD, true);
				rules.FilterType = FTPFilterType.Wildcard;
				rules.FileNameFilter = wildcard;
				return BeginSynchronize(rules, localDirectory, null, callback, state);
			}
		}

		/// <summary>
		/// Begin asynchronous download.
		/// </summary>
		/// <param name="localDirectory">Local directory for saving.</param>
		/// <param name="filter">FileFilter where accept will be called once for each file in source directory.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		public virtual IAsyncResult BeginDownloadMultiple(string localDirectory, FileFilter filter, AsyncCallback callback, object state)
		{
			if(!pool.Enabled)
				return BeginTask(MethodIdentifier.DownloadMultiple, true, callback, state, localDirectory, filter);
			else {
				FTPSyncRules rules = FTPSyncRules.CreateTransferRules(TransferDirection.DOWNLOAD, true);
				rules.FilterType = FTPFilterType.Callback;
				rules.FilterCallback = filter;
				return BeginSynchronize(rules, localDirectory, null, callback, state);
			}
		}

		/// <summary>
		/// Begin asynchronous download.
		/// </summary>
		/// <param name="localDirectory">Local directory for saving.</param>
		/// <param name="remoteDirectory">Remote directory.</param>
		/// <param name="wildcard">File spec in remote directory to download.</param>
		/// <param name="includeSubDirs">If true then recursive operation.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		public virtual IAsyncResult BeginDownloadMultiple(string localDirectory, string remoteDirectory, string wildcard, bool includeSubDirs, AsyncCallback callback, object state)
		{
			if(!pool.Enabled)
				return BeginTask(MethodIdentifier.DownloadMultiple, true, callback, state, localDirectory, remoteDirectory, wildcard, includeSubDirs);
			else {
				FTPSyncRules rules = FTPSyncRules.CreateTransferRules(TransferDirection.DOWNLOAD, includeSubDirs);
				rules.FilterType = FTPFilterType.Wildcard;
				rules.FileNameFilter = wildcard;
				return BeginSynchronize(rules, localDirectory, remoteDirectory, callback, state);
			}
		}

		/// <summary>
		/// Begin asynchronous download.
		/// </summary>
		/// <param name="localDirectory">Local directory for saving.</param>
		/// <param name="remoteDirectory">Remote directory.</param>
		/// <param name="filter">FileFilter where accept will be called once for each file in source directory.</param>
		/// <param name="includeSubDirs">If true then recursive operation.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		public virtual IAsyncResult BeginDownloadMultiple(string localDirectory, string remoteDirectory, FileFilter filter, bool includeSubDirs, AsyncCallback callback, object state)
		{
			if(!pool.Enabled)
				return BeginTask(MethodIdentifier.DownloadMultiple, true, callback, state, localDirectory, remoteDirectory, filter, includeSubDirs);
			else {
				FTPSyncRules rules = FTPSyncRules.CreateTransferRules(TransferDirection.DOWNLOAD, includeSubDirs);
				rules.FilterType = FTPFilterType.Callback;
				rules.FilterCallback = filter;
				return BeginSynchronize(rules, localDirectory, remoteDirectory, callback, state);
			}
		}

		/// <summary>
		/// Ends an Asynchronous DownloadFile operation.
		/// </summary>
		/// <param name="asyncResult">Task ID</param>
		public virtual void EndDownloadFile(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.DownloadFile);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		/// <summary>
		/// Ends an Asynchronous DownloadDirectory operation.
		/// </summary>
		/// <param name="asyncResult">The AsyncTask object returned by BeginDownload() or the SyncTask object returneed by BeginSynchronize().</param>
		public virtual void EndDownloadDirectory(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, 
				MethodIdentifier.DownloadDirectory, MethodIdentifier.Synchronize);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		/// <summary>
		/// Ends an Asynchronous DownloadMultiple operation.
		/// </summary>
		/// <param name="asyncResult">The AsyncTask object returned by BeginDownload() or the SyncTask object returneed by BeginSynchronize().</param>
		public virtual void EndDownloadMultiple(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, 
				MethodIdentifier.DownloadMultiple, MethodIdentifier.Synchronize);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		/// <summary>
		/// Begins an Asynchronous DownloadStream operation.
		/// </summary>
		/// <param name="destStream">The destination stream.</param>
		/// <param name="remoteFile">The remote file.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		public virtual IAsyncResult BeginDownloadStream(Stream destStream, string remoteFile, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.DownloadStream, true, callback, state, destStream, remoteFile);
		}

		/// <summary>
		/// Ends an Asynchronous DownloadStream operation.
		/// </summary>
		/// <param name="asyncResult">Asynchronous Task ID.</param>
		public virtual void EndDownloadStream(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.DownloadStream);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		/// <summary>
		/// Begins an Asynchronous DownloadByteArray operation.
		/// </summary>
		/// <param name="remoteFile">The remote file.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginDownloadByteArray(string remoteFile, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.DownloadByteArray, true, callback, state, remoteFile);
		}

		/// <summary>
		/// Ends an Asynchronous DownloadByteArray operation.
		/// </summary>
		/// <param name="asyncResult">Task ID.</param>
		public virtual Byte[] EndDownloadByteArray(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.DownloadByteArray);
			return (Byte[])((FTPTask)asyncResult).GetResult();
		}

		#endregion
	
		#region Delete methods
		
		[MethodIdentifier(MethodIdentifier.DeleteFile, typeof(string))]
		public override bool DeleteFile(string remoteFile)
		{
			return base.DeleteFile(remoteFile);
		}

		[MethodIdentifier(MethodIdentifier.DeleteDirectory, typeof(string))]
		public override void DeleteDirectory(string directory)
		{
			base.DeleteDirectory(directory);
		}
		
		[MethodIdentifier(MethodIdentifier.DeleteMultipleFiles, typeof(string))]
		public virtual void DeleteMultipleFiles(string wildcard) 
		{
			lock (clientLock)
			{
				rops.DeleteFilesCurrentDir(wildcard);
			}
		}

		[MethodIdentifier(MethodIdentifier.DeleteMultipleFiles, typeof(FileFilter))]
		public virtual void DeleteMultipleFiles(FileFilter filter) 
		{
			lock (clientLock)
			{
				rops.DeleteFilesCurrentDir(filter);
			}
		}

		[MethodIdentifier(MethodIdentifier.DeleteMultipleFiles, typeof(string), typeof(string), typeof(bool))]
		public virtual void DeleteMultipleFiles(string remoteDirectory, string wildcard, bool includeSubDirs) 
		{
			lock (clientLock)
			{
				rops.DeleteFiles(remoteDirectory, wildcard, includeSubDirs);
			}
		}

		[MethodIdentifier(MethodIdentifier.DeleteMultipleFiles, typeof(string), typeof(FileFilter), typeof(bool))]
		public virtual void DeleteMultipleFiles(string remoteDirectory, FileFilter filter, bool includeSubDirs) 
		{
			lock (clientLock)
			{
				rops.DeleteFiles(remoteDirectory, filter, includeSubDirs);
			}
		}

		[MethodIdentifier(MethodIdentifier.DeleteDirectoryTree, typeof(string))]
		public virtual void DeleteDirectoryTree(string remoteDirectory) 
		{
			lock (clientLock)
			{
				Exception deleteEx = null;
				bool dirDeleted = false;
				try 
				{
					// A false return from the DeletingDirectory handler cancels the delete. The
					// finally block raises DeletedDirectory in every case, with any exception
					// attached.
					if (OnDeletingDirectory(remoteDirectory))
					{
						rops.Delete(remoteDirectory);
					}
					else
					{
						// cancel delete
						dirDeleted = true;
					}
				}
				catch (Exception ex) {
					deleteEx = ex;
					// The exception is rethrown after being recorded, so the DeletedDirectory
					// event sees it and the caller still gets it.
					throw;
				}
				finally {
					OnDeletedDirectory(remoteDirectory, dirDeleted, deleteEx);
				}
			}
		}

		/// <summary>
		/// Begins an Asynchronous DeleteMultipleFiles operation.
		/// </summary>
		/// <param name="wildcard">Wildcard of file names to delete.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginDeleteMultipleFiles(string wildcard, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.DeleteMultipleFiles, false, callback, state, wildcard);
		}

		/// <summary>
		/// Begins an Asynchronous DeleteMultipleFiles operation.
		/// </summary>
		/// <param name="filter">Callback interface on which accept will be called once per file in the server working directory.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginDeleteMultipleFiles(FileFilter filter, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.DeleteMultipleFiles, false, callback, state, filter);
		}

		/// <summary>
		/// Begins an Asynchronous DeleteMultipleFiles operation.
		/// </summary>
		/// <param name="remoteDirectory">Directory on server on which to operate. Wildcard is appended to this if it is not already included..</param>
		/// <param name="wildcard">Wildcard of file names to delete.</param>
		/// <param name="includeSubDirs">If true then recursive operation.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginDeleteMultipleFiles(string remoteDirectory, string wildcard, bool includeSubDirs, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.DeleteMultipleFiles, false, callback, state, remoteDirectory, wildcard, includeSubDirs);
		}

		/// <summary>
		/// Begins an Asynchronous DeleteMultipleFiles operation.
		/// </summary>
		/// <param name="remoteDirectory">Directory on server on which to operate. Wildcard is appended to this if it is not already included..</param>
		/// <param name="filter">FileFilter where accept will be called once for each file in the server working directory.</param>
		/// <param name="includeSubDirs">If true then recursive operation.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginDeleteMultipleFiles(string remoteDirectory, FileFilter filter, bool includeSubDirs, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.DeleteMultipleFiles, false, callback, state, 
				remoteDirectory, filter, includeSubDirs);
		}

		/// <summary>
		/// Ends an Asynchronous DeleteMultipleFiles operation.
		/// </summary>
		/// <param name="asyncResult">Asynchronous task ID.</param>
		public virtual void EndDeleteMultipleFiles(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.DeleteMultipleFiles);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		/// <summary>
		/// Begins an Asynchronous DeleteDirectory operation.
		/// </summary>
		/// <param name="remoteDirectory">Directory on which to operate.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginDeleteDirectory(string remoteDirectory, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.DeleteDirectory, false, callback, state, remoteDirectory);
		}

		/// <summary>
		/// Ends an Asynchronous DeleteDirectory operation.
		/// </summary>
		/// <param name="asyncResult">Asynchronous task ID.</param>
		public virtual void EndDeleteDirectory(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.DeleteDirectory);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		#endregion
		
		#region Synchronization methods

		public FTPSyncResults Synchronize()
		{
			return Synchronize(null, null, null);
		}
		
		public FTPSyncResults Synchronize(string localDirectory, string serverDirectory)
		{
			return Synchronize(localDirectory, serverDirectory, null);
		}
		
		public FTPSyncResults Synchronize(FTPSyncRules syncRules)
		{
			return Synchronize(null, null, syncRules);
		}

		public FTPSyncResults Synchronize(string localDirectory, string serverDirectory, FTPSyncRules syncRules)
		{
			// Synchronizing requires an open connection. BeginSynchronize does not check this
			// itself.
			CheckConnection(true);
			// Null arguments fall back to DefaultSyncRules and the current local and server
			// directories.
			return synchronizer.Synchronize(syncRules != null ? syncRules : defaultSyncRules,
				localDirectory != null ? localDirectory : this.LocalDirectory,
				serverDirectory != null ? serverDirectory : this.ServerDirectory);
		}
		
		public virtual IAsyncResult BeginSynchronize(AsyncCallback callback, object state)
		{
			return BeginSynchronize(null, null, null, callback, state);
		}

		public virtual IAsyncResult BeginSynchronize(string localDirectory, string serverDirectory, AsyncCallback callback, object state)
		{
			return BeginSynchronize(null, localDirectory, serverDirectory, callback, state);
		}

		public virtual IAsyncResult BeginSynchronize(FTPSyncRules syncRules, AsyncCallback callback, object state)
		{
			return BeginSynchronize(syncRules, null, null, callback, state);
		}

		public virtual IAsyncResult BeginSynchronize(FTPSyncRules syncRules, string localDirectory, string serverDirectory, AsyncCallback callback, object state)
		{
			// defaults are the current local and server directories
			if(syncRules == null)
				syncRules = defaultSyncRules;
			if(localDirectory == null)
				localDirectory = this.LocalDirectory;
			if(serverDirectory == null)
				serverDirectory = this.ServerDirectory;

			// perform the sync operation
			return synchronizer.BeginSynchronize(syncRules, localDirectory, serverDirectory, callback, state);
		}

		public virtual FTPSyncResults EndSynchronize(IAsyncResult asyncResult)
		{
			return synchronizer.EndSynchronize(asyncResult);
		}
		
		#endregion

		#region FTP command methods

		[MethodIdentifier(MethodIdentifier.InvokeSiteCommand, typeof(string), typeof(string[]))]
		public override FTPReply InvokeSiteCommand(string command, params string[] arguments)
		{
			return base.InvokeSiteCommand(command, arguments);
		}

		[MethodIdentifier(MethodIdentifier.InvokeFTPCommand, typeof(string), typeof(string[]))]
		public override FTPReply InvokeFTPCommand(string command, params string[] validCodes)
		{
			return base.InvokeFTPCommand(command, validCodes);
		}

		[MethodIdentifier(MethodIdentifier.GetFeatures)]
		public override string[] GetFeatures()
		{
			return base.GetFeatures();
		}

		[MethodIdentifier(MethodIdentifier.GetSystemType)]
		public override string GetSystemType()
		{
			return base.GetSystemType();
		}

		[MethodIdentifier(MethodIdentifier.GetCommandHelp, typeof(string))]
		public override string GetCommandHelp(string command)
		{
			return base.GetCommandHelp(command);
		}

		/// <summary>
		/// Begins an Asynchronous <c>InvokeFTPCommand()</c> operation.
		/// </summary>
		/// <param name="command">The command.</param>
		/// <param name="validCodes">The valid codes.</param>
		/// <param name="callback">The callback.</param>
		/// <param name="state">The state.</param>
		public virtual IAsyncResult BeginInvokeFTPCommand(string command, string[] validCodes, AsyncCallback callback, object state)
		{
			CheckFTPType(true);
			return BeginTask(MethodIdentifier.InvokeFTPCommand, false, callback, state, command, validCodes);
		}

		/// <summary>
		/// Ends an Asynchronous <c>InvokeFTPCommand()</c> operation.
		/// </summary>
		/// <param name="asyncResult">Async task.</param>
		/// <exception cref="ArgumentException">if command requires login or file transfer parameters</exception>
		/// <exception cref="FTPException">on all other error conditions</exception>
		public virtual FTPReply EndInvokeFTPCommand(IAsyncResult asyncResult)
		{
			CheckFTPType(true);
			CheckAsyncResult(asyncResult, MethodIdentifier.InvokeFTPCommand);
			((FTPTask)asyncResult).WaitForCompletion();
			return (FTPReply)((FTPTask)asyncResult).GetResult();
		}

		/// <summary>
		/// Begins an Asynchronous <c>InvokeSiteCommand()</c> operation.
		/// </summary>
		/// <param name="command">The command.</param>
		/// <param name="arguments">The arguments.</param>
		/// <param name="callback">The callback.</param>
		/// <param name="state">The state.</param>
		public virtual IAsyncResult BeginInvokeSiteCommand(string command, string[] arguments, AsyncCallback callback, object state)
		{
			CheckFTPType(true);
			return BeginTask(MethodIdentifier.InvokeSiteCommand, false, callback, state, command, arguments);
		}

		/// <summary>
		/// Ends an Asynchronous <c>InvokeSiteCommand()</c> operation.
		/// </summary>
		/// <param name="asyncResult">Async task.</param>
		/// <exception cref="ArgumentException">if command requires login or file transfer parameters</exception>
		/// <exception cref="FTPException">on all other error conditions</exception>
		public virtual FTPReply EndInvokeSiteCommand(IAsyncResult asyncResult)
		{
			CheckFTPType(true);
			CheckAsyncResult(asyncResult, MethodIdentifier.InvokeSiteCommand);
			return (FTPReply)((FTPTask)asyncResult).GetResult();
		}

		/// <summary>
		/// Begins an Asynchronous <c>GetFeatures()</c> operation.  
		/// </summary>
		/// <param name="callback">Async callback.</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		/// <exception cref="IOException">on failure transferring the data</exception>
		/// <exception cref="FTPException">on all other error conditions</exception>
		/// <exception cref="ArgumentException">if there was an authentication failure</exception>
		/// <exception cref="InvalidOperationException">if not connected to the server</exception>
		public virtual IAsyncResult BeginGetFeatures(AsyncCallback callback, object state)
		{
			CheckFTPType(true);
			return BeginTask(MethodIdentifier.GetFeatures, false, callback, state);
		}

		/// <summary>
		/// Ends an Asynchronous <c>GetFeatures()</c> operation.  
		/// </summary>
		/// <param name="asyncResult">Asynchronous task ID.</param>
		/// <returns>an array of strings holding the names of the features</returns>
		public virtual String[] EndGetFeatures(IAsyncResult asyncResult)
		{
			CheckFTPType(true);
			CheckAsyncResult(asyncResult, MethodIdentifier.GetFeatures);
			((FTPTask)asyncResult).WaitForCompletion();
			return (String[])((FTPTask)asyncResult).GetResult();
		}

		/// <summary>
		/// Begins an Asynchronous <c>GetSystemType()</c> operation.
		/// </summary>
		/// <param name="callback">Async callback.</param>
		/// <param name="state">Async state.</param>
		/// <exception cref="IOException">on failure transferring the data</exception>
		/// <exception cref="FTPException">on all other error conditions</exception>
		public virtual IAsyncResult BeginGetSystemType(AsyncCallback callback, object state)
		{
			CheckFTPType(true);
			return BeginTask(MethodIdentifier.GetSystemType, false, callback, state);
		}

		/// <summary>
		/// Ends an Asynchronous <c>GetSystemType()</c> operation.
		/// </summary>
		/// <param name="asyncResult">Async task.</param>
		/// <exception cref="IOException">on failure transferring the data</exception>
		/// <exception cref="FTPException">on all other error conditions</exception> 
		public virtual String EndGetSystemType(IAsyncResult asyncResult)
		{
			CheckFTPType(true);
			CheckAsyncResult(asyncResult, MethodIdentifier.GetSystemType);
			((FTPTask)asyncResult).WaitForCompletion();
			return (String)((FTPTask)asyncResult).GetResult();
		}

		/// <summary>
		/// Begins an Asynchronous <c>GetCommandHelp()</c> operation.
		/// </summary>
		/// <param name="command">The command to get help on.</param>
		/// <param name="callback">Async callback.</param>
		/// <param name="state">Async state.</param>
		/// <exception cref="IOException">on failure transferring the data</exception>
		/// <exception cref="FTPException">on all other error conditions</exception> 
		public virtual IAsyncResult BeginGetCommandHelp(string command, AsyncCallback callback, object state)
		{
			CheckFTPType(true);
			return BeginTask(MethodIdentifier.GetCommandHelp, false, callback, state, command);
		}

		/// <summary>
		/// Ends an Asynchronous <c>GetCommandHelp()</c> operation.
		/// </summary>
		/// <param name="asyncResult">Async task.</param>
		/// <exception cref="IOException">on failure transferring the data</exception>
		/// <exception cref="FTPException">on all other error conditions</exception> 
		public virtual String EndGetCommandHelp(IAsyncResult asyncResult)
		{
			CheckFTPType(true);
			CheckAsyncResult(asyncResult, MethodIdentifier.GetCommandHelp);
			((FTPTask)asyncResult).WaitForCompletion();
			return (String)((FTPTask)asyncResult).GetResult();			
		}

		#endregion

		#region Directory listing methods

		[MethodIdentifier(MethodIdentifier.GetFileInfos)]
		public override FTPFile[] GetFileInfos()
		{
			// The no-argument form lists the current directory, and still goes through the cache
			// lookup.
			return GetFileInfos("");
		}

		[MethodIdentifier(MethodIdentifier.GetFileInfos, typeof(string))]
		public override FTPFile[] GetFileInfos(String directory)
		{	
			// if the requested directory is in the cache, return it immediately
			FTPFile[] list = GetFileInfosFromCache(directory);
			// On a cache hit, the listing events are still raised so that listeners see the same
			// sequence as for a live listing. The exception argument is null.
			if (list != null)
			{
				OnDirectoryListing(directory);
				OnDirectoryListed(directory, list, null);
			}
			else
				list = base.GetFileInfos(directory);

			return list;
		}
		
		internal bool IsListingInCache(String directory)
		{
			return (GetFileInfosFromCache(directory) != null);
		}
		
		internal FTPFile[] GetFileInfosFromCache(String directory)
		{
			// A null directory is treated as "", meaning the current remote directory.
			if(directory == null)
				directory = "";

			// Relative names are resolved against the current remote directory, so "sub" and an
			// absolute "/home/sub" can share one cache entry.
			string dir = EnterpriseDT.Util.PathUtil.IsAbsolute(directory)
				? directory : EnterpriseDT.Util.PathUtil.Combine(remoteDir, directory);		

			// don't cache if wildcards
			bool hasWildcards = (directory.IndexOf("?")) >= 0 || directory.IndexOf("*") >= 0;

			// if the requested directory is in the cache, return it immediately
			FTPFile[] list;
			if(isDirCached && !hasWildcards && dirCache != null)
				if((list = dirCache.GetFiles(dir)) != null)
					return list;

			return null;
		}
		
		[MethodIdentifier(MethodIdentifier.GetFiles)]
		public override String[] GetFiles()
		{
			return base.GetFiles();
		}

		[MethodIdentifier(MethodIdentifier.GetFiles, typeof(string))]
		public override String[] GetFiles(String directory)
		{
			return base.GetFiles(directory);
		}

		[MethodIdentifier(MethodIdentifier.GetFiles, typeof(string), typeof(bool))]
		public override String[] GetFiles(String directory, bool full)
		{
			return base.GetFiles(directory, full);
		}

		/// <summary>
		/// Gets server directory information for the supplied directory.
		/// </summary>
		/// <param name="directory">Directory in which to list files.  May contain wildcards or
		/// be a file</param>
		/// <param name="includeSubdirectories">If true then files in subdirectories of that
		/// specified in <code>wildcard</code> will be returned in the order that they were parsed.</param>
		/// <returns>Details on each file in array of <code>FTPFile</code> object.  Cannot return null,
		/// but may return zero-length array.</returns>
		[MethodIdentifier(MethodIdentifier.GetFileInfos, typeof(string), typeof(bool))]
		public FTPFile[] GetFileInfos(string directory, bool includeSubdirectories)
		{
			if(includeSubdirectories)
			{
				lock(clientLock)
				{
					return rops.DirDetails(directory);
				}
			}
			else
				return GetFileInfos(directory);
		}

		/// <summary>
		/// Gets server directory information for the supplied directory.
		/// </summary>
		/// <param name="directory">Directory in which to list files.</param>
		/// <param name="wildcard">Files to include in the listing as per FTP "LIST" command.</param>
		/// <param name="includeSubdirectories">If true then files in subdirectories of that
		/// specified in <code>wildcard</code> will be returned in the order that they were parsed.</param>
		/// <returns>Details on each file in array of <code>FTPFile</code> object.  Cannot return null,
		/// but may return zero-length array.</returns>
		[MethodIdentifier(MethodIdentifier.GetFileInfos, typeof(string), typeof(string), typeof(bool))]
		public FTPFile[] GetFileInfos(string directory, string wildcard, bool includeSubdirectories)
		{
			lock(clientLock)
			{
				// The recursive path returns before the pattern is built, because DirDetails takes
				// the directory and wildcard separately.
				if(includeSubdirectories)
					return rops.DirDetails(directory, wildcard);
				
				// build the search pattern
				if(directory == null || directory == "")
					directory = wildcard;
				else {
					if(wildcard != null && wildcard.Length > 0) {
						directory = directory.Trim();
						if(!directory.EndsWith("/"))
							directory += "/";
						directory += wildcard;
					}
				}

				return GetFileInfos(directory);
			}
		}

		/// <summary>
		/// An internal version of <code>GetFileInfo</code> that swallows exceptions and stores them in
		/// the hashtable instead.  Hack for internal use only.
		/// </summary>
		[MethodIdentifier(MethodIdentifier.GetFileInfos, typeof(string), typeof(string), typeof(bool), typeof(Hashtable))]
		internal FTPFile[] GetFileInfos(string directory, string wildcard, bool includeSubdirectories, Hashtable exceptions)
		{
			lock(clientLock)
			{
				try {
					return GetFileInfos(directory, wildcard, includeSubdirectories);
				}
				catch(Exception ex) {
					// The failure is recorded against the directory, and an empty listing is
					// returned so a multi-directory scan can go on. A later failure for the same
					// directory replaces the earlier entry.
					exceptions[directory] = ex;
					return new FTPFile[0];
				}
			}
		}

		#endregion

		#region Directory-based methods

		[MethodIdentifier(MethodIdentifier.CreateDirectory, typeof(string))]
		public override void CreateDirectory(string directory)
		{
			base.CreateDirectory(directory);
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		[MethodIdentifier(MethodIdentifier.GetWorkingDirectory)]
		[Obsolete("Use FTPConnection.ServerDirectory.")]
		public override string GetWorkingDirectory()
		{
			return base.GetWorkingDirectory();
		}

		[MethodIdentifier(MethodIdentifier.ChangeWorkingDirectory, typeof(string))]
		public override bool ChangeWorkingDirectory(string directory)
		{
			return base.ChangeWorkingDirectory(directory);
		}

		[MethodIdentifier(MethodIdentifier.ChangeWorkingDirectoryUp)]
		public override bool ChangeWorkingDirectoryUp()
		{
			return base.ChangeWorkingDirectoryUp();
		}

		//*********** Directory caching methods *****************

		public void ClearDirectoryCache()
		{
			if (dirCache != null)
				dirCache.ClearCache();
		}

		/// <summary>
		/// Clear the cache for a specific directory (specify absolute path)
		/// </summary>
		/// <param name="directory">Directory whose cached listing is cleared.</param>
		public void ClearDirectoryCache(string directory)
		{
			// The cache is keyed by absolute path, so a relative name is resolved against the
			// current remote directory before removal.
			string dir = EnterpriseDT.Util.PathUtil.IsAbsolute(directory)
				? directory : EnterpriseDT.Util.PathUtil.Combine(remoteDir, directory);		
			if (dirCache != null)
				dirCache.RemoveDirectoryTree(dir);		
		}
		#endregion

		#region Async Directory Listings

		/// <summary>
		/// Begins an Asynchronous GetFileInfos operation.
		/// </summary>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginGetFileInfos(AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.GetFileInfos, false, callback, state);
		}
		
		/// <summary>
		/// Begins an Asynchronous GetFileInfos operation.
		/// </summary>
		/// <param name="directory">Directory.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginGetFileInfos(string directory, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.GetFileInfos, false, callback, state, directory);
		}

		/// <summary>
		/// Begins an Asynchronous GetFileInfos operation.
		/// </summary>
		/// <param name="directory">Directory on which to operate.</param>
		/// <param name="includeSubdirectories">If true then files in subdirectories of that
		/// specified in <code>wildcard</code> will be returned.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginGetFileInfos(string directory, bool includeSubdirectories, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.GetFileInfos, false, callback, state, directory, includeSubdirectories);
		}
		
		/// <summary>
		/// Begins an Asynchronous GetFileInfos operation.
		/// </summary>
		/// <param name="directory">Directory on which to operate.</param>
		/// <param name="wildcard">Files to include in the listing as per FTP "LIST" command.</param>
		/// <param name="includeSubdirectories">If true then files in subdirectories of that
		/// specified in <code>wildcard</code> will be returned.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginGetFileInfos(string directory, string wildcard, bool includeSubdirectories, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.GetFileInfos, false, callback, state, 
				directory, wildcard, includeSubdirectories);
		}
		
		/// <summary>
		/// Begins an Asynchronous GetFileInfos operation.
		/// </summary>
		/// <param name="directory">Directory on which to operate.</param>
		/// <param name="wildcard">Files to include in the listing as per FTP "LIST" command.</param>
		/// <param name="includeSubdirectories">If true then files in subdirectories of that
		/// specified in <code>wildcard</code> will be returned.</param>
		/// <param name="exceptions">Receives the exceptions thrown, keyed by directory.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		internal IAsyncResult BeginGetFileInfos(string directory, string wildcard, 
			bool includeSubdirectories, Hashtable exceptions, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.GetFileInfos, false, callback, state, 
				directory, wildcard, includeSubdirectories, exceptions);
		}
		
		/// <summary>
		/// Ends an Asynchronous GetFileInfos operation.
		/// </summary>
		/// <param name="asyncResult">Asynchronous task ID.</param>
		public virtual FTPFile[] EndGetFileInfos(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.GetFileInfos);
			return (FTPFile[])((FTPTask)asyncResult).GetResult();
		}

		#endregion

		#region Async Directory Methods

		/// <summary>
		/// Begins an Asynchronous GetFiles operation.
		/// </summary>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginGetFiles(AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.GetFiles, false, callback, state);
		}

		/// <summary>
		/// Begins an Asynchronous GetFiles operation.
		/// </summary>
		/// <param name="directory">Directory.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginGetFiles(string directory, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.GetFiles, false, callback, state, directory);			
		}

		/// <summary>
		/// Ends an Asynchronous GetFiles operation.
		/// </summary>
		/// <param name="asyncResult">Asynchronous task ID.</param>
		public virtual String[] EndGetFiles(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.GetFiles);
			return (String[])((FTPTask)asyncResult).GetResult();
		}
		
		/// <summary>
		/// Begins an Asynchronous DeleteDirectoryTree operation.
		/// </summary>
		/// <param name="directory">Directory.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginDeleteDirectoryTree(string directory, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.DeleteDirectoryTree, false, callback, state, directory);
		}

		/// <summary>
		/// Ends an Asynchronous DeleteDirectoryTree operation.
		/// </summary>
		/// <param name="asyncResult">Asynchronous task ID.</param>
		public virtual void EndDeleteDirectoryTree(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.DeleteDirectoryTree);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		/// <summary>
		/// Begins an Asynchronous CreateDirectory operation.
		/// </summary>
		/// <param name="directory">Directory to create.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginCreateDirectory(string directory, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.CreateDirectory, false, callback, state, directory);
		}

		/// <summary>
		/// Ends an Asynchronous CreateDirectory operation.
		/// </summary>
		/// <param name="asyncResult">Asynchronous task ID.</param>
		public virtual void EndCreateDirectory(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.CreateDirectory);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use FTPConnection.ServerDirectory.")]
		public virtual IAsyncResult BeginGetWorkingDirectory(AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.GetWorkingDirectory, false, callback, state);
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use FTPConnection.ServerDirectory.")]
		public virtual String EndGetWorkingDirectory(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.GetWorkingDirectory);
			return (String)((FTPTask)asyncResult).GetResult();
		}

		/// <summary>
		/// Begins an Asynchronous ChangeWorkingDirectory operation.
		/// </summary>
		/// <param name="directory">New working directory.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginChangeWorkingDirectory(string directory, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.ChangeWorkingDirectory, false, callback, state, directory);
		}

		/// <summary>
		/// Ends an Asynchronous <code>ChangeWorkingDirectory()</code> operation.
		/// </summary>
		/// <param name="asyncResult">Asynchronous task ID.</param>
		public virtual bool EndChangeWorkingDirectory(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.ChangeWorkingDirectory);
			return (bool)((FTPTask)asyncResult).GetResult();
		}

		/// <summary>
		/// Begins an Asynchronous <code>ChangeWorkingDirectoryUp()</code> operation.
		/// </summary>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginChangeWorkingDirectoryUp(AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.ChangeWorkingDirectoryUp, false, callback, state);
		}

		/// <summary>
		/// Ends an Asynchronous ChangeWorkingDirectoryUp() operation.
		/// </summary>
		/// <param name="asyncResult">Asynchronous task ID.</param>
		public virtual bool EndChangeWorkingDirectoryUp(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.ChangeWorkingDirectoryUp);
			return (bool)((FTPTask)asyncResult).GetResult();
		}
		
		#endregion
	
		#region Other methods
		
		[MethodIdentifier(MethodIdentifier.RenameFile, typeof(string), typeof(string))]
		public override bool RenameFile(string from, string to)
		{
			return base.RenameFile(from, to);
		}

		[MethodIdentifier(MethodIdentifier.GetSize, typeof(string))]
		public override long GetSize(string remoteFile)
		{
			return base.GetSize(remoteFile);
		}

		[MethodIdentifier(MethodIdentifier.Exists, typeof(string))]
		public override bool Exists(string remoteFile)
		{
			return base.Exists(remoteFile);
		}

		[MethodIdentifier(MethodIdentifier.DirectoryExists, typeof(string))]
		public override bool DirectoryExists(string remoteDirectory) 
		{
			return base.DirectoryExists(remoteDirectory);
		}

		[MethodIdentifier(MethodIdentifier.GetLastWriteTime, typeof(string))]
		public override DateTime GetLastWriteTime(string remoteFile)
		{
			return base.GetLastWriteTime(remoteFile);
		}

		[MethodIdentifier(MethodIdentifier.GetLocalCrc, typeof(string), typeof(long), typeof(int))]
		public uint GetLocalCrc(String localFile, long offset = 0, int length = -1) 
		{
			// Offset 0 and length -1 checksum the whole file.
			return ExActiveClient.GetLocalCRC(localFile, offset, length);
		}

		[MethodIdentifier(MethodIdentifier.GetRemoteCrc, typeof(string), typeof(long), typeof(int))]
		public uint GetRemoteCrc(String remoteFile, long offset = 0, int length = -1) 
		{
			return ExActiveClient.GetRemoteCRC(remoteFile, offset, length);
		}
		#endregion

		#region Async Methods
		
		/// <summary>
		/// Begins an Asynchronous DeleteFile operation.
		/// </summary>
		/// <param name="remoteFile">Remote file name.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginDeleteFile(string remoteFile, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.DeleteFile, false, callback, state, remoteFile);
		}
		
		/// <summary>
		/// Ends an Asynchronous DeleteFile operation.
		/// </summary>
		/// <param name="asyncResult">Asynchronous task ID.</param>
		/// <returns>True if file deleted ok.</returns>
		public virtual bool EndDeleteFile(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.DeleteFile);
			FTPTask task = (FTPTask)asyncResult;
			task.WaitForCompletion();
			return (bool)task.GetResult();
		}
	
		/// <summary>
		/// Begins an Asynchronous RenameFile operation.
		/// </summary>
		/// <param name="from">Source file name.</param>
		/// <param name="to">Destination file name.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginRenameFile(string from, string to, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.RenameFile, false, callback, state, from, to);
		}

		/// <summary>
		/// Ends an Asynchronous RenameFile operation.
		/// </summary>
		/// <param name="asyncResult">Asynchronous task ID.</param>
		/// <returns>True if rename OK</returns>
		public virtual bool EndRenameFile(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.RenameFile);
			return (bool)((FTPTask)asyncResult).GetResult();
		}
	
		/// <summary>
		/// Begins an Asynchronous Exists operation.
		/// </summary>
		/// <param name="remoteFile">Remote file to to test.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginExists(string remoteFile, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.Exists, false, callback, state, remoteFile);
		}
	
		/// <summary>
		/// Ends an Asynchronous Exists operation.
		/// </summary>
		/// <param name="asyncResult">Asynchronous task ID.</param>
		/// <returns>True if file exists.</returns>
		public virtual bool EndExists(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.Exists);
			return (bool)((FTPTask)asyncResult).GetResult();
		}
	
		/// <summary>
		/// Begins an Asynchronous DirectoryExists operation.
		/// </summary>
		/// <param name="remoteDirectory">Remote directory to to test.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginDirectoryExists(string remoteDirectory, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.DirectoryExists, false, callback, state, remoteDirectory);
		}
	
		/// <summary>
		/// Ends an Asynchronous DirectoryExists operation.
		/// </summary>
		/// <param name="asyncResult">Asynchronous task ID.</param>
		/// <returns>True if directory exists.</returns>
		public virtual bool EndDirectoryExists(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.DirectoryExists);
			return (bool)((FTPTask)asyncResult).GetResult();
		}

		/// <summary>
		/// Begins an Asynchronous GetSize operation.
		/// </summary>
		/// <param name="remoteFile">Remote file name.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginGetSize(string remoteFile, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.GetSize, false, callback, state, remoteFile);
		}

		/// <summary>
		/// Ends an Asynchronous GetSize operation.
		/// </summary>
		/// <param name="asyncResult">Asynchronous task ID.</param>
		public virtual long EndGetSize(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.GetSize);
			return (long)((FTPTask)asyncResult).GetResult();
		}

		/// <summary>
		/// Begins an Asynchronous GetLastWriteTime operation.
		/// </summary>
		/// <param name="remoteFile">Remote file name.</param>
		/// <param name="callback">Async callback</param>
		/// <param name="state">Async state.</param>
		/// <returns>ID of new asynchronous task.</returns>
		public virtual IAsyncResult BeginGetLastWriteTime(string remoteFile, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.GetLastWriteTime, false, callback, state, remoteFile);
		}

		/// <summary>
		/// Ends an Asynchronous GetLastWriteTime operation.
		/// </summary>
		/// <param name="asyncResult">Asynchronous task ID.</param>
		public virtual DateTime EndGetLastWriteTime(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.GetLastWriteTime);
			return (DateTime)((FTPTask)asyncResult).GetResult();
		}

		/// <summary>
		/// Begins an Asynchronous GetLocalCRC operation.
		/// </summary>
		/// <param name="localFile">Local file whose CRC is to be calculated.</param>
		/// <param name="offset">Byte offset at which to begin checksumming the local file.</param>
		/// <param name="length">Maximum number of bytes to checksum.  If less than zero the whole local file is checksummed.</param>
		public virtual IAsyncResult BeginGetLocalCRC(string localFile, long offset, int length, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.GetLocalCrc, false, callback, state, localFile, offset, length);
		}

		/// <summary>
		/// Ends an Asynchronous GetLocalCRC operation.
		/// </summary>
		/// <param name="asyncResult">Asynchronous task ID.</param>
		/// <returns>The CRC for the local file</returns>
		public virtual uint EndGetLocalCRC(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.GetLocalCrc);
			return (uint)((FTPTask)asyncResult).GetResult();
		}

		/// <summary>
		/// Begins an Asynchronous GetRemoteCRC operation.
		/// </summary>
		/// <param name="remoteFile">Name of remote file.</param>
		/// <param name="offset">Byte offset at which to begin checksumming.</param>
		/// <param name="length">Maximum number of bytes to checksum.  If less than zero,
		/// the whole file is CRCd from the offset.</param>
		public virtual IAsyncResult BeginGetRemoteCRC(string remoteFile, long offset, int length, AsyncCallback callback, object state)
		{
			return BeginTask(MethodIdentifier.GetRemoteCrc, false, callback, state, remoteFile, offset, length);
		}

		/// <summary>
		/// Ends an Asynchronous GetRemoteCRC operation.
		/// </summary>
		/// <param name="asyncResult">Asynchronous task ID.</param>
		/// <returns>The CRC for the remote file</returns>
		public virtual uint EndGetRemoteCRC(IAsyncResult asyncResult)
		{
			CheckAsyncResult(asyncResult, MethodIdentifier.GetRemoteCrc);			
			return (uint)((FTPTask)asyncResult).GetResult();
		}

		#endregion

		///////////////////////////////////////////////////////////////////////
		//
		// Miscellaneous methods.
		//
		///////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Set the license owner and key
		/// </summary>
		public virtual void Unlock(string owner, string key)
		{
			this.owner = owner;
			this.key = key;
		}


		/// <summary>
		/// Read license properties and check against current version 
		/// </summary>
		internal virtual void CheckLicense()
		{
			licenseProps = new LicenseProperties(owner, key);
			NorremexProduct[] products = new NorremexProduct[] {
				NorremexProduct.NorremexFTPnetPRO, NorremexProduct.NorremexFTPnetExpress, NorremexProduct.NorremexFTPnetCompact 
			};
			
			licenseProps.CheckLicense("ExFTPConnection", products);
		}
		
		///////////////////////////////////////////////////////////////////////
		//
		// Methods for property loading, saving and clearing etc
		//
		///////////////////////////////////////////////////////////////////////
		#region Property loading, saving and clearing methods

		public void ClearProperties()
		{
			CheckConnection(false);
			// Clearing copies the defaults of a fresh instance, so every serialized property
			// returns to its DefaultValue.
			this.CopyProperties(new SecureFTPConnection());
			if(PropertiesCleared != null)
				PropertiesCleared(this, new FTPLoadSaveEventArgs(FTPLoadSaveEventArgs.LoadSaveType.Clear, null));
		}

		public void Load(string filePath)
		{
			log.Debug("Loading properties from " + filePath);
			// If Load(Stream) throws, the file stream is not closed here and the loaded event is
			// not raised.
			FileStream fs = File.OpenRead(filePath);
			Load(fs);
			fs.Close();

			RaisePropertiesLoaded(new FTPLoadSaveEventArgs(FTPLoadSaveEventArgs.LoadSaveType.Load, filePath));
		}

		public void Load(Stream inputStream)
		{
			// Properties cannot be loaded while connected. CheckConnection(false) enforces this
			// before the XML is parsed.
			CheckConnection(false);
			log.Debug("Loading properties from input-stream");

			XmlDocument doc = new XmlDocument();
			doc.Load(inputStream);
			ParseXml(doc.DocumentElement);
		}

		public void Save(string filePath)
		{
			FileStream fs = File.Create(filePath);
			Save(fs);
			fs.Close();
			
			RaisePropertiesSaved(new FTPLoadSaveEventArgs(FTPLoadSaveEventArgs.LoadSaveType.Save, filePath));
		}

		public void Save(Stream outputStream)
		{
			XmlSerializer xmlSerializer = new XmlSerializer(this.GetType());
			xmlSerializer.Serialize(outputStream, this);
		}


		#endregion

		///////////////////////////////////////////////////////////////////////
		//
		// Methods for property saving and loading in XML form
		//
		///////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Generate a ISerializable object
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// All state is stored as one XML string under the key "XML", which the deserialization
			// constructor reads back.
			info.AddValue("XML", GetXml());
		}
		
		public string GetXml()
		{
			MemoryStream stream = new MemoryStream();
			XmlSerializer xmlSerializer = new XmlSerializer(this.GetType());
			xmlSerializer.Serialize(stream, this);
			// The XML is decoded as UTF-8 from the raw bytes of the stream. Any byte-order mark
			// the serializer writes therefore ends up in the returned string.
			return System.Text.Encoding.UTF8.GetString(stream.ToArray());			
		}
		
		/// <summary>
		/// Generate the XML representation for this client
		/// </summary>
		public virtual void WriteXml(XmlWriter writer) 
		{
			foreach(string p in simpleXmlProperties)
				SerializeProperty(writer, p);
		
			// ActivePortRange
			if(!(Object.Equals(ActivePortRange.LowPort, GetDefaultValue("LowPort", ActivePortRange)) &&
				Object.Equals(ActivePortRange.HighPort, GetDefaultValue("HighPort", ActivePortRange))) ||
				!Object.Equals(ActivePortRange.UseOSAssignment, GetDefaultValue("UseOSAssignment", ActivePortRange))) {
				writer.WriteStartElement("ActivePortRange");
				writer.WriteElementString("LowPort", ActivePortRange.LowPort.ToString());
				writer.WriteElementString("HighPort", ActivePortRange.HighPort.ToString());
				writer.WriteElementString("UseOSAssignment", ActivePortRange.UseOSAssignment.ToString());
				writer.WriteEndElement();
			}
			
			// CommandEncoding
			if(CommandEncoding != null)
				writer.WriteElementString("CommandEncoding", CommandEncoding.WebName);

			// FileInfoParser
			if(FileInfoParser != null)
				writer.WriteElementString("FileInfoParser", FileInfoParser.FileParser.GetType().ToString());

			// ParsingCulture
			if(ParsingCulture != null && !Object.Equals(ParsingCulture, GetDefaultValue("ParsingCulture", this)))
				writer.WriteElementString("ParsingCulture", ParsingCulture.LCID.ToString());

			// Socks settings
			SerializeSocks(writer);

			// ConcurrentTransferSettings
			if(!(Object.Equals(this.ConcurrentTransferSettings.Enabled, GetDefaultValue("Enabled", this.ConcurrentTransferSettings)) && 
				Object.Equals(this.ConcurrentTransferSettings.PoolMode, GetDefaultValue("PoolMode", this.ConcurrentTransferSettings)) && 
				Object.Equals(this.ConcurrentTransferSettings.MaxConnections, GetDefaultValue("MaxConnections", this.ConcurrentTransferSettings)) && 
				Object.Equals(this.ConcurrentTransferSettings.AutoRequeue, GetDefaultValue("AutoRequeue", this.ConcurrentTransferSettings))) ||
				!Object.Equals(this.ConcurrentTransferSettings.FallBackToMainConnection, GetDefaultValue("FallBackToMainConnection", this.ConcurrentTransferSettings)))
			{
				writer.WriteStartElement("ConcurrentTransferSettings");
				writer.WriteElementString("Enabled", ConcurrentTransferSettings.Enabled.ToString());
				writer.WriteElementString("PoolMode", this.ConcurrentTransferSettings.PoolMode.ToString());
				writer.WriteElementString("MaxConnections", this.ConcurrentTransferSettings.MaxConnections.ToString());
				writer.WriteElementString("AutoRequeue", this.ConcurrentTransferSettings.AutoRequeue.ToString());
				writer.WriteElementString("FallBackToMainConnection", this.ConcurrentTransferSettings.FallBackToMainConnection.ToString());
				writer.WriteEndElement();
			}
		}

		public System.Xml.Schema.XmlSchema GetSchema() {
			return null;
		}
		
		public void ReadXml(string xml)
		{
			ReadXml(new XmlTextReader(new StringReader(xml)));
		}
		
		public void ReadXml(XmlReader reader)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(reader);
			ReadXml(doc);
		}

		public void ReadXml(XmlDocument doc)
		{
			ParseXml(doc.DocumentElement);			
		}

		protected virtual void ParseXml(System.Xml.XmlElement element)
		{
			log.Debug("Parsing properties");
			// While loading, PropertyChanged notifications are suppressed. A parse error inside a
			// single property is caught and logged, so the flag is always reset below.
			this.loadingProperties = true;

			// Parse simple properties
			foreach(string p in simpleXmlProperties)
				DeserializeProperty(element, p);

			// Parse complex properties
			DeserializeProperty(element, "CommandEncoding");
			DeserializeProperty(element, "ParsingCulture");
			DeserializeFileParser(element);
			DeserializeActivePortRange(element);
			DeserializeConcurrentTransferSettings(element);
			DeserializeSocks(element);
		
			this.loadingProperties = false;
		}

		/// <summary>
		/// Set the file parser.
		/// </summary>
		private void DeserializeFileParser(XmlElement element)
		{
			try 
			{
				XmlNode node = element.SelectSingleNode("FileInfoParser");
				if(node != null && node.InnerText != null) {
					// Any failure to resolve or construct the parser is logged, and the current
					// parser is kept.
					FTPFileParser fileParser = (FTPFileParser)Activator.CreateInstance(Type.GetType(node.InnerText));
					FileInfoParser = new FTPFileFactory(fileParser);
				}
			}
			catch(Exception ex)
			{
				log.Error("Could not create FileInfoParser", ex);
			}
		}

		/// <summary>
		/// Deserialize the active port range
		/// </summary>
		private void DeserializeActivePortRange(XmlElement element)
		{
			if(element.SelectSingleNode("ActivePortRange") != null) 
			{
				// Parse the low and high port
				try {
					XmlNode node = element.SelectSingleNode("ActivePortRange");
					// A missing LowPort or HighPort element throws inside the try. That is logged,
					// and the fields set before the failure keep their new values.
					ActivePortRange.LowPort = Int32.Parse(node.SelectSingleNode("LowPort").InnerText);
					ActivePortRange.HighPort = Int32.Parse(node.SelectSingleNode("HighPort").InnerText);

					// Parse the use of OS port assignment if present
					XmlNode hasOsAssignmentNode = node.SelectSingleNode("UseOSAssignment");
					if(hasOsAssignmentNode != null)
						ActivePortRange.UseOSAssignment = Boolean.Parse(hasOsAssignmentNode.InnerText);
				}
				catch(Exception ex) {
					log.Error("Could not parse ActivePortRange", ex);
				}
			}
			else {
				// Was not serialized by default so just set default
				ActivePortRange.LowPort = 1024;
				ActivePortRange.HighPort = 5000;
			}
		}

		/// <summary>
		/// Deserialize the ConcurrentTransferSettings
		/// </summary>
		private void DeserializeConcurrentTransferSettings(XmlElement element) {
			
			if(element.SelectSingleNode("ConcurrentTransferSettings") != null) 
			{
				// Parse the concurrent transfer settings
				try {
					
					XmlNode settingsNode = element.SelectSingleNode("ConcurrentTransferSettings");
					// Every field is required here. A missing one stops parsing at that point and
					// leaves the earlier fields already applied.
					ConcurrentTransferSettings.Enabled = 
						Boolean.Parse(settingsNode.SelectSingleNode("Enabled").InnerText);
					ConcurrentTransferSettings.PoolMode = 
						(PoolMode)Enum.Parse(typeof(PoolMode), settingsNode.SelectSingleNode("PoolMode").InnerText);
					ConcurrentTransferSettings.MaxConnections = 
						Int32.Parse(settingsNode.SelectSingleNode("MaxConnections").InnerText);
					ConcurrentTransferSettings.AutoRequeue = 
						Boolean.Parse(settingsNode.SelectSingleNode("AutoRequeue").InnerText);
					ConcurrentTransferSettings.FallBackToMainConnection =
						Boolean.Parse(settingsNode.SelectSingleNode("FallBackToMainConnection").InnerText);
				}
				catch(Exception ex)
				{
					log.Error("Could not parse ConcurrentTransferSettings", ex);
				}
			}
			else {
				// Was not serialized by default so just set default
				ConcurrentTransferSettings.Enabled = false;
				ConcurrentTransferSettings.PoolMode = PoolMode.Automatic;
				ConcurrentTransferSettings.MaxConnections = 3;
				ConcurrentTransferSettings.AutoRequeue = true;
				ConcurrentTransferSettings.FallBackToMainConnection = true;
			}
		}

		#region Property serialization / deserialization / default-value methods

		internal void SerializeProperty(XmlWriter writer, string propertyName)
		{
			SerializeProperty(writer, propertyName, this);
		}

		/// <summary>
		/// Serialize the supplied property.  The property value will be retrieved using reflection
		/// from the supplied instance.
		/// </summary>
		/// <param name="writer">Serialize to.</param>
		/// <param name="propertyName">Name of property in the instance's class.</param>
		/// <param name="instance">Object that has the property.</param>
		/// <exception cref="SerializationException">On failure (i.e. invalid property name
		/// supplied).</exception> 
		internal void SerializeProperty(XmlWriter writer, string propertyName, object instance)
		{
			PropertyInfo property = instance.GetType().GetProperty(propertyName);
			if(property == null)
				throw new SerializationException("Property not found: " + propertyName);

			// The value is read before the default check. HasNonDefaultValue reads it again, and a
			// null value never counts as non-default, so nulls are not written.
			object propertyValue = property.GetValue(instance, new object[0]);

			// Validate property
			if(HasNonDefaultValue(instance, propertyName))
				writer.WriteElementString(propertyName, propertyValue.ToString());
		}

		/// <summary>
		/// Checks if the supplied list of properties contains at least one property
		/// that have been updated from its default value.  Default values are determined
		/// by the <see cref="DefaultValueAttribute"/> attribute.
		/// </summary>
		/// <param name="instance">Instance to test the properties on.</param>
		/// <param name="propertyNames">List of property names.</param>
		/// <returns>true if at least one property is set to a non-default value.</returns>
		private bool HasNonDefaultValue(object instance, params string[] propertyNames)
		{
			foreach(string propertyName in propertyNames) {
				PropertyInfo propertyInfo = instance.GetType().GetProperty(propertyName);
				object defaultValue = GetDefaultValue(propertyName, instance);
				object propertyValue = propertyInfo.GetValue(instance, new object[0]);
				
				// A null value is treated as the default, so properties left null are never saved.
				if(propertyValue != null && !(Object.Equals(propertyValue, defaultValue)))
					return true;
			}
			return false;
		}
		
		/// <summary>
		/// Determines the default value of a property determined by the <code>DefaultValue</code> attribute, if any.
		/// </summary>
		/// <param name="propertyName">Name of the property.</param>
		/// <param name="instance">Object instance that have the property.</param>
		/// <returns>The default value or null if it does not exist.</returns>
		private object GetDefaultValue(string propertyName, object instance) 
		{
			PropertyInfo propertyInfo = instance.GetType().GetProperty(propertyName);
			object[] attributes = propertyInfo.GetCustomAttributes(typeof(DefaultValueAttribute), false);
			if(attributes != null && attributes.Length > 0)
				return ((DefaultValueAttribute)attributes[0]).Value;
			else
				return null;
		}

		internal void DeserializeProperty(XmlElement element, string propertyName)
		{
			DeserializeProperty(element, propertyName, this);
		}

		internal void DeserializeProperty(XmlElement element, string propertyName, object instance)
		{
			try
			{
				if(instance == null) {
					log.Warn("Instance is null");
					return;
				}
				PropertyInfo property = instance.GetType().GetProperty(propertyName);
				
				if(property == null) {
					log.Warn("No such property: " + propertyName);
					return;
				}

				if(!property.CanWrite)
					return;

				// Set default values for element nodes not existing in the config file
				XmlNode node = element.SelectSingleNode(propertyName);
				if(node != null) {
					object val = null;
					// Only the types listed here can be restored. For any other type a warning is
					// logged and nothing is set.
					if(property.PropertyType == typeof(System.String))
						val = node.InnerText;
					else if(property.PropertyType == typeof(System.Int32) || property.PropertyType.IsSubclassOf(typeof(System.Int32)))
						val = Int32.Parse(node.InnerText);
					else if(property.PropertyType == typeof(System.Boolean)) 
						val = Boolean.Parse(node.InnerText);
					else if(property.PropertyType.IsEnum) 
						val = Enum.Parse(property.PropertyType, node.InnerText);
					else if(property.PropertyType == typeof(System.Int64)) 
						val = Int64.Parse(node.InnerText);
					else if(property.PropertyType == typeof(System.Text.Encoding)) {
						// "UTF-8" gives an encoder without a byte-order mark, so no mark is
						// prefixed to transferred ASCII data. Other names go through
						// Encoding.GetEncoding and need the code-pages provider for non-built-in
						// encodings.
						if("UTF-8" == node.InnerText.ToUpper()) 
							val = new UTF8Encoding(false); // no byte order mark
						else
							val = Encoding.GetEncoding(node.InnerText);
					}
					else if(property.PropertyType == typeof(System.Globalization.CultureInfo))
						val = new CultureInfo(Int32.Parse(node.InnerText)); 
					else if(property.PropertyType == typeof(FTPFileFactory))
						val = new FTPFileFactory(node.InnerText);
					else if(property.PropertyType == typeof(System.Net.IPAddress))
						val = IPAddress.Parse(node.InnerText);
					else if(property.PropertyType == typeof(System.TimeSpan))
						val = TimeSpan.Parse(node.InnerText);
					else
						log.Warn("Property of type " + property.PropertyType.FullName + " could not be deserialized.");

					// Set the value unless a value type could not be deserialized
					if(val != null || (!property.PropertyType.IsValueType && !property.PropertyType.IsPrimitive))
						property.SetValue(instance, val, new object[0]);
				}
				else
					SetDefaultPropertyValue(instance, property);
			}
			catch(Exception ex) {
				log.Error("Could not parse property " + propertyName, ex);
			}
		}

		private void SetDefaultPropertyValue(object instance, string propertyName)
		{
			SetDefaultPropertyValue(instance, instance.GetType().GetProperty(propertyName));
		}

		private void SetDefaultPropertyValue(object instance, PropertyInfo property)
		{ 
			// A property without a DefaultValue attribute is left as it is.
			DefaultValueAttribute attr = (DefaultValueAttribute)GetAttribute(property, typeof(DefaultValueAttribute));
			if(attr != null) {
				object val = attr.Value;
				// DefaultValue attributes given as strings for non-string properties are converted
				// with the type's TypeConverter before being assigned.
				if(val is string && property.PropertyType != typeof(string)) {
					// if it's not a string, use the type converter to convert the string to
					// the appropriate value 
					TypeConverter tc = TypeDescriptor.GetConverter(property.PropertyType);
					if(tc != null)
						val = tc.ConvertFromString((string)val);
				}
				property.SetValue(instance, val, new object[0]);
			}
		}

		#endregion
		#region Socks serialization and deserialization

		private void SerializeSocks(XmlWriter writer) 
		{
			// The proxy block is written only when at least one of the listed fields differs from
			// its default.
			if (ProxySettings != null &&
				HasNonDefaultValue(ProxySettings, 
					"ProxyAddress", "ProxyPort", "PublicProxyAddress", "UserName", "Password", 
					"ProxyType", "NullAuthenticationEnabled", "PasswordAuthenticationEnabled"))
			{
				writer.WriteStartElement("ProxySettings");
				SerializeProperty(writer, "ProxyAddress", ProxySettings);
				SerializeProperty(writer, "ProxyPort", ProxySettings);
				SerializeProperty(writer, "PublicProxyAddress", ProxySettings);
				SerializeProperty(writer, "UserName", ProxySettings);
				SerializeProperty(writer, "Password", ProxySettings);
				SerializeProperty(writer, "ProxyType", ProxySettings);
				SerializeProperty(writer, "NullAuthenticationEnabled", ProxySettings);
				SerializeProperty(writer, "PasswordAuthenticationEnabled", ProxySettings);
				writer.WriteEndElement();
			}
			SocksContext socksProxySettings = SocksProxySettings;
			if(socksProxySettings != null) 
			{
				// Save socks settings
				writer.WriteStartElement("SocksProxySettings");
				// The context type is written as a short class name. DeserializeSocks compares it
				// with the Socks4Context and Socks5Context names to choose which object to build.
				writer.WriteAttributeString("Type", socksProxySettings.GetType().Name);
			
				SerializeProperty(writer, "ProxyAddress", socksProxySettings);
				SerializeProperty(writer, "ProxyPort", socksProxySettings);
				SerializeProperty(writer, "PublicProxyAddress", socksProxySettings);

				if(socksProxySettings is Socks4Context) {
					SerializeProperty(writer, "UseClientNameResolution", socksProxySettings);
					SerializeProperty(writer, "UserName", socksProxySettings);
				}
				else if(socksProxySettings is Socks5Context) {
					Socks5Context socks5 = (Socks5Context)socksProxySettings;
					foreach(Socks5AuthMethod meth in socks5.AuthMethods) {
						writer.WriteStartElement("Socks5AuthMethod");
						// Each SOCKS5 method is written with its numeric code, which is read back
						// as a byte. Only user-name-and-password methods carry credentials.
						writer.WriteAttributeString("Code", meth.Code.ToString());						
						if(meth is Socks5UserNamePasswordAuthMethod) {
							SerializeProperty(writer, "UserName", meth);
							SerializeProperty(writer, "Password", meth);
						}
						writer.WriteEndElement();
					}
				}
				writer.WriteEndElement();
			}		
		}
		
		private void DeserializeSocks(XmlElement parentElement)
		{
			XmlElement element = (XmlElement)parentElement.SelectSingleNode("ProxySettings");
			if(element != null) 
			{
				DeserializeProperty(element, "ProxyAddress", ProxySettings);
				DeserializeProperty(element, "ProxyPort", ProxySettings);
				DeserializeProperty(element, "PublicProxyAddress", ProxySettings);
				DeserializeProperty(element, "UserName", ProxySettings);
				DeserializeProperty(element, "Password", ProxySettings);
				DeserializeProperty(element, "ProxyType", ProxySettings);
				DeserializeProperty(element, "NullAuthenticationEnabled", ProxySettings);
				DeserializeProperty(element, "PasswordAuthenticationEnabled", ProxySettings);
			}
			else {
				// node does not exist - use default values if not supplied
				// Set default values 
				try {
					// With no saved ProxySettings element, each proxy field is reset to its
					// default, so an earlier load's proxy does not linger.
					SetDefaultPropertyValue(ProxySettings, "ProxyAddress");
					SetDefaultPropertyValue(ProxySettings, "ProxyPort");
					SetDefaultPropertyValue(ProxySettings, "PublicProxyAddress");
					SetDefaultPropertyValue(ProxySettings, "UserName");
					SetDefaultPropertyValue(ProxySettings, "Password");
					SetDefaultPropertyValue(ProxySettings, "ProxyType");
					SetDefaultPropertyValue(ProxySettings, "NullAuthenticationEnabled");
					SetDefaultPropertyValue(ProxySettings, "PasswordAuthenticationEnabled");
				}
				catch(Exception ex) {
					log.Warn("Could not set default property value for ProxySettings", ex);
				}
			}

			element = (XmlElement)parentElement.SelectSingleNode("SocksProxySettings");
			if(element != null) 
			{
				// Set the right type of Socks context
				SocksContext context;
				// A SocksProxySettings element without a Type attribute throws here. The exception
				// propagates out of ParseXml, because this method has no catch around it.
				string contextType = element.Attributes["Type"].Value;
				if(contextType == typeof(Socks4Context).Name) {
					context = SocksProxySettings = new Socks4Context();
					DeserializeProperty(element, "UseClientNameResolution", context);
					DeserializeProperty(element, "UserName", context);
				}
				else if(contextType == typeof(Socks5Context).Name) {
					context = SocksProxySettings = new Socks5Context();
					
					foreach(XmlNode meth in element.SelectNodes("Socks5AuthMethod")) {
						// Codes other than the no-auth and user-password ones are skipped
						// silently.
						switch(Byte.Parse(meth.Attributes["Code"].Value)) {
							case Socks5Context.AUTH_NONE:
								((Socks5Context)context).AuthMethods.Add(new Socks5NoAuthMethod());
								break;
							case Socks5Context.AUTH_USERPASS:
								Socks5UserNamePasswordAuthMethod userpass = new Socks5UserNamePasswordAuthMethod();
								DeserializeProperty((XmlElement)meth, "UserName", userpass);
								DeserializeProperty((XmlElement)meth, "Password", userpass);
								((Socks5Context)context).AuthMethods.Add(userpass);
								break;
						}
					}
				}
				else {
					// For an unknown type, the common proxy fields are not read, and the existing
					// context is kept.
					log.Warn("Unknown SocksProxySettings type: " + contextType);
					return;
				}

				// Set the common proxy properties
				DeserializeProperty(element, "ProxyAddress", context);
				DeserializeProperty(element, "ProxyPort", context);
				DeserializeProperty(element, "PublicProxyAddress", context);
			}		
		}
		#endregion
		#region Keep-alive methods

		/// <summary>
		/// Allow keepalive thread to be started
		/// </summary>
		protected override void OnConnected(Exception exception)
		{
			base.OnConnected(exception);
			// Idle keep-alive runs only for FTP-family protocols after a successful connect. HTTP,
			// SFTP and SCP never start the thread.
			if (exception == null && 
				Protocol != FileTransferProtocol.SFTP && 
				Protocol != FileTransferProtocol.SCP && 
				!(Protocol == FileTransferProtocol.HTTP))
			{				
				if(keepConnectionAliveIdle)
					StartKeepAliveThread();
			}
		}

		/// <summary>
		/// Switch off keepalive thread
		/// </summary>
		protected override void OnClosing(Exception ex) {
			// The keep-alive thread is stopped before the base close, so it does not probe a
			// connection that is being torn down.
			StopKeepAliveThread();
			base.OnClosing(ex);
		}

		/// <summary>
		/// Starts the asynchronous keepalive thread.
		/// </summary>
		private void StartKeepAliveThread() 
		{
			// A thread that is still running blocks a new one. The thread clears this field itself
			// when its loop ends.
			if(keepAliveThread != null)
				return; 
			
			keepAliveThread = new Thread(new ThreadStart(KeepAliveRun));
			
			lock(keepAliveThreadCountMutex)
			{
				keepAliveThread.Name = "ExFTPConnection_KeepAlive_"+keepAliveThreadCount;
				keepAliveThreadCount++;
			}
			
			keepAliveThread.Start();
		}
		
		/// <summary>
		/// Stops the keepalive thread.
		/// </summary>
		/// <remarks>
		/// There is no guarantee that the thread has stopped on return from this call
		/// </remarks>
		private void StopKeepAliveThread() 
		{
			// This only lowers the flag. The thread notices it within about half a second, on its
			// next wake-up, and exits.
			keepAliveRunning = false;	
		}
		
		/// <summary>
		/// Run the keepalive thread
		/// </summary>
		private void KeepAliveRun() 
		{
			try
			{
				Logger.SetTag(logTag);

				log.Debug("Starting KeepAlive thread with period {0}s" ,keepAliveTime);
				// The running flag is raised inside the thread, so it only becomes true once the
				// thread has actually started.
				keepAliveRunning = true;
				// The idle timer starts at thread start, so the first probe comes one full period
				// after connecting, not straight away.
				lastReplyTime = DateTime.Now;

				while(IsConnected && keepAliveRunning) 
				{
					TimeSpan diff = DateTime.Now - lastReplyTime;
					// With the default period of 30 seconds, a probe is sent once more than 30
					// seconds pass without a reply. Polling every 500 ms means the probe can be up
					// to half a second late. No probe is sent during a transfer.
					if(!IsTransferring && diff.TotalSeconds > keepAliveTime) 
					{
						log.Debug("KeepAlive - testing connection");						
						TestConnection();
					}
					// The 500 ms sleep limits both how late a probe can be and how long
					// StopKeepAliveThread takes to take effect.
					Thread.Sleep(500);
				}
				log.Debug("KeepAlive thread finished.");
				keepAliveRunning = false;
				keepAliveThread = null;
			}
			finally
			{
				Logger.ClearTag();
			}
		}

		protected internal override void ftpClient_ReplyReceived(object sender, FTPMessageEventArgs e)
		{
			// used by keepalive - last received reply
			base.ftpClient_ReplyReceived(sender, e);
			// Every reply from the server restarts the keep-alive idle timer, so normal traffic
			// postpones probes.
			lastReplyTime = DateTime.Now;
		}
	
		/// <summary>
		/// Tests the connection. Used by the KeepAlive thread.
		/// </summary>
		/// <returns>true iff the connection is still alive</returns>
		/// <remarks>
		/// Only public for testing
		/// </remarks>
		public bool TestConnection()
		{
			if (!ActiveClient.IsConnected) 
			{
				log.Debug("Testing connection - not connected");
				return false;
			}
			else
			{
				log.Debug("Testing connection");
				// On a failed test, the connection is closed abruptly. Any error from that close
				// is ignored, so callers get a simple false.
				if (ActiveClient.TestConnection())
				{
					return true;
				}
				else
				{
					log.Error("Connection test failed.  Closing...");
					try
					{
						Close(abruptClose: true);
					}
					catch (Exception)
					{
						// don't care
					}
					return false;
				}
				
			}
		}
		#endregion
		#region Event invocation

		protected virtual void OnProxySettingsChanged(object sender, PropertyChangedEventArgs e)
		{
			// Changes to nested proxy settings are reported as "ProxySettings.<name>", so
			// listeners can tell them apart from top-level properties.
			OnPropertyChanged("ProxySettings."+e.PropertyName);
		}

		protected override void OnPropertyChanged(string propertyName)
		{
			// Notifications are dropped while ParseXml runs, so loading many properties does not
			// fire one event per field.
			if(!loadingProperties)
				base.OnPropertyChanged(propertyName);
		}

		private void poolSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			OnPropertyChanged("ConcurrentTransferSettings." + e.PropertyName);
		}

		/// <summary>
		/// Raises the <code>Synchronizing</code> event.
		/// </summary>
		/// <param name="localDirectory">Local directory being synchronized.</param>
		/// <param name="serverDirectory">Server directory being synchronized.</param>
		/// <returns>false if a handler cancelled the synchronization.</returns>
		protected internal virtual bool OnSynchronizing(string localDirectory, string serverDirectory) 
		{
			if(Synchronizing != null) 
			{
				FTPSyncEventArgs e = new FTPSyncEventArgs(localDirectory, serverDirectory, true, false, null, null);
				RaiseSynchronizing(e);
				return !e.Cancel;
			}
			else
				return true;
		}

		protected internal virtual void OnSynchronized(string localDirectory, string serverDirectory, bool cancelled, Exception ex, FTPSyncResults results) 
		{
			RaiseSynchronized(new FTPSyncEventArgs(localDirectory, serverDirectory, false, cancelled, ex, results));
		}

		/// <summary>
		/// Raises the <code>SynchronizingFile</code> event.
		/// </summary>
		/// <param name="e">Event arguments.</param>
		protected internal virtual void OnSynchronizingFile(FTPSyncFileEventArgs e) 
		{
			if(SynchronizingFile != null) 
				SynchronizingFile(this, e);
		}

		protected internal virtual void OnTaskQueued(FTPTaskEventArgs e) 
		{
			RaiseTaskQueuedEvent(e);
		}

		protected internal virtual void OnTaskRunning(FTPTaskEventArgs e) 
		{
			RaiseTaskRunningEvent(e);
		}

		protected internal virtual void OnTaskCompleted(FTPTaskEventArgs e) 
		{
			RaiseTaskCompletedEvent(e);
		}

		protected internal virtual void OnTaskCancelled(FTPTaskEventArgs e) 
		{
			RaiseTaskCancelledEvent(e);
		}

		#endregion

		/// <summary>
		/// Process an exception thrown during a transfer
		/// </summary>
		/// <param name="ex">The exception thrown.</param>
		/// <param name="attemptNumber">Number of the failed attempt.</param>
		/// <returns>true if the transfer should be retried.</returns>
		private bool ProcessTransferException(Exception ex, int attemptNumber)
		{
			// Only I/O, socket, malformed-reply and disposed-object errors count as transient.
			// Anything else, such as a server refusal, ends the transfer at once.
			if (!(ex is IOException || 
				ex is SocketException || 
				ex is MalformedReplyException || 
				ex is ObjectDisposedException)
				)
				// not a valid exception
				return false;

			// With RetryCount 3, attempts 1 to 3 are retried and attempt 4 gives up, so a transfer
			// runs at most four times. With RetryDelay 5000, three retries add 15 seconds of
			// waiting.
			if (attemptNumber <= retryCount)
			{
				// sleep for a while
				if (retryDelay > 0)
					Thread.Sleep(retryDelay);

				log.Error("Transfer error on attempt #" + attemptNumber + " retrying: ", ex);
			
				// see if we're dead - if so reconnect
				if (AutoLogin && !TestConnection())
				{
					log.Warn("Connection broken - attempting reconnect");
					try
					{
						Connect();
					}
					catch (Exception cex)
					{
						log.Error("Reconnection attempt failed - giving up", cex);
						// A failed reconnect still returns true. The next pass finds the
						// connection down, throws IOException and uses up another attempt, so the
						// retry limit still ends the loop.
						return true;
					}
				}
				return true;
			}
			else
			{
				// attemptNumber starts at 1, so this log line is always written when retries are
				// exhausted.
				if (attemptNumber > 0)
					log.Info("Failed " + attemptNumber + " attempts - giving up");
				return false;
			}
		}

		internal void PrioritizeTask(FTPTask task)
		{
			taskProcessor.PrioritizeTask(task);
		}

		/// <summary>
		/// Raises the Error event.
		/// </summary>
		/// <param name="e">Event arguments.</param>
		protected internal virtual void OnError(FTPErrorEventArgs e) 
		{
			if(areEventsEnabled && Error != null) 
			{
				Exception ex = e.Exception;

				// Reflection API wraps the exception in a TargetInvocationException - unwrap it
				while(ex is TargetInvocationException && ex.InnerException != null) {
					log.Debug("Drilling into " + ex.GetType().FullName + ": " + ex.Message);
					ex = ex.InnerException;
				}
				log.Error("Error event while executing " + e.SyncMethodName + " - notifying Error event-handlers", ex);
				
				// Handlers receive new event arguments carrying the unwrapped exception, not the
				// original wrapped ones.
				InvokeEventHandler(Error, this, new FTPErrorEventArgs(ex, e.SyncMethodName, e.Arguments));
				
				log.Error("Event-handlers notified successfully");
			}
		}
		/// <summary>
		/// Get a particular attribute for the given property.
		/// </summary>
		private object GetAttribute(PropertyInfo property, Type attributeType) 
		{
			// Get the DefaultValue for the property
			object[] attributes = property.GetCustomAttributes(attributeType, true);
			if(attributes != null && attributes.Length > 0)
				return attributes[ 0 ];
			else
				return null;
		}

		internal virtual EventAggregator NewEventAggregator()
		{
			return new EventAggregator(this);
		}

		internal void CheckAsyncResult(IAsyncResult asyncResult, params MethodIdentifier[] methodIdentifiers)
		{
			// Only task objects created by this class's Begin methods are accepted.
			if(!(asyncResult is FTPTask))
				throw new ArgumentException("Incompatible IAsyncResult parameter.");

			FTPTask task = (FTPTask)asyncResult;
			bool matches = false;
			foreach(MethodIdentifier mi in methodIdentifiers)
				if(task.MethodIdentifier == mi)
					matches = true;

			// The error names the matching End method, so a caller that mixed up Begin and End
			// pairs is told which one to use.
			if(!matches)
				throw new ArgumentException("Mismatching End method called.  Please use End" + task.MethodIdentifier.ToString() + "(IAsyncResult) method instead.");
		}

		internal IAsyncResult BeginTask(MethodIdentifier methodIdentifier, bool usePool, AsyncCallback callback, object state, params object[] args)
		{
			// Each task gets its own lease, and the processor decides whether the task runs on the
			// main connection or on a pooled one.
			ConnectionLease lease = new ConnectionLease(this);
			FTPTask asyncObject = new FTPTask(this, NextTaskID(), usePool, lease, callback, state, methodIdentifier, args);
			return taskProcessor.QueueTask(asyncObject);
		}

		internal int NextTaskID()
		{
			lock(taskCounterLock)
			{
				// The counter is static, so task IDs are unique across all connections in the
				// process, starting from 1. The lock keeps concurrent Begin calls from getting the
				// same ID.
				return taskCounter++;
			}
		}

		protected override void InvokeEventHandler(Delegate eventHandler, object sender, EventArgs e)
		{
			InvokeEventHandler(true, eventHandler, sender, e);
		}

		protected override void InvokeEventHandler(bool preferGuiThread, Delegate eventHandler, object sender, EventArgs e)
		{
			// TaskID hasn't been set yet
			if(e is FTPEventArgs) {
				FTPEventArgs ftpEvent = (FTPEventArgs)e;
				// Events raised without a task ID are tagged with the task running at the moment.
				// Outside any task they keep -1.
				if(ftpEvent.TaskID < 0) {
					lock (currentTaskLock)
					{
						ftpEvent.TaskID = (currentTask == null ? -1 : currentTask.TaskID);
					}
				}
			}

			base.InvokeEventHandler(preferGuiThread, eventHandler, sender, e);
		}

		protected override void InvokeEventHandler(bool preferGuiThread, bool permitAsync, Delegate eventHandler, object sender, EventArgs e)
		{
			// TaskID hasn't been set yet
			if(e is FTPEventArgs) {
				FTPEventArgs ftpEvent = (FTPEventArgs)e;
				if(ftpEvent.TaskID < 0) {
					lock (currentTaskLock)
					{
						ftpEvent.TaskID = (currentTask == null ? -1 : currentTask.TaskID);
					}
				}
			}

			base.InvokeEventHandler(preferGuiThread, permitAsync, eventHandler, sender, e);
		}

		#region RaiseEvent event invocation

		/// <summary>
		/// Raises the <code>Error</code> event.
		/// </summary>
		/// <param name="e">Event arguments.</param>
		protected internal void RaiseError(FTPErrorEventArgs e)
		{
			OnError(e);
		}

		/// <summary>
		/// Raises the <code>PropertiesLoaded</code> event.
		/// </summary>
		/// <param name="e">Event arguments.</param>
		protected internal void RaisePropertiesLoaded(FTPLoadSaveEventArgs e)
		{
			if(areEventsEnabled && PropertiesLoaded != null)
				InvokeEventHandler(PropertiesLoaded, this, e);
		}

		/// <summary>
		/// Raises the <code>PropertiesSaved</code> event.
		/// </summary>
		/// <param name="e">Event arguments.</param>
		protected internal void RaisePropertiesSaved(FTPLoadSaveEventArgs e)
		{
			if(areEventsEnabled && PropertiesSaved != null)
				InvokeEventHandler(PropertiesSaved, this, e);
		}

		/// <summary>
		/// Raises the <code>Synchronized</code> event.
		/// </summary>
		/// <param name="e">Event arguments.</param>
		protected internal void RaiseSynchronized(FTPSyncEventArgs e) 
		{
			if(areEventsEnabled && Synchronized != null) 
				InvokeEventHandler(Synchronized, this, e);
		}

		/// <summary>
		/// Raises the <code>Synchronizing</code> event.
		/// </summary>
		/// <param name="e">Event arguments.</param>
		protected internal void RaiseSynchronizing(FTPSyncEventArgs e)
		{
			if(areEventsEnabled && Synchronizing != null) 
				InvokeEventHandler(Synchronizing, this, e);
		}


		/// <summary>
		/// Raises the <code>SynchronizingFile</code> event.
		/// </summary>
		/// <param name="e">Event arguments.</param>
		protected internal void RaiseSynchronizingFile(FTPSyncFileEventArgs e) 
		{
			if(areEventsEnabled && SynchronizingFile != null)
				InvokeEventHandler(SynchronizingFile, this, e);
		}

		/// <summary>
		/// Raises the TaskQueued event
		/// </summary>
		protected void RaiseTaskQueuedEvent(FTPTaskEventArgs e)
		{
			if(areEventsEnabled && TaskQueued != null) 
				InvokeEventHandler(false, TaskQueued, this, e);
		}
		/// <summary>
		/// Raises the TaskRunning event
		/// </summary>
		protected void RaiseTaskRunningEvent(FTPTaskEventArgs e) 
		{
			if(areEventsEnabled && TaskRunning != null) 
				InvokeEventHandler(false, TaskRunning, this, e);
		}
		/// <summary>
		/// Raises the TaskCompleted event
		/// </summary>
		protected void RaiseTaskCompletedEvent(FTPTaskEventArgs e) 
		{
			if(areEventsEnabled && TaskCompleted != null) 
				InvokeEventHandler(false, TaskCompleted, this, e);
		}
		/// <summary>
		/// Raises the TaskCancelled event
		/// </summary>
		protected void RaiseTaskCancelledEvent(FTPTaskEventArgs e) 
		{
			if(areEventsEnabled && TaskCancelled != null) 
				InvokeEventHandler(false, TaskCancelled, this, e);
		}

		#endregion

	} // end ExFTPConnection
}
