using System;
using EnterpriseDT.Util.Debug;
using System.Net;
using System.Net.Security;
using System.IO;
using System.ComponentModel;
using EnterpriseDT.Util;
using System.Text.RegularExpressions;
using System.Text;
using System.Collections.Specialized;
using EnterpriseDT.Util.Socks;
using EnterpriseDT.Util.License;
using EnterpriseDT.Net.Proxy;
using EnterpriseDT.Net.Ftp.Ssl;

namespace EnterpriseDT.Net.Ftp.Http 
{
	/**
	 * HTTP(S) Client - implementing the {@link IExFileTransferClient} to keep it
	 * compatible with the {@link FTPClient}.
	 * <p>
	 * Files are downloaded with the HTTP GET method and uploaded with the HTTP PUT
	 * method. Remote files are deleted with the HTTP DELETE method, and the HTTP HEAD
	 * method is used to check whether a file exists and to read its size and
	 * modification time.
	 * </p>
	 * <p>
	 * Directory listings are obtained by parsing the links in the HTML page
	 * returned for the directory.
	 * </p>
	 */
	public class HttpClient : IExFileTransferClient, IFileTransferClient
	{
		private BulkOperations helper;

		internal LicenseProperties licenseProperties = null;

		#region Private members

		private TransferHandler started;

		private TransferHandler ended;

		private BytesTransferredHandler monitor;

		private ParseHtmlLinkHandler htmlparser;

	    private Logger log = Logger.GetLogger("HTTPClient");

	    /**
	     * The control port.
	     */
	    private int port = 80;

	    /**
	     * The remote host.
	     */
	    private string remoteHost = null;

	    /**
	     * The username.
	     */
	    private string username = null;

	    /**
	     * Password
	     */
	    private string password = null;

	    /**
	     * User agent - browser string.
	     */
	    private string userAgent = "zalvoTro/PRO";

	    /**
	     * Max time to wait for the server to respond.
	     */
	    private int timeout = 2 * 60 * 1000; // 2 minutes

	    /**
	     * Remembers the current directory.
	     */
	    protected string currentDirectory = "/";

	    /**
	     * Monitor transfers when they reach the next multiple of this value.
	     */
	    protected long monitorInterval = 4096;

	    /**
	     * Whether transfer notifications are also fired while listing.
	     */
	    protected bool transferNotifyListings = false;

	    /**
	     * Are we in the middle of reading a directory listing?
	     */
	    protected bool currentlyListing = false;

	    /**
	     * Indicates whether the client is connected to the remote host.
	     */
	    protected bool connected = false;

	    /**
	     * Buffer size for the transfers.
	     */
	    private int xferBufSize = 32700;

	    /**
	     * Whether we are resuming a transfer (continuing from where we got to
	     * previously)
	     */
	    private bool resume = false;

	    /**
	     * HTTP method to use.
	     */
	    private HttpMethod method = HttpMethod.GET;

	    private NameValueCollection parameters = new NameValueCollection();

	    /**
	     * Out pattern to match in the HTML
	     */
	    private Regex pattern = new Regex(
	        "<a.*?href=[\"'](?<url>.*?)[\"'].*?>(?<name>.*?)</a>",
	        RegexOptions.IgnoreCase | RegexOptions.Compiled);

	    /**
	     * if true (the default), then when we get remote file we'll delete the local file
	     * in the event of the failure.
	     */
	    private bool deleteOnFailure = true;

	    /**
	     * Offset from which a resumed transfer continues.
	     */
	    private long _resumeMarker = 0;

	    /**
	     * Set when the current transfer is to be cancelled.
	     */
	    private bool cancelTransfer = false;

	    /**
	     * Encoding to use when transferring text data, the HttpClient initially uses
	     * Windows-1252.
	     */
	    private Encoding dataEncoding = Encoding.GetEncoding(1252);

	    /**
	     * Cookies that may have been deposited by servers
	     */
	    private CookieCollection cookies = null;
	    private SecureFTPServerValidationType serverValidation = SecureFTPServerValidationType.Automatic;

	    /**
	     * Proxy settings
	     */
	    private ProxySettings proxySettings = new ProxySettings();

	    /**
	     * Bandwidth throttler, if throttling is enabled
	     */
	    protected BandwidthThrottler throttler = null;

	    /**
	     * whether to try to automagically work out if a transfer should be in
	     * binary or ascii mode.
	     */
	    private bool detectTransferMode = true;

	    /**
	     * Indicates if file streams are closed when they are passed to us to read
	     * or write to.
	     */
	    private bool closeStreamsAfterTransfer = true;

	    /**
	     * Socks support
	     */
	    protected internal SocksContext socks = null;

	    /**
	     * Transfer type
	     */
	    protected FTPTransferType transferType = FTPTransferType.BINARY;

	    /**
	     * Request URI of the last transfer
	     */
	    protected string lastFileTransferred = null;

	    /**
	     * Bytes transferred in the last transfer operation.
	     */
	    protected long lastBytesTransferred = 0;

	    /**
	     * License key
	     */
	    protected string key = null;

	    /**
	     * License owner
	     */
	    protected string owner = null;

	    #endregion

		static HttpClient()
		{
			// Windows-1252 (dataEncoding) needs the code-page provider on .NET
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		public HttpClient()
		{
			helper = new BulkOperations(this);
		}

	    /**
	     * Indicates whether streams we are passed to read or write from/to are closed
	     * after their transfer.
	     * @return <code>true</code> if the streams are closed after a transfer, 
	     * <code>false</code> otherwise.
	     */
	    public bool CloseStreamsAfterTransfer
	    {
	        get { return closeStreamsAfterTransfer;}
	        set {
	            closeStreamsAfterTransfer = value;
	        }
	    }

	    /**
	     * Access the HTTP parameters objects - the individual HTTP "name=value"
	     * pairs. Only the method GET depends on these parameters. <p> Note that
	     * parameters are ignored if you upload a file (method POST, putting a
	     * file) </p>
	     * 
	     * @return NameValueCollection
	     */
	    public NameValueCollection HttpParameters
	    {
	        get { return parameters;}
	    }

	    /**
	     * Gets/sets the HTTP method being used.
	     */
	    public HttpMethod HttpMethod
	    {
	        get { return method;} 
	        set { method = value; } 
	    }

	    /**
	     * Set connection control connection port
	     */
	    public int ControlPort
	    {
	        get { return port;} 
	        set { port = value; } 
	    }

	    /**
         * Gets/sets the text encoding to use when downloading text
         * data from the server (Get(path) and List())
         */
	    public Encoding DataEncoding
	    {
	        get => dataEncoding;
	        set => dataEncoding = value;
	    }

		/// <summary>
		/// Showing hidden files is not supported for HTTP transfers.
		/// </summary>
		public bool ShowHiddenFiles
		{
			get
			{
				return false;
			}
			set
			{
				throw new NotSupportedException("This operation is not currently supported.");
			}
		}

		/// <summary>
		/// Since HTTP transfers have no welcome message this is not supported.
		/// </summary>
		public string[] WelcomeMessage
		{
			get
			{
				return null;
			}
		}

	    /**
	     * @return long number of bytes transferred in the last transfer operation.
	     */
		public virtual long LastBytesTransferred 
	    {
	        get { return lastBytesTransferred;} 
	    }

	    /**
	     * The request URI of the transfer last started by the client.
	     * If there was never a transfer, value is <code>null</code>
	     */
	    public string LastFileTransferred
	    {
	        get { return lastFileTransferred; } 
	    }

	    /**
		 * Gets/sets a value indicating if delete any locally written files when we fail 
	     * receiving them from the remote host.
		 */
	    public bool DeleteOnFailure
	    {
	        get { return this.deleteOnFailure; } 
	        set { deleteOnFailure = value; } 
	    }

	    /**
	     * @return <code>true</code> if the client is connected to the remote host,
	     * <code>false</code> otherwise.
	     */
		public bool IsConnected 
	    {
	        get { return connected;} 
	    }

	    /**
	     * Gets/sets the remote host.
	     */
		public virtual string RemoteHost 
	    {
	        get { return remoteHost;} 
	        set { remoteHost = value; } 
	    }

	    /**
	     * Gets/sets the user agent string (browser).
	     */
		public virtual string UserAgent 
	    {
	        get { return this.userAgent;} 
	        set { userAgent = value; } 
	    }


	    /**
		 * Gets/sets the user name.
		 */
	    public virtual string UserName 
	    { 
	        get { return username;} 
	        set { username = value; } 
	    }

	    /**
	     * Gets/sets the password.
	     */
	    public virtual string Password 
	    { 
	        get { return password;} 
	        set { password = value; } 
	    }

	    /**
	     * @returns the cookies sent by the remote host
	     */
	    public virtual CookieCollection Cookies
	    {
	        get
	        {
	            return cookies;
	        }
	    }

	    /**
	     * Gets/sets connection attempt timeout 
	    */
	    public virtual int Timeout
	    {
	        get { return this.timeout;} 
	        set { timeout = value; } 
	    }

        /**
         * Gets/sets the https server certificate validation type. Server certificates
         * are checked by the platform's default validation.
         */
        public SecureFTPServerValidationType ServerValidation {
            get { return this.serverValidation; }
            set {
	            this.serverValidation = value;
	            try {
	                switch (value) {
	                    case SecureFTPServerValidationType.None:
	                    case SecureFTPServerValidationType.Callback:
	                        // Every validation type clears the process-wide callback, so the
	                        // platform's default certificate checks apply. This setting affects
	                        // all connections made through ServicePointManager in the process, not
	                        // just this client.
	                        ServicePointManager.ServerCertificateValidationCallback = null;
	                        break;
	                    case SecureFTPServerValidationType.Automatic:
	                    case SecureFTPServerValidationType.AutomaticNoNameCheck:
	                        ServicePointManager.ServerCertificateValidationCallback = null;
	                        break;
	                    default:
	                        ServicePointManager.ServerCertificateValidationCallback = null;
	                        break;
	                }
                }
                catch (Exception ex) { 
                    log.Warn("Failed to initialize ServicePointManager.ServerCertificateValidationCallback", ex);
                }
            }
        }

	    /**
	     * Gets/sets the buffer size to use when transferring.
	     */
	    public int TransferBufferSize 
	    { 
	        get { return xferBufSize;} 
	        set 
	        {
				// A zero or negative size would make the read loops end at once or allocate an
				// invalid buffer.
				if (value <= 0) throw new ArgumentException("TransferBufferSize must be greater than 0.");
				xferBufSize = value;
	        } 
	    }

	    /**
		 * <p>
		 * Gets/sets the byte interval between {@link #bytesTransferred} notifications.
		 * <p>
		 * Note that the value does not specify a regular break down in bytes, but
		 * just that the bytes transferred must equal or have passed 
		 * <CODE>x + transferNotifyInterval</CODE> since the previous
		 * <code>bytesTransferred</code> event. For example, with a setting of
		 * 4096 (the default) there will be at least 4096 bytes transferred between
		 * each event.
		 * </p>
		 */
	    public long TransferNotifyInterval 
	    { 
	        get { return monitorInterval;} 
	        set { monitorInterval = value; } 
	    }

		public bool TransferNotifyListings
		{
			get 
			{
				return transferNotifyListings;
			}
			set
			{
				transferNotifyListings = value;
			}
		}

		/**
		 * Gets/sets the transfer type (ASCII/BINARY).
		 */
		public FTPTransferType TransferType 
		{ 
			get { return transferType;} 
			set { transferType = value; } 
		}

		/**
		 * Sets the transfer threshold, specifying the maximum speed the
		 * download/upload connection should operate at. This may not be necessary, but
		 * sometimes overloading the connection may cause problems.
		 *
		 * @param rate the threshold, in bytes per second, or -1 (default) for unlimited.
		 */
	    public int MaxTransferRate
	    {
	        get
	        {
	            if (throttler != null)
	            {
	                return throttler.Threshold;
	            }

	            return -1;
	        }
	        set
	        {
	            // Zero or a negative value removes throttling. Otherwise an existing throttler is
	            // reused with the new threshold.
	            if (value <= 0)
	            {
	                throttler = null;
					log.Debug("No limit now set on transfers");
	            }
	            else
	            {
					log.Debug("Setting transfer limit of {0} bytes/sec", value);

	                if (throttler == null)
	                {
	                    throttler = new BandwidthThrottler(value);
	                }
	                else
	                {
	                    throttler.Threshold = value;
	                }
	            }
	        }
	    }

		/// <summary>
		/// <p>
		/// Gets if the client will resume the next binary download.
		/// Set by a call to {@link #Resume}, this is a read-only property.
		/// </p>
		/// </summary>
		public bool IsResuming 
		{ 
			get { return resume;} 
		}

		public virtual event TransferHandler TransferStartedEx
		{
			add
			{
				lock(this)
				{
					if(value != null)
						started = (TransferHandler)Delegate.Combine(started, value);
				}
			}
			remove
			{
				lock(this)
				{
					if(value != null)
						started = (TransferHandler)Delegate.Remove(started, value);
				}
			}
		}

		public virtual event TransferHandler TransferCompleteEx
		{
			add
			{
				lock(this)
				{
					if(value != null)
						ended = (TransferHandler)Delegate.Combine(ended, value);
				}
			}
			remove
			{
				lock(this)
				{
					if(value != null)
						ended = (TransferHandler)Delegate.Remove(ended, value);
				}
			}
		}

		public virtual event BytesTransferredHandler BytesTransferred
		{
			add
			{
				lock(this)
				{
					if(value != null)
						monitor = (BytesTransferredHandler)Delegate.Combine(monitor, value);
				}
			}
			remove
			{
				lock(this)
				{
					if(value != null)
						monitor = (BytesTransferredHandler)Delegate.Remove(monitor, value);
				}
			}
		}

		public virtual event ParseHtmlLinkHandler ParseHtmlLink
		{
			add
			{
				lock(this)
				{
					if(value != null)
						htmlparser = (ParseHtmlLinkHandler)Delegate.Combine(htmlparser, value);
				}
			}
			remove
			{
				lock(this)
				{
					if(value != null)
						htmlparser = (ParseHtmlLinkHandler)Delegate.Remove(htmlparser, value);
				}
			}
		}

		protected virtual void OnTransferStartedEx(TransferEventArgs e)
		{
			if(started != null)
				started(this, e);
		}

		protected virtual void OnTransferCompleteEx(TransferEventArgs e)
		{
			if(ended != null)
				ended(this, e);
		}

		protected virtual void OnBytesTransferred(BytesTransferredEventArgs e)
		{
			if(monitor != null)
				monitor(this, e);
		}


		public uint GetLocalCRC(string path, long offset=0, int length=-1)
		{
			return new CRC32().CalculateCRC(path, offset, length);
		}

		public uint GetRemoteCRC(string path, long offset=0, int length=-1)
		{
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/**
		 * Connect to the remote host.
		 */
		public virtual void Connect()
		{
			CheckLicense();
			ConnectAfterLicenseCheck();
		}

		/// <summary>
		/// The part of Connect after the licence check.
		/// </summary>
		internal void ConnectAfterLicenseCheck()
		{
			// No connection is opened. This only resets cookies and the connected flag, and each
			// request connects on its own.
			cookies = null;
			connected = true;
		}

	    /**
	     * Test if connection still active.
	     *
	     * @return <code>true</code> if the client is connected.
	     */
	    public bool TestConnection()
	    {
	        return this.connected;
	    }

		/**
		 * Quit the ftp session.
		 */
		public void Quit()
		{
			connected = false;
			cookies = null;
		}
	
		/**
		 * Quit the ftp session.
		 */
		public void QuitImmediately()
		{
			connected = false;
			cookies = null;
		}

		/**
		 * Get the remote file and write it to the given stream.
		 *
		 * @param destStream stream to write to.
		 * @param remoteFile the remote file.
		 * @exception FTPException If an error occurs at the ftp protocol level.
		 * @exception IOException If a comms error occurs.
		 */
		public void Get(System.IO.Stream destStream, string remoteFile) 
		{
			log.Debug("Get(stream, " + remoteFile + ")"); 

			var clientEx 
				= CreateRequest(remoteFile);

			// The URI is recorded before the transfer starts, so it is set even when the transfer
			// fails. GetASCII for a local file later clears it to null.
			lastFileTransferred = clientEx.GetRequestUri();

			if (started != null)
				started(this, new TransferEventArgs(destStream, remoteFile, TransferDirection.DOWNLOAD, transferType));

			BeginTransfer();

			try
			{
				if (transferType == FTPTransferType.ASCII)
				{
					GetASCII(destStream, remoteFile, clientEx);
				}
				else
				{
					GetBinary(destStream, remoteFile, clientEx);
				}
			}
			catch(SystemException ex)
			{
				log.Error("SystemException in Get(Stream,string)", ex);
				throw;
			}
			
			if (ended != null)
				ended(this, new TransferEventArgs(destStream, remoteFile, TransferDirection.DOWNLOAD, transferType));
		}

		/**
		 * Get the remote file and write it to the given local file.
		 * @param localFile local file.
		 * @param remoteFile the remote file.
		 * @exception FTPException If an error occurs at the ftp protocol level.
		 * @exception IOException If a comms error occurs.
		 */
		public virtual void Get(string localPath, string remoteFile) 
		{
			log.Debug("Get(" + localPath + ", " + remoteFile + ")");

			var clientEx
				= CreateRequest(localPath, remoteFile);

			lastFileTransferred = clientEx.GetRequestUri();
		
			// When the local path is a directory, the remote name is appended to it. This happens
			// before TransferStartedEx, so handlers see the full path and may replace it.
			if(localPath != null && System.IO.Directory.Exists(localPath)) 
			{
				localPath = System.IO.Path.Combine(localPath, remoteFile);
				log.Debug("Setting local path to " + localPath);
			}
			
			if(started != null) 
			{
				TransferEventArgs e = new TransferEventArgs(localPath, remoteFile,
					TransferDirection.DOWNLOAD, this.transferType);
				this.started(this, e);
				// A TransferStartedEx handler can redirect the download by changing LocalFilePath.
				localPath = e.LocalFilePath;
			}

			BeginTransfer();

			try
			{
				if (transferType == FTPTransferType.ASCII)
				{
					GetASCII(localPath, remoteFile, clientEx);
				}
				else
				{
					GetBinary(localPath, remoteFile, clientEx);
				}
			}
			catch(System.IO.IOException ex)
			{
				log.Error("SystemException in Get(string,string)", ex);
				throw;
			}
			
			if(ended != null)
				ended(this, new TransferEventArgs(localPath, 
					remoteFile, TransferDirection.DOWNLOAD, transferType));
		}

		/**
		 * Reset transfer variables
		 */
		private void BeginTransfer() 
		{
			cancelTransfer = false;
		}

		/**
		 * Reset transfer variables
		 */
		private void EndTransfer() 
		{
			BeginTransfer();
		}

		internal virtual HttpRequest CreateRequest(string localFile, string remoteFile) 
		{
			return CreateRequest(remoteFile);
		}

		internal virtual HttpRequest CreateRequest(string remoteFile) 
		{
			// The licence is checked on every request this client builds until Connect has checked
			// it, so every transfer and HEAD or DELETE call fails if the check throws.
			if (!connected)
				CheckLicense();
			string url = "";

			// Absolute http and https URLs bypass the host, port and current directory entirely.
			// The scheme check is case sensitive.
			if (remoteFile.StartsWith("http:") || remoteFile.StartsWith("https:"))
			{
				url = remoteFile;
			}
			else
			{
				if (remoteHost.IndexOf("//") <= 0)
					url = "http://";

				url += remoteHost;

				// The port is added only when it differs from 80. This applies even to an https
				// host, whose default port is not 80.
				if (port != 80)
					url += ":" + port.ToString();

				// Path.Combine returns remoteFile alone when it is rooted, so "/x" ignores the
				// current directory. The backslashes it may insert on Windows are turned into
				// slashes on the next line.
				url += System.IO.Path.Combine(currentDirectory, remoteFile);

				url = url.Replace("\\", "/");
			}

			// Parameters are appended only for GET. The separator is "?" or "&" depending on
			// whether the URL already has a query.
			if (method == HttpMethod.GET && parameters.Count > 0)
			{
				if (url.IndexOf('?') < 0)
				{
					url += "?";
				} else
				{
					url += "&";
				}
				url += BuildQueryString(parameters);
			}

			log.Debug("Get: URL=" + url);
			return new FtpHttpTransport.HttpWebRequestAdapter(url, method, transferType,
				parameters, timeout, userAgent, username, password, 
				cookies, proxySettings);
		}

		/// <summary>
		/// Keys and values are joined without URL-encoding, so callers must pass values that are
		/// already encoded. An empty collection gives an empty string. For example, a=1 and b=2
		/// become "a=1&amp;b=2".
		/// </summary>
		internal static string BuildQueryString(NameValueCollection paras)
		{
			StringBuilder sb = new StringBuilder();
			var keys = paras.AllKeys;
			for (int i = 0; i < keys.Length; i++)
			{
				sb.Append(keys[i]).Append("=").Append(paras[keys[i]]);
				if (i + 1 < keys.Length)
					sb.Append("&");
			}
			return sb.ToString();
		}

		private void LogResponse(HttpResponseAdapter  cr)
		{
            if (cr != null)
                log.Debug("StatusCode=" + cr.GetStatusCode().ToString());
            else
                log.Debug("Null response");
        }

		/**
		 * Get the remote file and write it to the given local file, in ASCII form.
		 * @param localFile local file.
		 * @param remoteFile the remote file.
		 * @exception FTPException If an error occurs at the ftp protocol level.
		 * @exception IOException If a comms error occurs.
		 */
		private void GetASCII(string localPath, string remoteFile, HttpRequest clientEx) 
		{
			log.Debug("GetASCII(" + localPath + ", " + remoteFile + ")");

			System.IO.FileInfo file = new System.IO.FileInfo(localPath);

			System.IO.StreamWriter output = null;
			
			if(file.Exists)
			{
				if((file.Attributes & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly)
					throw new FTPException(localPath + " is readonly - cannot write");
				
				// An existing file is opened before the request is sent, and it is overwritten
				// (append is false). A missing file is created only after a successful response,
				// at the check further down. This way a failed request never creates an empty
				// file.
				output = dataEncoding == null 
						? new System.IO.StreamWriter(localPath)
						: new System.IO.StreamWriter(localPath, false, dataEncoding);
			}
			
			SystemException lastError = null;

			lastBytesTransferred = 0;
			// This nulls the URI that Get(string,string) has just recorded. After an ASCII file
			// download, LastFileTransferred is therefore null.
			lastFileTransferred = null;


			HttpResponseAdapter response = null;

			try
			{
				response = clientEx.GetResponse();

				LogResponse(response);

				if (response.GetStatusCode() != HttpStatusCode.OK)
				{
					throw new FTPException("Failed to retrieve file '" + remoteFile + "': "
						+ response.GetStatusDescription());
				}
			}
			catch (WebException ex)
			{
				LogResponse(response);
				log.Error(ex.Message, ex);
				if (output != null) output.Close();
				throw new FTPException(ex.Message, ex);
			}
			catch (Exception ex)
			{
				log.Error(ex.Message, ex);
				if (output != null) output.Close();
				throw new FTPException(ex.Message, ex);
			}

			// Cookies are replaced only when the server sends some, so cookies from an earlier
			// response carry into later requests.
			if (response.Cookies.Count > 0)
				cookies = response.Cookies;
			
			// The file is created only now, after the status check has passed, so a failed request
			// leaves no new local file behind.
			if (output == null)
				output = dataEncoding == null 
						? new System.IO.StreamWriter(localPath)
						: new System.IO.StreamWriter(localPath, false, dataEncoding);

			System.IO.StreamReader reader = null;

			try 
			{
				var responseStream = response.GetResponseStream();
				reader = dataEncoding == null
						? new System.IO.StreamReader(responseStream )
						: new System.IO.StreamReader(responseStream , dataEncoding);

				long bytesSinceProgress = 0;

				string line;
		
				if(throttler != null)
				{
					// The throttler measures from this point, using the cumulative byte count
					// passed to ThrottleTransfer.
					throttler.Reset();
				}
				// Cancel is checked after each line is read, so the last line read is discarded.
				// The completion event below is then skipped.
				while((line = ReadTextLine(reader)) != null && !cancelTransfer)
				{
					// Each line is counted as its length plus 2 for a CRLF ending, whatever ending
					// the server actually sent. WriteLine then uses the platform newline, so the
					// byte total is an estimate.
					lastBytesTransferred += line.Length + 2;
					bytesSinceProgress += line.Length + 2;

					output.WriteLine(line);

					if(!currentlyListing && throttler != null)
					{
						throttler.ThrottleTransfer(lastBytesTransferred);
					}

					// Progress fires once at least monitorInterval bytes have built up since the
					// last event. For example, with 4096 and 32700-byte chunks, an event fires
					// after every chunk.
					if((!currentlyListing || (currentlyListing && transferNotifyListings)) && monitor != null && !cancelTransfer && bytesSinceProgress >= monitorInterval)
					{
						monitor(this, new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, 0));
						bytesSinceProgress = 0;
					}
				}
			} 
			catch (SystemException e)
			{
				lastError = e;
			}

			try 
			{
				output.Close();
			} 
			catch (SystemException e) 
			{
				log.Warn("Caught exception closing output stream", e);
			}

			try 
			{
				if(reader != null)
				 reader.Close();
			} 
			catch (SystemException e) 
			{
				log.Warn("Caught exception closing data socket", e);
			}

			try 
			{
				response.Close();
			} 
			catch (SystemException e) 
			{
				log.Warn("Caught exception closing response", e);
			}

			if(lastError != null)
			{
				// On a read failure the partial local file is removed when DeleteOnFailure is set.
				// This happens after all streams are closed, so the file is not held open during
				// the delete.
				if(deleteOnFailure)file.Delete();
				
				log.Error("Caught exception", lastError);
				throw lastError;
			}

			// A final event reports the total unless the transfer was cancelled. Unlike the other
			// paths, this one ignores the listing flag.
			if(monitor != null && !cancelTransfer)
			 monitor(this, new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, 0));
		}

		/**
		 * Get the remote file and write it to the given stream, in ASCII form.
		 * @param destStream stream to write to.
		 * @param remoteFile the remote file.
		 * @exception FTPException If an error occurs at the ftp protocol level.
		 * @exception IOException If a comms error occurs.
		 */
		private void GetASCII(System.IO.Stream destStream, string remoteFile, HttpRequest clientEx) 
		{
			log.Debug("GetASCII(stream, " + remoteFile + ")");

			System.IO.StreamWriter output = dataEncoding == null 
				? new System.IO.StreamWriter(destStream)
				: new System.IO.StreamWriter(destStream, dataEncoding);
			System.IO.StreamReader input = null;

			HttpResponseAdapter response = null;
			try
			{
				response = clientEx.GetResponse();

				LogResponse(response);

				if (response.GetStatusCode() != HttpStatusCode.OK)
				{
					throw new FTPException("Failed to retrieve file '" + remoteFile + "': "
						+ response.GetStatusDescription());
				}
			}
			catch (WebException ex)
			{
				LogResponse(response);
				log.Error(ex.Message, ex);
				throw new FTPException(ex.Message, ex);
			}
			catch (Exception ex)
			{
				log.Error(ex.Message, ex);
				throw new FTPException(ex.Message, ex);
			}

			if (response.Cookies.Count > 0)
				cookies = response.Cookies;

			SystemException lastError = null;
			lastBytesTransferred = 0;

			try 
			{
				var responseStream = response.GetResponseStream();
				input = dataEncoding == null
						? new System.IO.StreamReader(responseStream)
						: new System.IO.StreamReader(responseStream, dataEncoding);

				long bytesSinceProgress = 0;

				string line;

				if(throttler != null)
				{
					throttler.Reset();
				}
				while((line = ReadTextLine(input)) != null && !cancelTransfer)
				{
					// The count is an estimate, as in the file overload: line length plus 2, per
					// line.
					lastBytesTransferred += line.Length + 2;
					bytesSinceProgress += line.Length + 2;

					output.WriteLine(line);

					if(!currentlyListing && throttler != null)
					{
						throttler.ThrottleTransfer(lastBytesTransferred);
					}

					if((!currentlyListing || (currentlyListing && transferNotifyListings)) && monitor != null && !cancelTransfer && bytesSinceProgress >= monitorInterval)
					{
						monitor(this, new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, 0));
						bytesSinceProgress = 0;
					}
				}
				output.Flush();
			} 
			catch (SystemException e)
			{
				lastError = e;
			}

			try 
			{
				// The caller's stream is closed only when CloseStreamsAfterTransfer is set. Either
				// way it has been flushed above, so nothing stays buffered in the writer.
				if(closeStreamsAfterTransfer) output.Close();
			} 
			catch (SystemException e) 
			{
				log.Warn("Caught exception closing output stream", e);
			}

			try 
			{
				if(input != null)input.Close();
			} 
			catch (SystemException e) 
			{
				log.Warn("Caught exception closing data socket", e);
			}

			try 
			{
				response.Close();
			} 
			catch (SystemException e) 
			{
				log.Warn("Caught exception closing response", e);
			}

			if(lastError != null)
			{
				log.Error("Caught exception", lastError);
				throw lastError;
			}

			if((!currentlyListing || (currentlyListing && transferNotifyListings)) && monitor != null && !cancelTransfer)
			 monitor(this, new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, 0));
		}
	
		/**
		 * Get the remote file and write it to the given local file, in binary form.
		 * @param localFile local file.
		 * @param remoteFile the remote file.
		 * @exception FTPException If an error occurs at the ftp protocol level.
		 * @exception IOException If a comms error occurs.
		 */
		private void GetBinary(string localPath, string remoteFile, HttpRequest clientEx) 
		{
			log.Debug("GetBinary(" + localPath + ", " + remoteFile + ")");
			
			System.IO.FileInfo file = new System.IO.FileInfo(localPath);
			// When resuming, the file is opened in Append mode so the ranged body is added after
			// the bytes already on disk. Otherwise Create truncates the file or makes a new one.
			System.IO.FileMode fileMode = resume ? System.IO.FileMode.Append : System.IO.FileMode.Create;

			System.IO.BufferedStream output = null;

			if (file.Exists)
			{
				if ((file.Attributes & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly)
					throw new FTPException(localPath + " is readonly - cannot write");

				if (resume)
				{
					// A marker already set by ResumeDownload takes priority over the local file
					// length. Only a zero marker is replaced by the size of the existing file. For
					// example, with a 10,000 byte partial file and no explicit offset, the request
					// asks for bytes from 10,000 on.
					if (_resumeMarker == 0)
						_resumeMarker = file.Length;
					else
						log.Debug("Resume marker already set explicitly: " + _resumeMarker.ToString());
				}
				else
					_resumeMarker = 0;

				log.Debug("Local file exists. ResumeMarker=" + _resumeMarker.ToString());

				output = new System.IO.BufferedStream(new System.IO.FileStream(localPath, fileMode));
			}
			
			if (resume && _resumeMarker > 0)
			{
				// The resume offset goes into the Range header whole, so offsets past 2 GB work too.
				long r = _resumeMarker;
				log.Debug("Adding range=" + r.ToString());
				clientEx.AddRange(r);
			}
			
			HttpResponseAdapter response = null;
			try
			{
				response = clientEx.GetResponse();

				LogResponse(response);

				// A status other than 200 fails only when resuming and the status is also not 206
				// Partial Content. A non-200 reply to a plain download is not rejected here, and
				// its body is written out as the file.
				if (response.GetStatusCode() != HttpStatusCode.OK)
				{
					if (response.GetStatusCode() != HttpStatusCode.PartialContent && resume)
					{
						throw new FTPException("Failed to retrieve file '" + remoteFile + "': "
							+ response.GetStatusDescription());
					}
				}
			}
			catch (WebException ex)
			{
				LogResponse(response);
				log.Error(ex.Message, ex);
				if (output != null) output.Close();
				throw new FTPException(ex.Message, ex);
			}
			catch (Exception ex)
			{
				log.Error(ex.Message, ex);
				if (output != null) output.Close();
				throw new FTPException(ex.Message, ex);
			}

			if (response.Cookies.Count > 0)
				cookies = response.Cookies;

			// A file that did not exist is created only after the response is accepted, so a
			// failed request does not leave an empty file.
			if (output == null)
				output = new System.IO.BufferedStream(new System.IO.FileStream(localPath, fileMode));

			System.IO.BufferedStream input = null;

			lastBytesTransferred = 0;
			SystemException lastError = null;

			try 
			{				
				var responseStream = response.GetResponseStream();
				input = new System.IO.BufferedStream(responseStream);

				long bytesSinceProgress = 0;
				// A single buffer of TransferBufferSize bytes is reused for every read.
				byte[] chunk = new byte[xferBufSize];
				int chunksize;

				if(throttler != null)
				{
					throttler.Reset();
				}
				// A cancel is checked only between chunks. A chunk already read is dropped rather
				// than written, and the loop ends as if the response had ended.
				while((chunksize = ReadBytes(input, chunk, xferBufSize)) > 0 
					&& !cancelTransfer)
				{
					output.Write(chunk, 0, chunksize);

					lastBytesTransferred += chunksize;
					bytesSinceProgress += chunksize;

					if(!currentlyListing && throttler != null)
					{
						throttler.ThrottleTransfer(lastBytesTransferred);
					}

					if((!currentlyListing || (currentlyListing && transferNotifyListings)) && monitor != null && !cancelTransfer && bytesSinceProgress >= monitorInterval)
					{
						monitor(this, new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, _resumeMarker));
						bytesSinceProgress = 0;
					}
				}
			}
			catch (SystemException e)
			{
				lastError = e;
			}
			finally
			{
				// The resume flag and marker are cleared in finally, on success and on failure
				// alike. A resume therefore applies to exactly one binary download, and the next
				// call starts from zero unless Resume is called again.
				resume = false;
				_resumeMarker = 0;

				try 
				{
					output.Close();
				} 
				catch (SystemException e) 
				{
					log.Warn("Caught exception closing output stream", e);
				}

				try 
				{
					if(input != null)input.Close();
				} 
				catch (SystemException e) 
				{
					log.Warn("Caught exception closing data socket", e);
				}

				try 
				{
					response.Close();
				} 
				catch (SystemException e) 
				{
					log.Warn("Caught exception closing response", e);
				}

				if(lastError != null)
				{
					// The partial file is deleted only after the output stream has been closed.
					// When resuming, this also removes the bytes that were on disk before this
					// download began.
					if(deleteOnFailure)file.Delete();

					log.Error("Caught exception", lastError);
					throw lastError;
				}

				if((!currentlyListing || (currentlyListing && transferNotifyListings)) && monitor != null && !cancelTransfer)
					monitor(this, new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, _resumeMarker));

				log.Debug("Transferred " + lastBytesTransferred.ToString() + " bytes from remote host");
			}
		}

		/**
		 * Get the remote file and write it to the given stream, in binary form.
		 * @param destStream stream to write to.
		 * @param remoteFile the remote file.
		 * @exception FTPException If an error occurs at the ftp protocol level.
		 * @exception IOException If a comms error occurs.
		 */
		private void GetBinary(System.IO.Stream destStream, string remoteFile, HttpRequest clientEx) 
		{
			log.Debug("GetBinary(stream, " + remoteFile + ")");

			if (resume && _resumeMarker > 0)
			{
				long r = _resumeMarker;
				log.Debug("Adding range=" + r.ToString());
				clientEx.AddRange(r);
			}
			
			HttpResponseAdapter response = null;
			try
			{
				response = clientEx.GetResponse();

				LogResponse(response);

				if (response.GetStatusCode() != HttpStatusCode.OK)
				{
					if (response.GetStatusCode() != HttpStatusCode.PartialContent && resume)
					{
						throw new FTPException("Failed to retrieve file '" + remoteFile + "': "
							+ response.GetStatusDescription());
					}
				}
			}
			catch (WebException ex)
			{
				LogResponse(response);
				log.Error(ex.Message, ex);
				throw new FTPException(ex.Message, ex);
			}
			catch (Exception ex)
			{
				log.Error(ex.Message, ex);
				throw new FTPException(ex.Message, ex);
			}

			if (response.Cookies.Count > 0)
				cookies = response.Cookies;

			System.IO.BufferedStream output = new System.IO.BufferedStream(destStream);
			System.IO.BufferedStream input = null;

			lastBytesTransferred = 0;
			SystemException lastError = null;

			try 
			{		
				var responseStream = response.GetResponseStream();
				input = new System.IO.BufferedStream(responseStream);

				long bytesSinceProgress = 0;
				byte[] chunk = new byte[xferBufSize];
				int chunksize;

				if(throttler != null)
				{
					throttler.Reset();
				}
				while((chunksize = ReadBytes(input, chunk, xferBufSize)) > 0 
					&& !cancelTransfer)
				{
					output.Write(chunk, 0, chunksize);

					lastBytesTransferred += chunksize;
					bytesSinceProgress += chunksize;
				
					if(!currentlyListing && throttler != null)
					{
						throttler.ThrottleTransfer(lastBytesTransferred);
					}

					if((!currentlyListing || (currentlyListing && transferNotifyListings)) && monitor != null && !cancelTransfer && bytesSinceProgress >= monitorInterval)
					{
						monitor(this, new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, _resumeMarker));
						bytesSinceProgress = 0;
					}
				}
				output.Flush();
			}
			catch (SystemException e)
			{
				lastError = e;
			}
			finally
			{
				// The resume state is cleared here as in the file overload, so the next stream
				// download does not reuse this offset.
				resume = false;
				_resumeMarker = 0;

				try 
				{
					// Closing the BufferedStream also closes destStream. When streams stay open,
					// the explicit Flush above is what pushes the data out.
					if(closeStreamsAfterTransfer) output.Close();
				} 
				catch (SystemException e) 
				{
					log.Warn("Caught exception closing output stream", e);
				}

				try 
				{
					if(input != null)input.Close();
				} 
				catch (SystemException e) 
				{
					log.Warn("Caught exception closing data socket", e);
				}

				try 
				{
					response.Close();
				} 
				catch (SystemException e) 
				{
					log.Warn("Caught exception closing response", e);
				}

				if(lastError != null)
				{
					log.Error("Caught exception", lastError);
					throw lastError;
				}
					
				if((!currentlyListing || (currentlyListing && transferNotifyListings)) && monitor != null && !cancelTransfer)
					monitor(this, new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, _resumeMarker));

				log.Debug("Transferred " + lastBytesTransferred.ToString() 
					+ " bytes from remote host");
			}
		}

		/**
		 * Download a remote file as a byte array
		 * @return the byte array containing the remote file's data
		 * @param remoteFile the remote file.
		 * @exception FTPException If an error occurs at the ftp protocol level.
		 * @exception IOException If a comms error occurs.
		 */
		public byte[] Get(string remoteFile) 
		{
			log.Debug("Get(" + remoteFile + ")");
			using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
			{
				// The MemoryStream is closed by GetBinary or GetASCII when
				// CloseStreamsAfterTransfer is true. ToArray still works on a closed MemoryStream.
				Get(ms, remoteFile);
				return ms.ToArray();
			}
		}

		internal virtual int ReadBytes(Stream input, byte[] chunk, int chunksize)
		{
			return input.Read(chunk, 0, chunksize);
		}

		internal virtual int CharRead(StreamReader input)
		{
			return input.Read();
		}

		internal virtual string ReadTextLine(System.IO.StreamReader input)
		{
			return input.ReadLine();
		}

		/**
		 * Put the bytes specified to the remote file. This method will write
		 * the specified bytes to the remote file 
		 * @param bytes the bytes to write remotely as a file 
		 * @param remoteFile the remote file to write 
		 * @throws FTPException if an ftp protocol error occurs
		 * @throws IOException if a comms problem occurs
		 */
		public void Put(byte[] bytes, string remoteFile) 
		{
	        Put(bytes, remoteFile, false);
		}

		/**
		 * Similar to the put(byte[], string), this method allows you
		 * to specify whether the bytes will append the remoteFile.
		 */
		public virtual void Put(byte[] bytes, string remoteFile, bool append) 
		{
	        // The MemoryStream wraps the caller's array without copying it. The append flag is not
	        // passed on to the stream upload, which always issues a PUT.
	        System.IO.MemoryStream input = new System.IO.MemoryStream(bytes);
	        Put(input, remoteFile, append);
	        input.Close();
		}

		/**
		 * Put the local file to the remote file 
		 *
		 * @param localFile the local file to send
		 * @param remoteFile the remote file
		 * @exception FTPException If an error occurs at the ftp protocol level.
		 * @exception IOException If a comms error occurs.
		 */
		public void Put(string localPath, string remoteFile) 
		{
			Put(localPath, remoteFile, false);
		}

		/**
		 * Similar to the put(string, string) method, this method allows
		 * you to specify whether the localFile will be appended to the remoteFile.
		 */
		public virtual void Put(string localPath, string remoteFile, bool append) 
		{
			log.Debug("Put(" + localPath + ", " + remoteFile + "," + append.ToString() + ")");

			var clientEx 
				= CreateRequest(localPath, remoteFile);

			clientEx.SetMethod("PUT");

			lastFileTransferred = clientEx.GetRequestUri();
		
			if(localPath != null && System.IO.Directory.Exists(localPath)) 
			{
				localPath = System.IO.Path.Combine(localPath, remoteFile);
				log.Debug("Setting local path to " + localPath);
			}
			
			if(started != null) 
			{
				TransferEventArgs e = new TransferEventArgs(localPath, remoteFile,
					TransferDirection.UPLOAD, this.transferType);
				this.started(this, e);
				// A handler can substitute the source file through LocalFilePath before it is
				// opened.
				localPath = e.LocalFilePath;
			}

			// This clears any cancel request left over from a previous transfer, the same as
			// BeginTransfer does.
			EndTransfer();
		
			try
			{
				if (transferType == FTPTransferType.ASCII)
				{
					PutASCII(localPath, remoteFile, clientEx);
				}
				else
				{
					PutBinary(localPath, remoteFile, clientEx);
				}
			}
			catch(System.IO.IOException ex)
			{
				log.Error("SystemException in Put(string,string)", ex);
				throw;
			}

			if(ended != null)
				ended(this, new TransferEventArgs(localPath, remoteFile,
					TransferDirection.UPLOAD, this.transferType));
		}

		/**
		 * Put the bytes specified to the remote file. This method will write
		 * the bytes in the stream to the remote file. The input stream is not not closed.
		 * @param localFile the local file to send
		 * @param remoteFile the remote file
		 * @exception FTPException If an error occurs at the ftp protocol level.
		 * @exception IOException If a comms error occurs.
		 */
		public long Put(System.IO.Stream srcStream, string remoteFile) 
		{
			return Put(srcStream, remoteFile, false);
		}

		/**
		 * Similar to put(java.io.InputStream, string), this method allows
		 * you to specify whether localFile will be appended to remoteFile.
		 * On success, returns the number of bytes read. 
		 */
		public virtual long Put(System.IO.Stream srcStream, string remoteFile, bool append) 
		{
			// This overload does not record LastFileTransferred.
			var clientEx 
				= CreateRequest(remoteFile);

			clientEx.SetMethod("PUT");

			if(started != null) 
			{
				TransferEventArgs e = new TransferEventArgs(srcStream, remoteFile,
					TransferDirection.UPLOAD, this.transferType);
				this.started(this, e);
			}

			EndTransfer();

			try
			{
				if (transferType == FTPTransferType.ASCII)
				{
					PutASCII(srcStream, remoteFile, clientEx, false);
				}
				else
				{
					PutBinary(srcStream, remoteFile, clientEx, false);
				}
			}
			catch(System.IO.IOException ex)
			{
				log.Error("SystemException in Put(string,string)", ex);
				throw;
			}

			if(ended != null)
				ended(this, new TransferEventArgs(srcStream, 
					remoteFile, TransferDirection.UPLOAD, this.transferType));

			// This is the byte count sent, including when the transfer was cancelled part way.
			return lastBytesTransferred;
		}

		/// <summary>
		/// 201 (a new file), 200 and 204 (a replaced file) count as a successful upload.
		/// </summary>
		private static bool UploadAccepted(HttpStatusCode status)
		{
			return status == HttpStatusCode.Created || status == HttpStatusCode.OK || status == HttpStatusCode.NoContent;
		}

		/**
		 * Send the local file to the remote file, in ASCII.
		 * 
		 * @param localFile the local file.
		 * @param remoteFile the remote file.
		 * @exception FTPException If an error occurs at the ftp protocol level.
		 * @exception IOException If a comms error occurs. 
		 */
		private void PutASCII(string localPath, string remoteFile, HttpRequest clientEx) 
		{
			log.Debug("PutASCII(" + localPath + ", " + remoteFile + ")");

			System.IO.Stream input = null;
			try 
			{
				input = new System.IO.FileStream(localPath, 
					System.IO.FileMode.Open,
					System.IO.FileAccess.Read,
					System.IO.FileShare.Read);
			} 
			catch(Exception ex) 
			{
				string msg = "Failed to open file '" + localPath + "'";
				log.Error(msg, ex);
				throw new FTPException(msg);
			}

			PutASCII(input, remoteFile, clientEx, true);
		}

		private void PutASCII(Stream input, string remoteFile, HttpRequest clientEx,
			bool closeInputStream) 
		{
			StreamReader reader = null;

			StreamWriter writer = null;
			Exception lastError = null;

			lastBytesTransferred = 0;

			try 
			{
				reader = dataEncoding == null 
					? new System.IO.StreamReader(input)
					: new System.IO.StreamReader(input, dataEncoding);

				writer = dataEncoding == null 
					? new System.IO.StreamWriter(clientEx.GetRequestStream())
					: new System.IO.StreamWriter(clientEx.GetRequestStream(), dataEncoding);

				long bytesSinceProgress = 0;

				string line;

				if(throttler != null)
				{
					throttler.Reset();
				}
				while((line = reader.ReadLine()) != null 
					&& !cancelTransfer) 
				{
					// The count adds 2 per line for the CRLF written below. It counts characters
					// rather than encoded bytes, so with a multi-byte encoding it can differ from
					// the bytes actually sent. For example, a 10-character line counts as 12.
					lastBytesTransferred += line.Length + 2;
					bytesSinceProgress += line.Length + 2;

					writer.Write(line);
					writer.Write("\r\n");
				
					if(throttler != null)
					{
						throttler.ThrottleTransfer(lastBytesTransferred);
					}

					if(monitor != null && !cancelTransfer && bytesSinceProgress >= monitorInterval)
					{
						monitor(this, new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, 0));
						bytesSinceProgress = 0;
					}
				}
			} 
			catch(Exception e) 
			{
				log.Error("Caught exception " + e.Message);
				lastError = e;
			} 
			finally 
			{
				try 
				 {
					 // Streams this class opened itself (closeInputStream) are always closed. A
					 // caller's stream is closed only if CloseStreamsAfterTransfer is set.
					 if (closeInputStream || closeStreamsAfterTransfer)
					 {
						 log.Debug("Closing source stream");
						 input.Close();
						 if(reader != null)reader.Close();
					 }
				 } 
				 catch (SystemException e) 
				 {
					 log.Warn("Caught exception closing stream", e);
				 }

				try 
				{
					if(writer != null)writer.Flush();
				} 
				catch (SystemException e) 
				{
					log.Warn("Caught exception flushing output-stream", e);
				}

				try 
				 {
					 if(writer != null)writer.Close();
				 } 
				 catch (SystemException e) 
				 {
					 log.Warn("Caught exception closing output-stream", e);
				 }

				 if (lastError != null) 
				 {
					log.Error("Caught exception", lastError);
					throw lastError;
				 }

				 if(monitor != null && !cancelTransfer)
					 monitor(this, new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, 0));
			}

			// The response is requested only after the request stream has been written and closed.
			// The server's status is not known until the whole body has been sent.
			HttpResponseAdapter response = null;
			try
			{
				response = clientEx.GetResponse();

				LogResponse(response);

				if (!UploadAccepted(response.GetStatusCode()))
				{
					throw new FTPException("Failed to upload file '" + remoteFile + "': "
						+ response.GetStatusDescription());
				}
			}
			catch (WebException ex)
			{
				LogResponse(response);
				log.Error(ex.Message, ex);
				throw new FTPException(ex.Message, ex);
			}
			catch (Exception ex)
			{
				log.Error(ex.Message, ex);
				throw new FTPException(ex.Message, ex);
			}

			if (response.Cookies.Count > 0)
				cookies = response.Cookies;
		}


		/**
		 * Send the local file to the remote file, in binary form.
		 * 
		 * @param localFile the local file.
		 * @param remoteFile the remote file.
		 * @exception FTPException If an error occurs at the ftp protocol level.
		 * @exception IOException If a comms error occurs. 
		 */
		private void PutBinary(string localPath, string remoteFile, HttpRequest clientEx) 
		{
			log.Debug("PutBinary(" + localPath + ", " + remoteFile + ")");

			System.IO.Stream input = null;
			try 
			{
				input = new System.IO.FileStream(localPath, 
					System.IO.FileMode.Open,
					System.IO.FileAccess.Read,
					System.IO.FileShare.Read);
			} 
			catch(Exception ex) 
			{
				string msg = "Failed to open file '" + localPath + "'";
				log.Error(msg, ex);
				throw new FTPException(msg);
			}

			PutBinary(input, remoteFile, clientEx, true);
		}
	
		private void PutBinary(Stream body, string remoteFile, HttpRequest clientEx,
			bool closeInputStream) 
		{
			// The content length is taken from the whole source stream before any bytes are sent.
			// The source must therefore support Length, and it should be positioned at its start,
			// or the declared length will not match the bytes written.
			clientEx.SetContentLength(body.Length);

			BufferedStream input = null;

			BufferedStream request = null;

			Exception lastError = null;

			lastBytesTransferred = 0;
			
			try 
			{

				input = new BufferedStream(body);
				request = new BufferedStream(clientEx.GetRequestStream());
	
				byte[] chunk = new byte[xferBufSize];
				long bytesSinceProgress = 0;
				int chunksize = 0;

				if(throttler != null)
				{
					throttler.Reset();
				}
				while((chunksize = input.Read(chunk, 0, chunk.Length)) > 0
					&& !cancelTransfer)
				{
					request.Write(chunk, 0, chunksize);

					lastBytesTransferred += chunksize;
					bytesSinceProgress += chunksize;

					if(throttler != null)
					{
						throttler.ThrottleTransfer(lastBytesTransferred);
					}

					if(monitor != null && !cancelTransfer 
						&& bytesSinceProgress >= monitorInterval)
					{
						monitor(this, new BytesTransferredEventArgs(remoteFile, 
							lastBytesTransferred, _resumeMarker));
						bytesSinceProgress = 0;
					}
				}
			} 
			catch(Exception e) 
			{
				log.Error("Caught exception " + e.Message);
				lastError = e;
			}
			finally 
			{
				// The upload also clears the resume state, so a Resume call made before an upload
				// never carries over to a later download.
				resume = false;
				_resumeMarker = 0;
			

				try 
				{
					// Closing the BufferedStream also closes the wrapped source stream.
					if (closeInputStream || closeStreamsAfterTransfer)
					{
						log.Debug("Closing source stream");
						if(input != null)input.Close();
					}
				} 
				catch (SystemException e) 
				{
					log.Warn("Caught exception closing stream", e);
				}

				try 
				{
					if(request != null)request.Flush();
				} 
				catch (SystemException e) 
				{
					log.Warn("Caught exception flushing output-stream", e);
				}

				try 
				{
					if(request != null)request.Close();
				} 
				catch (SystemException e) 
				{
					log.Warn("Caught exception closing output-stream", e);
				}

				if (lastError != null) 
				{
					log.Error("Caught exception", lastError);
					throw lastError;
				}

				if(monitor != null && !cancelTransfer)
					monitor(this, new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, _resumeMarker));

				log.Debug("Transferred " + lastBytesTransferred.ToString() 
					+ " bytes to remote host");
			}

			// The body is fully written and the request stream closed before the response is read,
			// so upload errors from the server surface only at this point.
			HttpResponseAdapter response = null;
			try
			{
				response = clientEx.GetResponse();

				LogResponse(response);

				if (!UploadAccepted(response.GetStatusCode()))
				{
					throw new FTPException("Failed to upload file '" + remoteFile + "': "
						+ response.GetStatusDescription());
				}
			}
			catch (WebException ex)
			{
				LogResponse(response);
				log.Error(ex.Message, ex);
				throw new FTPException(ex.Message, ex);
			}
			catch (Exception ex)
			{
				log.Error(ex.Message, ex);
				throw new FTPException(ex.Message, ex);
			}

			if (response.Cookies.Count > 0)
				cookies = response.Cookies;
		}

		/**
		 * Change to the parent directory of the current remote directory.
		 */
		public void CdUp() 
		{
			if (currentDirectory != "/") 
			{
				// Trailing slashes are removed before the last segment is cut. For example,
				// "/a/b/" becomes "/a".
				currentDirectory = currentDirectory.TrimEnd(new char[] { '/' });
				int i = currentDirectory.LastIndexOf('/');
				if (i >= 0) currentDirectory = i > 0 ? currentDirectory.Substring(0, i) : "/";
			}

		}

		/**
		 * Change to the given directory.
		 *
		 * @param dir The directory to change to.
		 * @exception ArgumentException If the argument is <CODE>null</CODE>.
		 */
		public virtual void ChDir(string dir)
		{
			if (dir == null) throw new ArgumentNullException("dir");
			
			log.Debug("CurrentDir=" + currentDirectory + "; ChangeDir=" + dir);

			if (dir == "..")
			{
				CdUp();
			}
			else
			{
				// Values starting with "http:", "https" or "/" replace the current directory
				// outright. Anything else is resolved against it.
				if (dir.StartsWith("http:") || dir.StartsWith("/") || dir.StartsWith("https"))
				{
					currentDirectory = dir;
				}
				else
				{
					if (currentDirectory.EndsWith("/"))
						currentDirectory += dir;
					else
					{
						// When the current path does not end in "/" and looks like a page or an
						// absolute URL, its last segment is dropped before dir is appended. This
						// treats the path like a browser resolving a relative link.
						if (IsDirectory(currentDirectory))
						{
							// Current - last resource part
							int n = currentDirectory.LastIndexOf('/');
							if (n >= 0)
								currentDirectory = currentDirectory.Substring(0, n);
						}

						currentDirectory = currentDirectory + "/" + dir;
					}
				}
			}
		}

		/**
		 * Return an array of strings containing the link targets found in the
		 * current working directory. If there are none, the array will have zero length.
		 * @exception FTPException If an error occurs while listing the current working
		 * directory.
		 * @exception IOException If a comms error occurs.
		 */
		public string[] Dir() 
		{
			return Dir(null);
		}

		/**
		 * Return an array of strings containing the names of the files
		 * in the given remote directory. If no files exist in the
		 * remote directory, an empty array will be returned.
		 */
		public string[] Dir(string dirname, bool full)
		{
			return Dir(dirname);
		}

		/**
		 * Return an array of strings containing the names of the files.
		 * @exception FTPException If an error occurs.
		 * @exception IOException If a comms error occurs.
		 */
		public virtual string[] Dir(string dirname) 
		{
			if (dirname == null)
				dirname = "";

			// Listings are always fetched in binary mode and decoded with DataEncoding below,
			// whatever TransferType the caller set. The saved type is put back afterwards.
			FTPTransferType sav = transferType;

			transferType = FTPTransferType.BINARY;

			byte[] bytes = null;

			try
			{
				// The listing flag suppresses throttling and progress events inside the download,
				// unless TransferNotifyListings is set. It is cleared in finally so a failed
				// listing does not silence later transfers.
				currentlyListing = true;
				bytes = Get(System.IO.Path.Combine(currentDirectory, dirname));
			}
			finally
			{
				currentlyListing = false;
			}

			// The transfer type is restored only when Get returns normally. If Get throws, the
			// client stays in BINARY mode.
			transferType = sav;

			// DataEncoding is used without a null check here. A null encoding, which the transfer
			// methods allow, makes this line throw.
			string directoryHTML = dataEncoding.GetString(bytes, 0, bytes.Length);

			// The regex is lazy and runs without the Singleline option, so an anchor tag split
			// across lines is not matched. Only quoted href values are captured.
			MatchCollection matches = pattern.Matches(directoryHTML);
			string[] fileList = new string[matches.Count];

			int matchCount = 0;
			foreach (Match match in matches)
			{
				string url = match.Groups["url"].Value;
				fileList[matchCount++] = url;
			}

			return fileList;
		}

		/**
		 * Return an array of FTPFiles listing files in the given directory.
		 * Each FTPFile contains the name of a file in the directory. If
		 * the directory is empty, the array will have zero length.
		 * @exception FTPException If an error occurs while listing the
		 * directory.
		 * @exception IOException If a comms error occurs.
		 */
		public virtual FTPFile[] DirDetails(string dirname)
		{
			FTPTransferType sav = transferType;

			transferType = FTPTransferType.BINARY;
			byte[] bytes
				= Get(System.IO.Path.Combine(currentDirectory, dirname));

			// As in Dir, the transfer type is not restored if Get throws. This overload also does
			// not set currentlyListing, so throttling and progress events apply to it.
			transferType = sav;

			string directoryHTML = dataEncoding.GetString(bytes, 0, bytes.Length);

			MatchCollection matches = pattern.Matches(directoryHTML);
			FTPFile[] fileList = new FTPFile[matches.Count];

			int matchCount = 0;
			foreach (Match match in matches)
			{
				string url = match.Groups["url"].Value;
				string displayName = match.Groups["name"].Value;

				bool isDir = false;
				isDir = IsDirectory(url);

				// HTML listings carry no size or date, so each entry gets size 0 and DateTime tick
				// 0. The ParseHtmlLink handlers below may fill these in.
				FTPFile file = new FTPFile(url, 0L, isDir, new DateTime(0));
				fileList[matchCount++] = file;

				// Handlers get the FTPFile that is already stored in the result array, so any
				// changes they make to it appear in the returned list.
				if (htmlparser != null)
				{
					ParseHtmlLinkEventArgs pe
						= new ParseHtmlLinkEventArgs(file, url, displayName);
					htmlparser(this, pe);
				}
			}

			return fileList;
		}

		public virtual FTPFile[] DirDetails(string directory, bool includeSubdirectories)
		{
			// Recursive listing is delegated to the bulk helper, which calls back into this
			// client.
			if (includeSubdirectories)
				return helper.DirDetails(directory);
			else
				return DirDetails(directory);
		}

		public virtual FTPFile[] DirDetails(string dirname, FTPFileCallback dirListCallback)
		{
			throw new NotSupportedException();
		}

		private bool IsDirectory(string url)
		{
			// A trailing slash marks a directory. Any other URL is judged by IsDirectoryByName.
			if (url.EndsWith("/"))
				return true;

			return IsDirectoryByName(url);
		}

		private bool IsDirectoryByName(string url)
		{
			url = url.ToLower();

			// Absolute links are treated as directories, so DirDetails never reports them as plain
			// files.
			if (url.StartsWith("http:") || url.StartsWith("https:"))
				return true;

			string baseUrl
				= url;

			// Only the last path segment is examined, unless the slash is the final character. For
			// example, "a/b/page.php" is examined as "page.php".
			int i = url.LastIndexOf('/');
			if (i >= 0 && i + 1 < url.Length)
				baseUrl = url.Substring(i + 1);

			// Pages that produce HTML, such as .html, .php or .aspx, count as browsable
			// "directories". The check is a substring test, so ".pl" also matches names such as
			// "x.plan", and ".htm" also covers ".html".
			if ((baseUrl.IndexOf(".html") >= 0)
				|| (baseUrl.IndexOf(".htm") >= 0)
				|| (baseUrl.IndexOf(".shtml") >= 0)
				|| (baseUrl.IndexOf(".php") >= 0)
				|| (baseUrl.IndexOf(".asp") >= 0)
				|| (baseUrl.IndexOf(".aspx") >= 0)
				|| (baseUrl.IndexOf(".pl") >= 0)
				|| (baseUrl.IndexOf(".jsp") >= 0))
				return true;

			return false;
		}

		/**
		 * Return an array of FTPFiles listing files in the current working directory.
		 * Each FTPFile contains the name of a file in the current working directory. If
		 * the current working directory is empty, the array will have zero length.
		 * @exception FTPException If an error occurs while listing the current working
		 * directory.
		 * @exception IOException If a comms error occurs.
		 */
		public FTPFile[] DirDetails() 
		{
			return DirDetails("");
		}

		/**
		 * Making directories is not supported.
		 */
		public void MkDir(string dir) 
		{
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/**
		 *  Get the present working directory.
		 */
		public string Pwd() 
		{
			return currentDirectory;
		}

		/**
		 * Removing directories is not supported.
		 */
		public void RmDir(string dir) 
		{
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/**
		 * Does remote file exist? Check for existnce of a remote file 
		 * @return boolean <code>true</code> if exists, <code>false</code> if not 
		 * @param remoteFile The remote file to check 
		 * @throws FTPException if the request failed for another reason
		 */
		public bool Exists(string remoteFile) 
		{
			var clientEx 
				= CreateRequest(remoteFile);

			clientEx.SetMethod("HEAD");

			HttpResponseAdapter response = null;

			try
			{
				response = clientEx.GetResponse();

				LogResponse(response);

				if (response.GetStatusCode() == HttpStatusCode.OK)
					return true;
				else
					return false;
			}
			catch (WebException ex)
			{
				// A failure with no HTTP response, such as a DNS or connection error, is raised as
				// an FTPException.
				if (ex.Response == null)
					throw new FTPException(ex.Message, ex);
				response = new FtpHttpResponses.HttpWebResponseAdapter((HttpWebResponse)ex.Response);

				LogResponse(response);
				// A 404, 301 or 410 reply means the file does not exist. Any other error status is
				// raised as an FTPException.
				if (response.GetStatusCode() == HttpStatusCode.NotFound ||
					response.GetStatusCode() == HttpStatusCode.Moved ||
					response.GetStatusCode() == HttpStatusCode.Gone)
				{
					return false;
				} else
				{
					log.Error(ex.Message, ex);
					throw new FTPException(ex.Message, ex);
				}
			}
			catch(Exception ex) 
			{
				log.Error(ex.Message, ex);
				throw new FTPException(ex.Message, ex);
			}
			finally
			{
				if (response != null)
				{
					response.Close();
				}
			}
		}

		/**
		 * Delete a remote file using the HTTP DELETE method
		 *
		 * @param remoteFile the remote file to delete
		 * @throws FTPException if the deletion fails
		 */
		public virtual void Delete(string remoteFile) 
		{
			var clientEx 
				= CreateRequest(remoteFile);

			clientEx.SetMethod("DELETE");

			HttpResponseAdapter response = null;

			try
			{
				response = clientEx.GetResponse();

				LogResponse(response);

				// 200, 202 and 204 count as a successful delete.
				if (response.GetStatusCode() != HttpStatusCode.OK && response.GetStatusCode() != HttpStatusCode.Accepted
					&& response.GetStatusCode() != HttpStatusCode.NoContent)
					throw new FTPException("Failed to delete file");
			}
			catch (WebException ex)
			{
				// Timeouts and connection failures carry no response, so the adapter is created
				// only when one exists.
				if (ex.Response != null)
					response = new FtpHttpResponses.HttpWebResponseAdapter((HttpWebResponse)ex.Response);

				LogResponse(response);
				log.Error(ex.Message, ex);
				throw new FTPException(ex.Message, ex);
			}
			catch (Exception ex)
			{
				log.Error(ex.Message, ex);
				throw new FTPException(ex.Message, ex);
			}
			finally
			{
				if (response != null)
				{
					response.Close();
				}
			}
		}

		/**
		 * Reads the remote file modification time 
		 * @param remoteFile 
		 * @throws FTPException 
		 */
		public virtual DateTime ModTime(string remoteFile) 
		{
			var clientEx 
				= CreateRequest(remoteFile);

			clientEx.SetMethod("HEAD");

			HttpResponseAdapter response = null;
			
			try
			{
				response = clientEx.GetResponse();

				LogResponse(response);

				if (response.GetStatusCode() != HttpStatusCode.OK)
					throw new FTPException("File not found '" + remoteFile + "': "
						+ response.GetStatusDescription());

				DateTime result = response.GetLastModified();
				return result;
			}
			catch (WebException ex)
			{
				LogResponse(response);
				log.Error(ex.Message, ex);
				throw new FTPException(ex.Message, ex);
			}
			catch (Exception ex)
			{
				log.Error(ex.Message, ex);
				throw new FTPException(ex.Message, ex);
			}
			finally
			{
				if (response != null)
				{
					response.Close();
				}
			}
		}

		/**
		 *  Setting the modification time is not supported.
		 */
		public void SetModTime(string remoteFile, DateTime modTime) 
		{
			throw new NotSupportedException("This operation is not currently supported.");
		}


		/**
		 * Renaming remote files is not supported.
		 */
		public virtual void Rename(string from, string to)
		{
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/**
		 * Get remote file's length, using the HTTP HEAD method.
		 *
		 * @param remoteFile the remote file 
		 * @throws FTPException If the file is not found or the request fails
		 * @return the size of the file
		 */
		public virtual long Size(string remoteFile) 
		{
			var clientEx
				= CreateRequest(remoteFile);

			clientEx.SetMethod("HEAD");

			HttpResponseAdapter response = null;

			try
			{
				response = clientEx.GetResponse();

				LogResponse(response);

				if (response.GetStatusCode() != HttpStatusCode.OK)
					throw new FTPException("File not found '" + remoteFile + "': "
						+ response.GetStatusDescription());

				return response.GetContentLength();
			}
			catch (WebException ex)
			{
				LogResponse(response);
				log.Error(ex.Message, ex);
				throw new FTPException(ex.Message, ex);
			}
			catch (Exception ex)
			{
				log.Error(ex.Message, ex);
				throw new FTPException(ex.Message, ex);
			}
			finally
			{
				if (response != null)
				{
					response.Close();
				}
			}
		}

		/**
		 * <p>Cancel an ongoing data transfer</p>.
		 * <p>
		 * Setting this flag true will stop the read/write loop in the 
		 * transport.
		 * </p>
		 */
		public virtual void CancelTransfer() 
		{
			cancelTransfer = true;
		}

		/**
		 * Resume the next binary download, continuing from where it got to previously.
		 */
		public virtual void Resume()
		{
			// Resume relies on byte offsets, which the line-based ASCII path cannot honour.
			if (transferType.Equals(FTPTransferType.ASCII))
				throw new FTPException("Resume only supported for BINARY transfers");

			resume = true;
		}

		/**
		 * Resume a download from a specific past offset. An alternative to {@link Resume()}.
		 * @param offset The offset in the remote file from where to resume.
		 */
		public void ResumeDownload(long offset)
		{
			// Resume is called first so that ASCII mode is rejected before the offset is
			// validated. A negative offset still leaves the resume flag set.
			Resume();

			if (offset < 0)
				throw new FTPException("Offset must be >= 0");

			// A nonzero marker takes priority over the local file length in GetBinary. An offset
			// of 0 means the file length is used instead.
			_resumeMarker = offset;
		}

		/**
		 * Cancel the resume that was set for the next transfer.
		 */
		public virtual void CancelResume()
		{
			// Only the flag is cleared. A marker set by ResumeDownload stays until the next binary
			// transfer resets it.
			resume = false;
		}

		public int CountBeforeSleep
		{
			get
			{
				return helper.CountBeforeSleep;
			}
			set
			{
				helper.CountBeforeSleep = value;
			}
		}

		public bool SleepEnabled
		{
			get
			{
				return helper.SleepEnabled;
			}
			set
			{
				helper.SleepEnabled = value;
			}
		}

		public int SleepTime
		{
			get
			{
				return helper.SleepTime;
			}
			set
			{
				helper.SleepTime = value;
			}
		}

		public bool DetectTransferMode
		{
			get
			{
				return detectTransferMode;
			}
			set
			{
				detectTransferMode = value;
			}
		}

		public void MultipleDelete(string wildcard)
		{
			throw new NotSupportedException("This operation is not currently supported.");
		}

		public void MultipleDelete(FileFilter filter)
		{
			throw new NotSupportedException("This operation is not currently supported.");
		}

		public void MultipleDelete(string remoteDir, string wildcard, bool recurse)
		{
			throw new NotSupportedException("This operation is not currently supported.");
		}

		public void MultipleDelete(string remoteDir, FileFilter filter, bool recurse)
		{
			throw new NotSupportedException("This operation is not currently supported.");
		}

		public void MultipleDeleteDirectories(string remoteDir)
		{
			throw new NotSupportedException("This operation is not currently supported.");
		}

		public void MultiplePut(string localDir, string wildcard)
		{
			throw new NotSupportedException("This operation is not currently supported.");
		}

		public void MultiplePut(string localDir, FileFilter filter)
		{
			throw new NotSupportedException("This operation is not currently supported.");
		}

		public void MultiplePut(string localDir, string remoteDir, string wildcard, bool recurse)
		{
			throw new NotSupportedException("This operation is not currently supported.");
		}

		public void MultiplePut(string localDir, string remoteDir, FileFilter filter, bool recurse)
		{
			throw new NotSupportedException("This operation is not currently supported.");
		}

		public void MultipleGet(string localDir, string wildcard)
		{
			throw new NotSupportedException("This operation is not currently supported.");
		}

		public void MultipleGet(string localDir, FileFilter filter)
		{
			throw new NotSupportedException("This operation is not currently supported.");
		}

		public void MultipleGet(string localDir, string remoteDir, string wildcard, bool recurse)
		{
			throw new NotSupportedException("This operation is not currently supported.");
		}

		public void MultipleGet(string localDir, string remoteDir, FileFilter filter, bool recurse)
		{
			throw new NotSupportedException("This operation is not currently supported.");
		}

		#region Socks support

		/**
		 * Not supported - use the ProxySettings property instead.
		 */
		[EditorBrowsable(EditorBrowsableState.Never)]
		[ Obsolete("Use ProxySettings") ]
		public EnterpriseDT.Util.Socks.SocksContext SocksContext
		{
			get
			{
				return socks;
			}
			set
			{
				throw new NotSupportedException("This property is not supported - use ProxySettings");
			}
		}
		#endregion //  Socks support

		#region Proxy settings

		public ProxySettings ProxySettings
		{
			get
			{
				return proxySettings;
			}
			set
			{
				proxySettings = value;
			}
		}

		public string LicenseOwner
		{
			get
			{
				return owner;
			}
			set
			{
				owner = value;
			}
		}

		public string LicenseKey
		{
			get
			{
				return key;
			}
			set
			{
				key = value;
			}
		}

		#endregion

		/**
		 * Sets the license owner and key.
		 */
		public void Unlock(string owner, string key) 
		{
			this.owner = owner;
			this.key = key;
		}

		internal virtual void CheckLicense()
		{
			// The owner and key set through Unlock or the licence properties are read on every
			// check.
			licenseProperties = new LicenseProperties(owner, key);
			NorremexProduct[] products = new NorremexProduct[] { NorremexProduct.NorremexFTPnetPRO, NorremexProduct.NorremexFTPnetExpress, NorremexProduct.NorremexFTPnetCompact };
			licenseProperties.CheckLicense("HttpClient", products);
		}
    }
}
