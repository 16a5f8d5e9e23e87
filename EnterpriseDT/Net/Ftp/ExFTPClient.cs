namespace EnterpriseDT.Net.Ftp {
	using System;
    using System.IO;
    using EnterpriseDT.Net;
	using Org.BouncyCastle.Utilities.Zlib;
	using EnterpriseDT.Util;
	using EnterpriseDT.Util.Debug;
	using EnterpriseDT.Util.License;
	using EnterpriseDT.Util.Socks;
	using EnterpriseDT.Net.Proxy;

	/// <remarks> <p><code>ExFTPClient</code> extends <code>FTPClient</code> to
	/// provide additional functionality not available in standard FTP.</p>
	/// 
	/// <p>The main benefits of using this client are:<ul>
	/// <li>Built in support for connecting via a SOCKS server or proxy</li>
	/// <li>Bandwidth throttling for data transfers</li>
	/// <li>Multiple Delete, Put, Get, DirDetails</li>
	/// <li>MODE Z compression of data transfers</li>
	/// <li>Local and remote CRC checks</li>
	/// </ul></p>
	/// 
	/// <p>Usage examples:</p><code><pre>
	/// ExFTPClient ftp = new ExFTPClient();
	/// // (1) Connection
	/// ftp.RemoteHost = "myRemoteHost";
	/// ftp.RemotePort = 21;            // default value
	/// ftp.ConnectMode = FTPConnectMode.ACTIVE;
	/// ftp.TransferType = FTPTransferType.BINARY;
	/// ftp.Connect();
	/// // (2) Login
	/// ftp.Login("me", "secret");
	/// 
	/// // (3) Get a file
	/// ftp.Get("local.txt", "remote.txt");
	/// 
	/// // (4) Disconnect
	/// ftp.Disconnect();
	/// </pre></code></remarks>
	public class ExFTPClient : FTPClient, IExFileTransferClient, IFileTransferClient {
        private Logger log = Logger.GetLogger("ExFTPClient");

		protected internal SocksContext socks = null;
		private ProxySettings proxySettings = new ProxySettings();
		private bool detectTransferMode = true;
        private bool forceConnectModeExtensions = false;
        private bool modeZCompression = false;

        // Multiple operations helpers
        private BulkOperations multiFTP;

        // License stuff
        protected string key = null;
		protected string owner = null;
        internal LicenseProperties LicenseInfo;

		/// <remarks> Create a new FTP Client. </remarks>
		public ExFTPClient() : base() {
			// All Multiple* methods and the sleep settings go through this helper, which holds a
			// reference back to this client.
			multiFTP = new BulkOperations(this);
		} // CTOR   

		/// <summary>
		/// After the remote and local host names are specified this method is called 
		/// to make the connection.
		/// <p><b>Basic Usage:</b></p>
		/// <p>To connect to an FTP server and open a session you need to do the following
		/// (each method is described in more detail below): </p>
		/// <code><pre>
		/// ExFTPClient ftp = new ExFTPClient();
		/// // #1 - set the remote host
		/// ftp.RemoteHost = "my_remote_host";
		/// // #2 - optionally set the remote port (default is the standard FTP port 21)
		/// ftp.RemotePort = my_remote_port;
		/// // #3 - optionally set the connect mode (default is FTPConnectMode.ACTIVE)
		/// ftp.ConnectMode = FTPConnectMode.PASV;
		/// // #4 - optionally set the transfer type (default is FTPTransferType.ASCII)
		/// ftp.TransferType = FTPTransferType.BINARY;
		/// // #5 - connect to the host
		/// ftp.Connect();
		/// // #6 - login to the host with your username and password
		/// ftp.Login("my_username", "my_password");
		/// // #7 - transfer files
		/// ftp.Put("my_file.txt", "my_remote_file.txt");
		/// </pre></code>
		/// </summary>
		/// <exception cref="IOException"> if there was a general IO problem</exception>
		/// <exception cref="FTPException"> if the server returned an error</exception>
		public override void Connect() {
            // Compression is a per-session setting made with MODE Z, so each new connection starts
            // uncompressed until EnableModeZCompression is called again.
            modeZCompression = false;
            // The licence is checked before any socket is opened, so an invalid owner or key stops
            // the connect before the server is contacted.
            CheckLicense();
            ConnectAfterLicenseCheck();
        } // Connect

        /// <summary>
        /// The part of Connect after the licence check: builds the control socket and connects.
        /// </summary>
        internal virtual void ConnectAfterLicenseCheck() {
            // Connecting twice on the same client is refused here, before a second control socket
            // could replace the live one in c.
            ControlConnectionAssert(false);
            if (RemoteHost == null)
                throw new FTPException("RemoteHost not set.");
            // A negative port means none was set; 21 is the standard FTP control port.
            if (RemotePort < 0)
                RemotePort = 21;
            if (log.DebugEnabled)
                log.Debug("Connecting to "+RemoteHost+":"+RemotePort);
            ControlSocketBase tmp_c =
                new ControlSocketBase(socks, 
                    proxySettings,
                    RemoteHost, RemotePort,
                    Timeout, ControlEncoding, logTag);
            // The setting is copied onto the new socket because the ForceConnectModeExtensions
            // setter can only push it to a socket that already exists.
            tmp_c.ForceConnectModeExtensions = forceConnectModeExtensions;
            // The socket is built locally and stored in c only once it is fully set up.
            c = tmp_c;
            InternalConnect();
        } // ConnectAfterLicenseCheck

        /// <summary>
        /// A length of -1 is passed straight to CRC32.CalculateCRC, so what it covers follows that
        /// method.
        /// </summary>
        public uint GetLocalCRC(string path, long offset=0, int length=-1)
        {
            var crc = new EnterpriseDT.Util.CRC32();
            return crc.CalculateCRC(path, offset, length);
        }

        /// <summary>
        /// Sends the XCRC extension command, which not every server supports; an error reply
        /// surfaces from ValidateReply as an exception.
        /// </summary>
        public uint GetRemoteCRC(string path, long offset=0, int length=-1)
        {
            ControlConnectionAssert(true);
            // The path is sent as is, with no quoting, so a path holding spaces reaches the server
            // as several arguments.
            var cmd="XCRC "+path;
            // The defaults are offset 0 and length -1, so the offset is normally sent and the
            // length left out. For example, offset 0 and length 100 give "XCRC a.txt 0 100".
            if (offset >= 0)
                cmd += " "+offset.ToString();
            // A length is only sent after an offset: if offset is negative and length is not, the
            // length is sent alone in the offset's position.
            if (length >= 0)
                cmd += " "+length.ToString();
            FTPReply reply = c.SendCommand(cmd);
            // Only a 250 reply is accepted, and its text is expected to be nothing but the
            // checksum in hex.
            lastReply = c.ValidateReply(reply, new string[] { "250" });
            // A trailing full stop is removed before parsing; for example, "1A2B3C4D." parses to
            // 0x1A2B3C4D. Any other extra text makes uint.Parse throw a FormatException.
            string hex = lastReply.ReplyText.TrimEnd('.');
            return uint.Parse(hex, System.Globalization.NumberStyles.HexNumber);
        }

        public void EnableModeZCompression()
        {
            // This needs a live control connection; it cannot be set before Connect, and Connect
            // clears it in any case.
            ControlConnectionAssert(true);
            // The flag is set only after the server accepts MODE Z with 200, so a refusal leaves
            // transfers uncompressed.
            FTPReply reply = c.SendCommand("MODE Z");
            lastReply = c.ValidateReply(reply, new string[] { "200" });
            modeZCompression=true;
        }
        
        protected override Stream GetOutputStream()
        {
            try
            {
                Stream out0 = dataConnection.GetStream();
                if(modeZCompression)
                {
                    // Outgoing data is wrapped in a zlib deflate stream with level 8. The server
                    // must inflate it, which is why the flag depends on MODE Z being accepted.
                    out0=new ZOutputStream(out0, 8);
                    log.Info("Using MODE Z for data");
                }
                return out0;
            }
            catch (Exception e) 
            {
                log.Debug("GetOutputStream(): " + e.Message);
                // Any failure is rethrown as an IOException and the original exception is not
                // attached, so only the debug log keeps its message.
                throw new IOException("Failed to create output stream");
            }
        }
        protected override Stream GetInputStream()
        {
            try
            {
                Stream in0 = dataConnection.GetStream();
                if(modeZCompression)
                {
                    // Incoming data is inflated here, so the caller reads plain bytes. Both
                    // directions must agree on the mode, or the data is corrupted.
                    in0=new ZInputStream(in0);
                    log.Info("Using MODE Z for data");
                }
                return in0;
            }
            catch (Exception e) 
            {
                log.Debug("GetInputStream(): " + e.Message);
                // The same applies here: the cause is only written to the debug log.
                throw new IOException("Failed to create input stream");
            }
        }
        
        #region Multiple PUT, GET, DELETE


        /// <summary>
        /// Gets or sets the maximum bytes transfered per second for data transfers. 
        /// This is an alias for BandwidthThrottler.Threshold.
        /// Use note: changes will be in effect from the next data transfer.
        /// <br>Throttling turned on: Set Threshold to a number greater than 0.
        /// (e.g ftp.MaxTransferRate = 5120; would give max 5Kb/sec)</br>
        /// <br>Throttling turned off: Set to Threshold to 0 or less.</br>
        /// </summary>
        /// <seealso cref="BandwidthThrottler"/>
        public int MaxTransferRate {
            get {
                // When there is no throttler the getter returns -1, not 0, so reading the value
                // back after setting 0 does not return 0.
                if (throttler != null) {
                    return throttler.Threshold;
                }
				return -1;
            } 
            set {
                // Zero or a negative value removes the throttler, which turns throttling off.
                if (value <= 0) {
                    throttler = null;
					log.Debug("No limit now set on transfers");
                }
                else {
					log.Debug("Setting transfer limit of {0} bytes/sec", value);
                    // An existing throttler is updated in place rather than replaced, so it stays
                    // the same object between transfers.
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
        } // MaxTransferRate

        /// <summary>
        /// Get/Set the count of files before sleeping.
        /// See SleepEnabled.
        /// </summary>
        public int CountBeforeSleep {
            get {
                // The sleep settings are stored in the bulk helper, not in this client, so they
                // apply only to its multiple operations.
                return multiFTP.CountBeforeSleep;
            } 
            set {
                multiFTP.CountBeforeSleep = value;
            }
        } // CountBeforeSleep
    
        /// <summary>
        /// Get/Set whether the client will sleep.
        ///	Sometimes sending multiple files via PUT or GET too quickly to a FTP server can
        ///	cause server side errors. By enabling this feature, the FTP client will
        ///	sleep for 'Sleeptime' milliseconds every 'CountBeforeSleep' files in a multiple 
        ///	transfer operation (i.e. MultiPut, MultiGet)
        /// </summary>
        public bool SleepEnabled {
            get {
                return multiFTP.SleepEnabled;
            } 
            set {
                multiFTP.SleepEnabled = value;
            }
        } // SleepEnabled

        /// <summary>
        /// Get/Set sleep time value in milliseconds.
        /// </summary>
        public int SleepTime {
            get {
                return multiFTP.SleepTime;
            } 
            set {
                multiFTP.SleepTime = value;
            }
        } // SleepTime

        /// <summary>
        /// Gets or sets whether MultiPut and MultiGet operations should detect the transfer 
        /// mode for a file by examining its extension. Initially true, this prevents
        /// text files being sent in BINARY transfer mode, but at the expense of
        /// having to exmaine each file extension. If all your localfiles are text use
        /// ASCII transfer mode and set this to false, and if all your localfiles are
        /// binary, use binary transfer mode and set this to false. Using a single
        /// transfer mode and the setting this to false will improve performance slightly.
        /// </summary>
        public bool DetectTransferMode {
            get {
                return detectTransferMode;
            } 
            set {
                detectTransferMode=value;
            }
        } // DetectTransferMode

        public bool ForceConnectModeExtensions
        {
            get {
                return forceConnectModeExtensions;
            }
            set {
                forceConnectModeExtensions=value;
                // If a control socket already exists the new value is passed to it at once.
                // Otherwise Connect copies it onto the socket it creates.
                if(c!=null)
                    c.ForceConnectModeExtensions = value;
            }
        } // ForceConnectModeExtensions

        /// <summary>
        /// Return an array of file details in the supplied directory
        /// and, if requested, its subdirectories, recursively. The array 
        /// excludes file names as '.' and '..'
        /// <i>Note: FTP servers do not process this request in a standard way and 
        /// results from this method are not guaranteed to work as expected.</i>
        /// </summary>
        /// <param name="directory"> Non-null String containing the name of the
        /// remote directory to retrieve </param>
        /// <param name="includeSubdirectories"> true if the request is to include
        /// subdirectories, false otherwise </param>
        /// <returns> An array of FTPFile objects </returns>
        /// <exception cref="FTPException"> if the server returned an error or 
        /// the parser was unable to interpret the LIST output. </exception> 
        public FTPFile[] DirDetails(string directory, bool includeSubdirectories) {
            // Only the recursive listing goes through the bulk helper; the flat case uses the base
            // single-directory listing.
            if (includeSubdirectories)
                return this.multiFTP.DirDetails(directory);
            else
                return DirDetails(directory);
        } // DirDetails

        /// <summary>
		/// Speed function to delete a group of files from the current remote working directory.
		/// Deletes the specified file or <strong>all</strong> files in the
		/// current remote working directory. To delete a 
		/// selection of files, use a wildcard (e.g. MultipleDelete("*.txt")
		/// would delete all .txt fies in the current remote working directory).
		/// </summary>
		/// <param name="wildcard">The file(s) to delete</param>
		public void MultipleDelete(string wildcard) {
			this.multiFTP.DeleteFilesCurrentDir(wildcard);
		} // MultipleDelete

        /// <summary>
        /// Delete a group of files from the current remote working directory on the
        /// server, using the supplied <code>FileFilter</code>.
        /// </summary>
        /// <param name="filter"> The file filter to retrieve the remote files.</param>
        /// <exception cref="InvalidOperationException"> if the filter is not complete. </exception>
        public void MultipleDelete(FileFilter filter) {
            multiFTP.DeleteFilesCurrentDir(filter);
        } // MultipleDelete

		/// <summary>
		/// Speed function to delete a group of files from the specified remote directory.
		/// Deletes the specified file or <strong>all</strong> files in the
		/// specified remote directory.
		/// As a speed enhancement, if the remote directory exists
		/// and the client has not changed the current remote working directory
		/// (using RemoteDir or MKDir) then the files will be deleted directly from the current
		/// remote working directory.
		/// </summary>
		/// <param name="remoteDir">The remote directory (operation will take place in this directory)</param>
		/// <param name="wildcard">The wildcard of the files to delete</param>
		/// <param name="recurse">Whether to recurse into remote subdirectories</param>
		public void MultipleDelete(string remoteDir, string wildcard, bool recurse) {
			this.multiFTP.DeleteFiles(remoteDir, wildcard, recurse);
		} // MultipleDelete

        /// <summary>
        /// Delete a group of files from the server, using the supplied <code>FileFilter</code>;
		/// optionally deleting  remote files in subdirectories.
        /// </summary>
        /// <param name="remoteDir"> The remote directory to request file deletion </param>
        /// <param name="filter"> The file filter to retrieve the local files. </param>
        /// <param name="recurse"> true if the client should recurse into subdirectories,deleting the files matching the filter
        /// false otherwise </param>
        /// <exception cref="InvalidOperationException"> if the filter is not complete. </exception>
        public void MultipleDelete(string remoteDir, FileFilter filter, bool recurse) {
            multiFTP.DeleteFiles(remoteDir, filter, recurse);
        } // MultipleDelete

		/// <summary>
		/// Speed function to remove a remote directory and all its contents from the file system. Any remote
		/// directories in the remote directory will also be deleted.
		/// </summary>
		/// <param name="remoteDir">The remote directory to remove</param>
		public void MultipleDeleteDirectories(string remoteDir) {
			this.multiFTP.Delete(remoteDir);
		} // MultipleDeleteDirectories

		/// <summary>
		/// Speed function to put a group of files to the current remote working directory.
		/// Transfers the specified file or <strong>all</strong> files in the
		/// local directory to the current remote working directory.
		/// </summary>
		/// <param name="localDir">Local directory to find files in</param>
		/// <param name="wildcard">Files matching this wildcard will be uploaded connecting to current remote working directory</param>
		public void MultiplePut(string localDir, string wildcard) {
			// Every bulk upload or download passes the current DetectTransferMode value, so
			// changing it affects the next call.
			this.multiFTP.PutFilesIntoCurrentDir(localDir, wildcard, this.detectTransferMode);
		} // MultiplePut

        /// <summary>
        /// Upload a group of files to the current remote working directory using a
        /// <code>FileFilter</code>.
        /// </summary>
        /// <param name="localDir"> The current directory of the supplied file filter. </param>
        /// <param name="filter"> The file filter to retrieve the local files. </param>
        public void MultiplePut(string localDir, FileFilter filter) {
            multiFTP.PutFilesIntoCurrentDir(localDir, filter, detectTransferMode);
        } // MultiplePut

		/// <summary>
		/// Speed function to upload a group of files to a specified remote directory.
		/// Transfers the specified file or <strong>all</strong> files in the
		/// local directory to the remote directory.
		/// As a speed enhancement, if the remote directory exists
		/// and the client has not changed the current remote working directory
		/// (using RemoteDir or MKDir) then the files will be uploaded directly to the current
		/// remote working directory.
		/// If the remote directory does not exist and the client has not changed
		/// the current remote working directory then the client will
		/// create the remote directory using MKDir and then upload
		/// the files into the current remote working directory.
		/// </summary>
		/// <param name="localDir">Local directory to find files in</param>
		/// <param name="remoteDir">The remote directory to put the files (operating takes place in this directory)</param>
		/// <param name="wildcard">Files matching this wildcard will be uploaded</param>
		/// <param name="recurse">Whether to transfer subdirectories</param>
		public void MultiplePut(string localDir, string remoteDir, string wildcard, bool recurse) {
			this.multiFTP.Put(localDir, remoteDir, wildcard, this.detectTransferMode, recurse);
		} // MultiplePut

        /// <summary>
        /// Upload a group of files
        /// Upload a group of files to a specified remote directory using a
        /// <code>FileFilter</code>.
        /// As a speed enhancement, if the remote directory exists
        /// and the client has not changed the current remote working directory
        /// (using RemoteDir or MKDir) then the files will be uploaded directly to the 
        /// remote directory.
        /// If the remote directory does not exist and the client has not changed
        /// the remote working directory then the client will
        /// create the remote directory using MKDir and then upload
        /// the files into the remote working directory.
        /// </summary>
        /// <param name="localDir"> The current directory of the supplied file filter. </param>
        /// <param name="remoteDir"> The remote directory to put files </param>
        /// <param name="filter"> The file filter to retrieve the local files. </param>
        /// <param name="recurse"> true if the client should recurse into subdirectories false otherwise </param>
        /// <exception cref="InvalidOperationException"> if the filter is not complete. </exception>
        public void MultiplePut(string localDir, string remoteDir, FileFilter filter, bool recurse) {
            multiFTP.Put(localDir, remoteDir, filter, detectTransferMode, recurse);
        } // MultiplePut

		/// <summary>
		/// Speed function to download a group of files from the current remote working directory.
		/// Transfers the specified file or <strong>all</strong> files in the
		/// current remote working directory to local directory.
		/// </summary>
		/// <param name="localDir">The destination local directory</param>
		/// <param name="wildcard">The files that match this wildcard will be transferred from the current remote working directory to the local directory</param>
		public void MultipleGet(string localDir, string wildcard) {
			this.multiFTP.GetFilesFromCurrentDir(localDir, wildcard, this.detectTransferMode);
		} // MultipleGet

        /// <summary>
        /// Download a group of files from the current remote working directory to
        /// the specified local directory using a  <code>FileFilter</code>.
        /// </summary>
        /// <param name="localDir"> The local directory to receive the files from
        /// the remote server. </param>
        /// <param name="filter"> The file filter to retrieve the remote files. </param>
        public void MultipleGet(string localDir, FileFilter filter) {
            multiFTP.GetFilesFromCurrentDir(localDir, filter, detectTransferMode);
        } // MultipleGet

		/// <summary>
		/// Speed function to download a group of files from a specified remote directory to
		/// the specified local directory.
		/// Transfers the specified file or <strong>all</strong> files in the
		/// specified remote directory to the specified local directory.
		/// </summary>
		/// <param name="localDir">The local directory (operation will take place in this directory)</param>
		/// <param name="remoteDir">The source remote directory</param>
		/// <param name="wildcard">The files that match this wildcard will be downloaded</param>
		/// <param name="recurse">Whether to transfer subdirectories</param>
		public void MultipleGet(string localDir, string remoteDir, string wildcard, bool recurse) {
			this.multiFTP.Get(localDir, remoteDir, wildcard, this.detectTransferMode, recurse);
		} // MultipleGet

        /// <summary>
        /// Download a group of files to the specified local directory using a
        /// <code>FileFilter</code>.
        /// </summary>
        /// <param name="localDir"> The local directory to receive the files from
        /// the remote server. </param>
        /// <param name="remoteDir"> The remote directory to request lising. </param>
        /// <param name="filter"> The file filter to retrieve the remote files. </param>
        /// <param name="recurse"> true if the client should recurse into subdirectories
        /// false otherwise. </param>
        /// <exception cref="InvalidOperationException"> if the filter is not complete. </exception>
        public void MultipleGet(string localDir, string remoteDir, FileFilter filter, bool recurse) {
            multiFTP.Get(localDir, remoteDir, filter, detectTransferMode, recurse);
        } // MultipleGet

        #endregion

        /// <remarks> Configure this client to use a socks server connection.
		/// </remarks>
		/// <deprecated> This requires a direct link to the socks sub package.
		/// Please use ProxySettings instead. </deprecated>
		[Obsolete("Use ProxySettings")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public SocksContext SocksContext {
			get {
				return socks;
			}
			set {
				// The SOCKS context is read when Connect builds the control socket, so it cannot
				// be changed while connected.
				ControlConnectionAssert(false);
				socks = value;
			}
		} // SocksContext
    
		/// <remarks> Configure this client to use a proxy server connection.
		/// </remarks>
		public ProxySettings ProxySettings {
			get {
				return proxySettings;
			}
			set {
				// Like SocksContext, this cannot be changed while connected, because Connect reads
				// it only once.
				ControlConnectionAssert(false);
				proxySettings = value;
			}
		} // ProxySettings

        public virtual string LicenseOwner
        {
            get
            {
                return owner;
            } // get

            set
            {
                owner = value;
            } // set
        } // LicenseOwner
        public virtual string LicenseKey
        {
            get
            {
                return key;
            } // get

            set
            {
                key = value;
            } // set
        } // LicenseKey
        
		/// <summary>
		/// Specify ownership and licensing details. If the software is being used outside
		/// the evaluation period these must be the exact strings supplied at the time of purchase
		/// (strings are case sensitive).
		/// </summary>
		/// <param name="owner">The owner name your supplied with your purchase order of the product.</param>
		/// <param name="key">The unique key your supplied with your purchase order of the product.</param>
		public void Unlock(string owner, string key) {
			// Nothing is checked here; the owner and key are checked at the next Connect, through
			// CheckLicense.
			this.owner = owner;
			this.key = key;
		} // Unlock

		/// <summary>
		/// Checks the owner and key against the products this client may be used with.
		/// </summary>
        internal virtual void CheckLicense()
        {
            // A new LicenseProperties is made on each check, so changes made through Unlock or the
            // licence properties take effect at the next connect.
            LicenseInfo = new LicenseProperties(owner, key);
            NorremexProduct[] reqs = {NorremexProduct.NorremexFTPnetPRO,
                                 NorremexProduct.NorremexFTPnetExpress,
                                 NorremexProduct.NorremexFTPnetCompact};
            // The licence passes if it covers any one of the listed products; otherwise
            // CheckLicense rejects it and Connect does not go on.
            LicenseInfo.CheckLicense("ExFTPClient",reqs);
        } // CheckLicense
    }
}
