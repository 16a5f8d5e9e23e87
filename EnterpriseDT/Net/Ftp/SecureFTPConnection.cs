/*
 * Runs file transfers over FTP, explicit or implicit FTPS, SFTP, SCP or HTTP through one
 * component. It holds a TLS-capable FTP client, an SFTP client and an SCP client, and uses an HTTP
 * client from the base class; the Protocol setter picks which of them is active. Most property
 * setters copy the value into every client that uses it, so settings survive a protocol switch,
 * and they raise a property-changed notification only when the value differs. Connect checks
 * settings, connects the active client, secures FTPS when AutoSecure is on, logs in and runs
 * PostLogin, all under clientLock. Settings round-trip through XML by WriteXml and ParseXml, and
 * ISerializable stores that XML under the single key "XML".
 */
using System;using System.Collections;using System.ComponentModel;using System.Diagnostics;using EnterpriseDT.Net.Ssh;using EnterpriseDT.Util.Debug;using EnterpriseDT.Util.Socks;using System.Net;using System.Xml;using System.Runtime.Serialization;using EnterpriseDT.Net.Ftp.Ssl;using EnterpriseDT.Net.Ftp.Ssh;using System.Text;namespace EnterpriseDT.Net.Ftp{[Serializable]public class SecureFTPConnection : ExFTPConnection,ISerializable {
#region Static fields
/// <summary>
/// The three client fields are assigned once in the private constructor and never replaced.
/// simpleXmlProperties holds the names of properties that WriteXml and ParseXml handle generically
/// by name. The static constructor fills that list once per process, before any instance exists.
/// </summary>
private static Logger log;private SSLFTPClient sslFTPClient;private SSHFTPClient sshFTPClient;private SSHSCPClient sshSCPClient;private static ArrayList simpleXmlProperties;static SecureFTPConnection(){
#pragma warning disable.
log=Logger.GetLogger("SecureFTPConnection");
#pragma warning restore.
// The list is created outside the try block, so it exists and WriteXml and ParseXml can still
// iterate it even if filling it fails partway.
simpleXmlProperties=new ArrayList();
// A type initializer that throws would make every later use of the class fail with
// TypeInitializationException, so failures here are logged and swallowed instead.
try{
#pragma warning disable.
// Each name must match a public property of this class, because the XML code reads and writes it
// by name in this list order. Registering the code-pages provider lets Encoding.GetEncoding return
// code-page encodings beyond the built-in ones, for example for CommandEncoding.
simpleXmlProperties.Add("AuthenticationMethod");simpleXmlProperties.Add("AutoSecure");simpleXmlProperties.Add("CipherSuites");simpleXmlProperties.Add("ClientPrivateKeyFile");simpleXmlProperties.Add("ClientPrivateKeyPassphrase");simpleXmlProperties.Add("DefaultPermissions");simpleXmlProperties.Add("PreferredCipherAlgorithms");simpleXmlProperties.Add("PreferredHostKeyAlgorithms");simpleXmlProperties.Add("PreferredKeyExchangeMethods");simpleXmlProperties.Add("RetryAuthentication");simpleXmlProperties.Add("ServerCommonName");simpleXmlProperties.Add("ServerCompatibility");simpleXmlProperties.Add("SSHWindowSize");simpleXmlProperties.Add("SSHMaxPacketSize");simpleXmlProperties.Add("SSHMaxQueuedReadRequests");simpleXmlProperties.Add("MaxSSLVersion");simpleXmlProperties.Add("MinSSLVersion");simpleXmlProperties.Add("SSLVersion");simpleXmlProperties.Add("SendInitialWindowAdjust");simpleXmlProperties.Add("ParallelTransferMode");simpleXmlProperties.Add("ServerValidation");simpleXmlProperties.Add("UMask");simpleXmlProperties.Add("AllowCustomDHGroups");simpleXmlProperties.Add("UseSessionResumption");simpleXmlProperties.Add("SessionResumptionRequiresExtendedMasterSecret");simpleXmlProperties.Add("UseClientHelloExtension");simpleXmlProperties.Add("UseUnencryptedCommands");simpleXmlProperties.Add("UseUnencryptedData");Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);log.Debug("Running .NET standard version");
#pragma warning restore.
}catch(Exception e){log.Error("Type initializer failed: ",null,e);}
}
#endregion
#region Public instance constructors
/// <summary>
/// The container overload adds the component to the given container, which disposes it with the
/// container's other components. The parameterless overload chains to the private constructor with
/// a fresh SSLFTPClient and then creates this component's own components container.
/// </summary>
public SecureFTPConnection(System.ComponentModel.IContainer container):this(){container.Add(this);}public SecureFTPConnection():this(new SSLFTPClient()){components=new System.ComponentModel.Container();}
#endregion
#region Private fields
/// <summary>
/// The default TLS range is TLS 1.2 to 1.3, and the constructor applies it to the process-wide
/// protocol setting. With autoSecure true, Connect secures FTPS automatically. Both unencrypted
/// flags start false, so FTPS commands and data stay protected unless they are changed.
/// </summary>
private System.ComponentModel.Container components=null;private SSLFTPSSLVersion minSslVersion=SSLFTPSSLVersion.TLS12;private SSLFTPSSLVersion maxSslVersion=SSLFTPSSLVersion.TLS13;private bool autoSecure=true;private bool useUnencryptedCommands=false;private bool useUnencryptedData=false;
#endregion
#region Private instance constructors
/// <summary>
/// The SSL client is passed to the base class and is the client this class uses for FTP and both
/// FTPS modes. The SSH clients are created here, so every instance owns its own three clients.
/// </summary>
private SecureFTPConnection(SSLFTPClient sslFTPClient):base(sslFTPClient){
#pragma warning disable.
this.sslFTPClient=sslFTPClient;sshFTPClient=new SSHFTPClient();sshSCPClient=new SSHSCPClient();
#pragma warning restore.
// The SCP client shares the SFTP client's KnownHosts manager, so hosts added through the
// KnownHosts property apply to both. LogTag=LogTag reruns this class's setter so that the base tag
// reaches the three clients now that they exist. Both SSH clients share the SSL client's proxy
// settings object.
sshSCPClient.KnownHosts=sshFTPClient.KnownHosts;LogTag=LogTag;sshFTPClient.ProxySettings=sslFTPClient.ProxySettings;sshSCPClient.ProxySettings=sslFTPClient.ProxySettings;
#pragma warning disable.
// The SSH clients' command, reply and byte-count events go to the same handlers as the base's
// client, so subscribers see one stream of events whichever protocol is active. Server-validation
// requests from all three clients funnel into OnValidateServer. The final call applies the default
// TLS range to ServicePointManager.
sshFTPClient.CommandSent+=new FTPMessageHandler(ftpClient_CommandSent);sshSCPClient.CommandSent+=new FTPMessageHandler(ftpClient_CommandSent);sshFTPClient.ReplyReceived+=new FTPMessageHandler(ftpClient_ReplyReceived);sshSCPClient.ReplyReceived+=new FTPMessageHandler(ftpClient_ReplyReceived);sshFTPClient.ValidatingServer+=new ServerValidationHandler(OnValidateServer);sshSCPClient.ValidatingServer+=new ServerValidationHandler(OnValidateServer);this.sslFTPClient.ValidatingServer+=new ServerValidationHandler(OnValidateServer);sshFTPClient.BytesTransferred+=new BytesTransferredHandler(ftpClient_BytesTransferred);sshSCPClient.BytesTransferred+=new BytesTransferredHandler(ftpClient_BytesTransferred);SetDotNETSSLVersion(minSslVersion,maxSslVersion);
#pragma warning restore.
}
#pragma warning disable.
/// <summary>
/// Deserialization constructor. It builds the normal client set, then replays the stored XML
/// through ReadXml. Reapplying the TLS range afterwards makes the process-wide protocol match the
/// loaded range even when the loaded values equalled the defaults and so triggered no setter.
/// </summary>
public SecureFTPConnection(SerializationInfo information,StreamingContext context):this(new SSLFTPClient()){ReadXml(information.GetString("XML"));SetDotNETSSLVersion(minSslVersion,maxSslVersion);}
#pragma warning restore.
#endregion
#region Public instance properties
/// <summary>
/// The getter reads the base value; the setter writes the host into all four clients directly.
/// </summary>
[DefaultValue(null)][PropertyOrder(1)][Description("The domain-name or IP address of the FTP server.")][Category("Connection")]public override string ServerAddress{get{return base.ServerAddress;}set{
#pragma warning disable.
// propChanged is computed before any client is updated, since the getter would return the new
// value afterwards.
bool propChanged=ServerAddress!=value;sslFTPClient.RemoteHost=value;sshFTPClient.RemoteHost=value;sshSCPClient.RemoteHost=value;httpClient.RemoteHost=value;if (propChanged)OnPropertyChanged("ServerAddress");
#pragma warning restore.
}}
[DefaultValue(21)][PropertyOrder(2)][Category("Connection")][Description("Port on the server to which to connect the control-channel.")]public override int ServerPort{get{return base.ServerPort;}set{
#pragma warning disable.
// Same pattern as ServerAddress. Protocol's setter also writes through here when it moves the port
// to a new protocol default.
bool propChanged=(ServerPort!=value);sslFTPClient.ControlPort=value;sshFTPClient.ControlPort=value;sshSCPClient.ControlPort=value;httpClient.ControlPort=value;if (propChanged)OnPropertyChanged("ServerPort");
#pragma warning restore.
}}
[Category("Connection")][PropertyOrder(3)][DefaultValue(null)][Description("User-name of account on the server.")]public override string UserName{get{return base.UserName;}set{
#pragma warning disable.
// The two SSH clients are set directly, and the base setter stores the value for the rest.
bool propChanged=UserName!=value;sshFTPClient.UserName=value;sshSCPClient.UserName=value;base.UserName=value;if (propChanged)OnPropertyChanged("UserName");
#pragma warning restore.
}}
[PasswordPropertyText(true)][PropertyOrder(4)][DefaultValue(null)][Category("Connection")][Description("Password of account on the server.")]public override string Password{get{return base.Password;}set{
#pragma warning disable.
bool propChanged=Password!=value;sshFTPClient.Password=value;sshSCPClient.Password=value;base.Password=value;if (propChanged)OnPropertyChanged("Password");
#pragma warning restore.
}}
/// <summary>
/// CheckConnection(false) runs before anything is altered, so a rejected change leaves the protocol
/// and port as they were.
/// </summary>
[DefaultValue(FileTransferProtocol.FTP)][RefreshProperties(RefreshProperties.All)][Description("File transfer protocol to use.")][PropertyOrder(0)][Category("Connection")]public override FileTransferProtocol Protocol{get{return ftpType;}set{CheckConnection(false);
#pragma warning disable.
// SFTP and SCP turn off MultiTransferSleepEnabled. Every value other than SFTP, SCP and HTTP,
// meaning FTP and both FTPS modes, selects the SSL client.
bool propChanged=ftpType!=value;if (value==FileTransferProtocol.SFTP){MultiTransferSleepEnabled=false;ActiveClient=sshFTPClient;}else if (value==FileTransferProtocol.SCP){MultiTransferSleepEnabled=false;ActiveClient=sshSCPClient;}else if (value==FileTransferProtocol.HTTP){ActiveClient=httpClient;}else{ActiveClient=sslFTPClient;}
#pragma warning restore.
// The port follows the protocol only while it still holds the old protocol's default. Example: FTP
// on 21 switched to SFTP moves to SSHSCPClient.DEFAULT_PORT, but a custom port such as 2121 is
// kept. ftpType is assigned last because GetDefaultServerPort(ftpType) must see the old protocol.
if (ServerPort==GetDefaultServerPort(ftpType))ServerPort=GetDefaultServerPort(value);ftpType=value;if (propChanged)OnPropertyChanged("Protocol");}}
[Category("Transfer")][DefaultValue(-1)][Description("Controls maximum transfer rate in bytes/sec.")]public override int MaxTransferRate{get{return base.MaxTransferRate;}set{
#pragma warning disable.
// The limit goes to all four clients; the change test compares against the base value read before
// the clients are updated.
log.Debug("Setting transfer limit of {0} bytes/sec",value);bool propChanged=(base.MaxTransferRate!=value);sslFTPClient.MaxTransferRate=value;sshFTPClient.MaxTransferRate=value;sshSCPClient.MaxTransferRate=value;httpClient.MaxTransferRate=value;if (propChanged)OnPropertyChanged("MaxTransferRate");
#pragma warning restore.
}}
[Description("Enable/disable compression for transfers.")][DefaultValue(false)][Category("Transfer")]public override bool CompressionPreferred{get{return compressionPreferred_;}set{
#pragma warning disable.
// Nothing happens unless the flag actually changes. For SFTP or SCP the change is made by
// rewriting the preferred SSH compression algorithms. For FTP and FTPS, enabling sends MODE Z only
// when connected, and a failure there is logged rather than thrown, so the flag can read true
// while the server refused. Disabling under FTP or FTPS sends nothing to the server.
bool propChanged=(compressionPreferred_!=value);compressionPreferred_=value;if (propChanged){if (compressionPreferred_){if (ftpType==FileTransferProtocol.SFTP ||ftpType==FileTransferProtocol.SCP){EnableSFTPCompression();}else if (ftpType!=FileTransferProtocol.HTTP && IsConnected){try{sslFTPClient.EnableModeZCompression();}catch (Exception e){log.Warn("Failed to enable MODE Z compression: "+e.Message);}}}else{if (ftpType==FileTransferProtocol.SFTP ||ftpType==FileTransferProtocol.SCP){DisableSFTPCompression();}}OnPropertyChanged("CompressionPreferred");}
#pragma warning restore.
}}
private void EnableSFTPCompression(){
#pragma warning disable.
// Only the SFTP client's current set is read, but both SSH clients are updated. If zlib is allowed
// alongside None, both become AllPreferZlib so zlib wins. If zlib is already the only choice, the
// set is left unchanged. If zlib is absent, AllPreferZlib is forced and a warning is logged.
SSHCompressionAlgorithm algorithms = sshFTPClient.PreferredCompressionAlgorithms;if ((algorithms&SSHCompressionAlgorithm.Zlib) !=0){if ((algorithms&SSHCompressionAlgorithm.None)!=0){sshFTPClient.PreferredCompressionAlgorithms=(SSHCompressionAlgorithm.AllPreferZlib);sshSCPClient.PreferredCompressionAlgorithms=(SSHCompressionAlgorithm.AllPreferZlib);}log.Debug("zlib compression preferred");}else{sshFTPClient.PreferredCompressionAlgorithms=(SSHCompressionAlgorithm.AllPreferZlib);sshSCPClient.PreferredCompressionAlgorithms=(SSHCompressionAlgorithm.AllPreferZlib);log.Warn("PreferredCompressionAlgorithms changed to prefer zlib");}
#pragma warning restore.
}
private void DisableSFTPCompression(){
#pragma warning disable.
// Runs only when the SFTP client's set includes zlib; both SSH clients are then reset to
// SSHCompressionAlgorithm.All. A set without zlib is left as it is.
SSHCompressionAlgorithm algorithms=sshFTPClient.PreferredCompressionAlgorithms;if ((algorithms&SSHCompressionAlgorithm.Zlib)!=0){sshFTPClient.PreferredCompressionAlgorithms=SSHCompressionAlgorithm.All;sshSCPClient.PreferredCompressionAlgorithms=SSHCompressionAlgorithm.All;log.Info("none compression preferred");}
#pragma warning restore.
}
[EditorBrowsable(EditorBrowsableState.Never)][DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)][Obsolete("Use ProxySettings")][Browsable(false)]public override SocksContext SocksProxySettings{get{return ExActiveClient.SocksContext;}set{
#pragma warning disable.
// This legacy setter updates only the three non-HTTP clients and raises no property-changed
// notification.
sslFTPClient.SocksContext=value;sshFTPClient.SocksContext=value;sshSCPClient.SocksContext=value;
#pragma warning restore.
}}
[Description("Settings for HTTP and SOCKS proxies.")][TypeConverter(typeof(ExpandableObjectConverter))][Category("Connection")][DesignerSerializationVisibility(DesignerSerializationVisibility.Content)][PropertyOrder(9)][DefaultValue(null)]public override Net.Proxy.ProxySettings ProxySettings{get{return ExActiveClient.ProxySettings;}set{
#pragma warning disable.
// All four clients share one settings object. Subscribing to its own change event lets edits to
// nested proxy fields reach OnProxySettingsChanged. A null value clears the proxy on every client
// and skips the subscription.
bool propChanged=!Object.Equals(ProxySettings,value);sslFTPClient.ProxySettings=value;sshFTPClient.ProxySettings=value;sshSCPClient.ProxySettings=value;httpClient.ProxySettings=value;if (value!=null)value.SetPropertyChanged(new PropertyChangedEventHandler(OnProxySettingsChanged));if (propChanged)OnPropertyChanged("ProxySettings");
#pragma warning restore.
}}
[Category("FTP/FTPS/SFTP")][Description("The character-encoding to use for commands.")][DefaultValue(null)]public override Encoding CommandEncoding{get{return base.CommandEncoding;}set{
#pragma warning disable.
// The SSL client uses the value to encode FTP commands, and the SFTP client uses it to encode file
// names. The SCP client's encoding is left untouched.
bool propChanged=(CommandEncoding!=value);sslFTPClient.ControlEncoding=value;sshFTPClient.FilenameEncoding=value;if (propChanged)OnPropertyChanged("CommandEncoding");
#pragma warning restore.
}}
/// <summary>
/// Reads from whichever client is active, so the result changes with Protocol.
/// </summary>
[Browsable(false)]public override string[] WelcomeMessage{get{return ActiveClient.WelcomeMessage;}}
[DefaultValue(SecureFTPCompatibilityFlags.Standard)][Category("FTPS/SFTP")][Description(" Controls various server security compatibility features.")]public SecureFTPCompatibilityFlags ServerCompatibility{
#pragma warning disable.
// The SSL client's value is treated as the current one; the setter copies it into both SSH
// clients.
get{return sslFTPClient.ServerCompatibility;}set{bool propChanged=(ServerCompatibility!=value);sslFTPClient.ServerCompatibility=value;sshFTPClient.ServerCompatibility=value;sshSCPClient.ServerCompatibility=value;if(propChanged) OnPropertyChanged("ServerCompatibility");}
#pragma warning restore.
}
[Category("FTPS/SFTP")][DefaultValue(SecureFTPServerValidationType.None)][Description("Method by which the server's certificate (FTPS) or public key (SFTP/SCP) is validated.")]public SecureFTPServerValidationType ServerValidation{
#pragma warning disable.
// CheckConnection(false) runs before any client changes. All four clients, including HTTP, receive
// the same mode.
get{return sslFTPClient.ServerValidation;}set{bool propChanged=(ServerValidation!=value);CheckConnection(false);sslFTPClient.ServerValidation=value;sshFTPClient.ServerValidation=value;sshSCPClient.ServerValidation=value;httpClient.ServerValidation=value;if (propChanged)OnPropertyChanged("ServerValidation");}
#pragma warning restore.
}
[DefaultValue(null)][Description("The certificate used to validate the server's certificate (only if it is self-signed).")][Category("FTP/FTPS")]public SSLFTPCertificate ServerValidationCertificate{
#pragma warning disable.
// Only the SSL client uses this certificate, and the comparison uses Object.Equals.
get{return sslFTPClient.ServerValidationCertificate;}set{bool propChanged=!Object.Equals(ServerValidationCertificate,value);sslFTPClient.ServerValidationCertificate=value;if (propChanged)OnPropertyChanged("ServerValidationCertificate");}
#pragma warning restore.
}
[DefaultValue(true)][Description(" Determines if the component will automatically switch to SSL/TLS in upon connection.")][Category("FTP/FTPS")]public bool AutoSecure{
#pragma warning disable.
// A plain field, read by Connect and PostLogin when choosing whether to secure FTPS automatically.
get{return (autoSecure);}set{bool propChanged=(AutoSecure!=value);autoSecure=value;if (propChanged)OnPropertyChanged("AutoSecure");}
#pragma warning restore.
}
[EditorBrowsable(EditorBrowsableState.Never)][Browsable(false)][Obsolete("Use FTPConnection.Protocol")][DefaultValue(FileTransferProtocol.FTP)][DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]public FileTransferProtocol SecureFTPType{
#pragma warning disable.
// Legacy alias that forwards to Protocol, so the port and active client change exactly as in that
// setter.
get{return Protocol;}set{bool propChanged=(SecureFTPType!=value);CheckConnection(false);Protocol=value;if (propChanged)OnPropertyChanged("SecureFTPType");}
#pragma warning restore.
}
[Description("Minimum SSL/TLS version to use.")][Category("FTP/FTPS")][DefaultValue(SSLFTPSSLVersion.DETECT)][Obsolete("Use MinSSLVersion")]public SSLFTPSSLVersion SSLVersion{
#pragma warning disable.
// Legacy alias for MinSSLVersion; it writes the same field and applies the range the same way.
get{return (minSslVersion);}set{bool propChanged=(SSLVersion!=value);CheckConnection(false);minSslVersion=value;if (propChanged){SetSSLVersion(minSslVersion,maxSslVersion);OnPropertyChanged("SSLVersion");}}
#pragma warning restore.
}
[DefaultValue(SSLFTPSSLVersion.TLS12)][Description("Minimum SSL/TLS version to use.")][Category("FTP/FTPS")]public SSLFTPSSLVersion MinSSLVersion{
#pragma warning disable.
// On a change, the new minimum and the current maximum are pushed to the SSL client and the
// process-wide protocol. SetDotNETSSLVersion throws if the resolved minimum exceeds the maximum.
get{return (minSslVersion);}set{bool propChanged=(MinSSLVersion!=value);CheckConnection(false);minSslVersion=value;if (propChanged){SetSSLVersion(minSslVersion,maxSslVersion);OnPropertyChanged("MinSSLVersion");}}
#pragma warning restore.
}
[Category("FTP/FTPS")][DefaultValue(SSLFTPSSLVersion.TLS13)][Description("Maximum SSL/TLS version to use.")]public SSLFTPSSLVersion MaxSSLVersion{
#pragma warning disable.
// Mirror of MinSSLVersion for the upper bound.
get{return (maxSslVersion);}set{bool propChanged=(MaxSSLVersion!=value);CheckConnection(false);maxSslVersion=value;if (propChanged){SetSSLVersion(minSslVersion,maxSslVersion);OnPropertyChanged("MaxSSLVersion");}}
#pragma warning restore.
}
private void SetSSLVersion(SSLFTPSSLVersion min, SSLFTPSSLVersion max){
#pragma warning disable.
// The SSL client gets both bounds first, then the process-wide .NET protocol set is derived from
// them.
sslFTPClient.MinSSLVersion=(min);sslFTPClient.MaxSSLVersion=(max);SetDotNETSSLVersion(min,max);
#pragma warning restore.
}
/// <summary>
/// Converts a min/max pair into SecurityProtocolType flags and stores them in
/// ServicePointManager.SecurityProtocol, which is process-wide and so affects every connection in
/// the process that relies on it.
/// </summary>
private void SetDotNETSSLVersion(SSLFTPSSLVersion min, SSLFTPSSLVersion max){
#pragma warning disable.
// A DETECT minimum becomes TLS1, or the maximum if that is below TLS1. A DETECT maximum becomes
// TLS12. The loop relies on Enum.GetValues returning values in ascending order: it skips values
// below the minimum, stops at the first value above the maximum and skips DETECT. Tls12 and Tls13
// are added only if this runtime's enum defines 3072 and 12288. Example: TLS12 to TLS13 gives
// 3072|12288=15360. Example: DETECT to TLS12 gives Tls|Tls11|Tls12.
SecurityProtocolType proto=0;SSLFTPSSLVersion realMin=min;SSLFTPSSLVersion realMax=max;if (min==SSLFTPSSLVersion.DETECT){if (max >=SSLFTPSSLVersion.TLS1){realMin=SSLFTPSSLVersion.TLS1;}else{realMin=max;}}if (max==SSLFTPSSLVersion.DETECT)realMax=SSLFTPSSLVersion.TLS12;if (realMin > realMax)throw new SSLFTPException("Minimum SSL version {0} cannot be greater than maximum version {1}.", min, max);foreach (object obj in Enum.GetValues(typeof(SSLFTPSSLVersion))){SSLFTPSSLVersion v=(SSLFTPSSLVersion)obj;if (v < realMin)continue;if (v > realMax){break;}if (v==SSLFTPSSLVersion.DETECT){continue;}if (v >=realMin && v <=realMax){switch (v){case SSLFTPSSLVersion.TLS1:proto|=SecurityProtocolType.Tls; break;case SSLFTPSSLVersion.TLS11:proto|=SecurityProtocolType.Tls11; break;case SSLFTPSSLVersion.TLS12:if (Enum.IsDefined(typeof(SecurityProtocolType),3072)){proto|=SecurityProtocolType.Tls12; }else{log.Info("TLS 1.2 is not recognized and cannot be enabled");}break;case SSLFTPSSLVersion.TLS13:const int SecurityProtocolType_13=12288;if (Enum.IsDefined(typeof(SecurityProtocolType),(int)SecurityProtocolType_13)){proto|=(SecurityProtocolType)SecurityProtocolType_13;}else{log.Info("TLS 1.3 is not recognized and cannot be enabled");}break;default: log.Warn("Unrecognized SSL version: "+v.ToString()); break;}}}
#pragma warning restore.
log.Debug("SetSSLProtocol={0}",proto);
#pragma warning disable.
// A runtime that rejects the value only produces a warning, so construction and the version
// setters still complete.
try{ServicePointManager.SecurityProtocol=proto;}catch(Exception ex){log.Warn("Failed to set security protocol: "+ex.Message); }
#pragma warning restore.
}
[Category("FTP/FTPS")][DefaultValue(SSLFTPCipherSuite.SECURE_CIPHERS)][Description(" Get/sets the cipher-suites permissible during establishment of a secure connection.")]public SSLFTPCipherSuite CipherSuites{
#pragma warning disable.
// Passed straight to the SSL client and used only for FTPS handshakes.
get{return sslFTPClient.CipherSuites;}set{bool propChanged=(CipherSuites!=value);sslFTPClient.CipherSuites=value;if (propChanged)OnPropertyChanged("CipherSuites");}
#pragma warning restore.
}
[DefaultValue(null)][Category("FTP/FTPS")][Description(" The name to be used when performing a name-check during the validation of the server certificate.")]public string ServerCommonName{
#pragma warning disable.
// Only the SSL client's certificate validation uses this name.
get{return sslFTPClient.ServerCommonName;}set{bool propChanged=ServerCommonName!=value;sslFTPClient.ServerCommonName=value;if (propChanged)OnPropertyChanged("ServerCommonName");}
#pragma warning restore.
}
[Category("FTP/FTPS")][DefaultValue(false)][Description(" Enables or disables whether custom diffie-helman groups are permitted")]public bool AllowCustomDHGroups{
#pragma warning disable.
// Forwarded to the SSL client only.
get{return sslFTPClient.AllowCustomDHGroups;}set{bool propChanged=(AllowCustomDHGroups!=value);sslFTPClient.AllowCustomDHGroups=value;if (propChanged)OnPropertyChanged("AllowCustomDHGroups");}
#pragma warning restore.
}
[Description(" Switches SSL session resumption on or off")][Category("FTP/FTPS")][DefaultValue(true)]public bool UseSessionResumption{
#pragma warning disable.
// Reads and writes the SSL client's UseSessionResumption; the SSH clients are not involved.
get{return sslFTPClient.UseSessionResumption;}set{bool propChanged=(UseSessionResumption!=value);sslFTPClient.UseSessionResumption=value;if (propChanged)OnPropertyChanged("UseSessionResumption");}
#pragma warning restore.
}
[Description(" Switches SSL session resumption on or off")][DefaultValue(true)][Category("FTP/FTPS")]public bool SessionResumptionRequiresExtendedMasterSecret{
#pragma warning disable.
// Reads and writes the SSL client's property of the same name.
get{return sslFTPClient.SessionResumptionRequiresExtendedMasterSecret;}set{bool propChanged=(SessionResumptionRequiresExtendedMasterSecret!=value);sslFTPClient.SessionResumptionRequiresExtendedMasterSecret=value;if (propChanged)OnPropertyChanged("SessionResumptionRequiresExtendedMasterSecret");}
#pragma warning restore.
}
[DefaultValue(true)][Description(" Switches SSL session resumption on or off")][Category("FTP/FTPS")]public bool UseClientHelloExtension{
#pragma warning disable.
// Reads and writes the SSL client's UseClientHelloExtension.
get{return sslFTPClient.UseClientHelloExtension;}set{bool propChanged=(UseClientHelloExtension!=value);sslFTPClient.UseClientHelloExtension=value;if (propChanged)OnPropertyChanged("UseClientHelloExtension");}
#pragma warning restore.
}
[DefaultValue(false)][Description(" Switches to an unencrypted command channel")][Category("FTP/FTPS")]public bool UseUnencryptedCommands{
#pragma warning disable.
get{return useUnencryptedCommands;}set{
// While disconnected the flag is only stored, and PostLogin applies it after login. While
// connected, only a switch to true is allowed, and only under FTPSExplicit; the control channel is
// then cleared at once, and this can't be undone on the same connection. Any other combination
// throws SSLFTPException.
bool propChanged=(useUnencryptedCommands!=value);if (!IsConnected){log.Debug("Setting useUnencryptedCommands="+value);useUnencryptedCommands=value;}else{if (!value){string msg="Cannot switch back to encrypted commands";log.Error(msg);throw new SSLFTPException(msg);}if (ftpType!=FileTransferProtocol.FTPSExplicit){string msg="Already connected with an incompatible protocol. FTPSExplicit is required";log.Error(msg);throw new SSLFTPException(msg);}log.Debug("Switching command channel to unencrypted"); sslFTPClient.ClearControlChannel(); log.Debug("Setting UseUnencryptedCommands="+value); useUnencryptedCommands=value;}if(propChanged) OnPropertyChanged("UseUnencryptedCommands");}
#pragma warning restore.
}
[DefaultValue(false)][Description(" Switches to an unencrypted data channel")][Category("FTP/FTPS")]public bool UseUnencryptedData{
#pragma warning disable.
get{return useUnencryptedData;}set{
// While disconnected the flag is only stored; SecureConnection and Connect's login fallback read
// it later. While connected it requires FTPSExplicit, and it issues PBSZ 0 followed by PROT P or
// PROT C, so the data-protection level changes for the next transfer. PBSZ 0 is sent first because
// FTPS requires PBSZ before PROT.
bool propChanged=(useUnencryptedData!=value);if (!IsConnected){log.Debug("Setting UseUnencryptedData="+value);useUnencryptedData=value;}else{if (ftpType!=FileTransferProtocol.FTPSExplicit){string msg="Already connected with an incompatible protocol. FTPSExplicit is required";log.Error(msg);throw new SSLFTPException(msg);}log.Debug("Setting UseUnencryptedData="+value); useUnencryptedData=value; if (!useUnencryptedData){log.Debug("Switching data channel to encrypted");sslFTPClient.Pbsz(0);sslFTPClient.Prot(SSLFTPDataProtectionType.Private);log.Debug("Data channel now encrypted");}else{log.Debug("Switching data channel to clear");sslFTPClient.Pbsz(0);sslFTPClient.Prot(SSLFTPDataProtectionType.Clear);log.Debug("Data channel now clear");}}if(propChanged) OnPropertyChanged("UseUnencryptedData");}
#pragma warning restore.
}
[DefaultValue(null)][Description(" The certificate to be presented to the server.")][Category("FTP/FTPS")]public SSLFTPCertificate ClientCertificate{
#pragma warning disable.
// Changes are detected with Object.Equals, and the certificate is stored only on the SSL client.
get{return sslFTPClient.ClientCertificate;}set{bool propChanged=!Object.Equals(ClientCertificate,value);sslFTPClient.ClientCertificate=value;if (propChanged)OnPropertyChanged("ClientCertificate");}
#pragma warning restore.
}
[Browsable(false)]public SSLFTPCertificate ServerCertificate{
#pragma warning disable.
// The certificate the server presented, as held by the SSL client.
get{return sslFTPClient.ServerCertificate;}
#pragma warning restore.
}
[Browsable(false)]internal override bool IsControlChannelSecure{
#pragma warning disable.
// SecureConnection checks this first, so calling it again on a secured channel does nothing.
get{return sslFTPClient.IsControlChannelSecure;}
#pragma warning restore.
}
[Category("SFTP")][Description("File creation mode mask applied to the default permissions to create the final permission set.")][DefaultValue("0022")]public string UMask{
#pragma warning disable.
// Applies only to the SFTP client; SCP uploads are not affected.
get{return sshFTPClient.UMask;}set{bool propChanged=UMask!=value;sshFTPClient.UMask=value;if(propChanged) OnPropertyChanged("UMask");}
#pragma warning restore.
}
[DefaultValue("0777")][Browsable(false)]public string DefaultPermissions{
#pragma warning disable.
// Read-only view of the SFTP client's default, which UMask is applied to.
get{return sshFTPClient.DefaultPermissions;}
#pragma warning restore.
}
[Description("Current authentication type being used")][DefaultValue(AuthenticationType.Password)][Category("SFTP")]public AuthenticationType AuthenticationMethod{
#pragma warning disable.
// Both SSH clients get the same method, so SFTP and SCP authenticate the same way.
get{return sshFTPClient.AuthenticationMethod;}set{bool propChanged=(AuthenticationMethod!=value);sshFTPClient.AuthenticationMethod=value;sshSCPClient.AuthenticationMethod=value;if (propChanged)OnPropertyChanged("AuthenticationMethod");}
#pragma warning restore.
}
[Description("Path of the private key file used to authenticate the client.")][Category("SFTP")][DefaultValue(null)]public string ClientPrivateKeyFile{
#pragma warning disable.
// The path is copied to both SSH clients.
get{return sshFTPClient.ClientPrivateKeyFile;}set{bool propChanged=ClientPrivateKeyFile!=value;sshFTPClient.ClientPrivateKeyFile=value;sshSCPClient.ClientPrivateKeyFile=value;if (propChanged)OnPropertyChanged("ClientPrivateKeyFile");}
#pragma warning restore.
}
[DefaultValue(null)][Category("SFTP")][Description("Bytes of the private key file used to authenticate the client.")]public byte[] ClientPrivateKeyBytes{
#pragma warning disable.
// The change test compares byte contents, so a new array with the same bytes raises no
// notification.
get{return sshFTPClient.ClientPrivateKeyBytes;}set{bool propChanged=!new EnterpriseDT.Mentalis.Security.Ssl.ByteArrayComparer().Equals(ClientPrivateKeyBytes,value);sshFTPClient.ClientPrivateKeyBytes=value;sshSCPClient.ClientPrivateKeyBytes=value;if (propChanged)OnPropertyChanged("ClientPrivateKeyBytes");}
#pragma warning restore.
}
[Description("Passphrase of the private key file used to authenticate the client.")][DefaultValue(null)][Category("SFTP")]public string ClientPrivateKeyPassphrase{
#pragma warning disable.
// Copied to both SSH clients.
get{return sshFTPClient.ClientPrivateKeyPassphrase;}set{bool propChanged=ClientPrivateKeyPassphrase!=value;sshFTPClient.ClientPrivateKeyPassphrase=value;sshSCPClient.ClientPrivateKeyPassphrase=value;if (propChanged)OnPropertyChanged("ClientPrivateKeyPassphrase");}
#pragma warning restore.
}
[DefaultValue(null)][Description("List of prompts used for keyboard interactive authentication")][Category("SFTP")]public SSHAuthPrompt[] KBIPrompts{
#pragma warning disable.
// The change test uses AreEqual, which compares the prompt arrays element by element.
get{return sshFTPClient.KBIPrompts;}set{bool propChanged=!AreEqual(KBIPrompts,value);sshFTPClient.KBIPrompts=value;sshSCPClient.KBIPrompts=value;if (propChanged)OnPropertyChanged("KBIPrompts");}
#pragma warning restore.
}
private bool AreEqual(SSHAuthPrompt[] p1, SSHAuthPrompt[] p2){
#pragma warning disable.
// Two nulls are equal; one null, or a length mismatch, is unequal. Otherwise each pair must both
// be null or be equal by Equals. Example: [a, null] and [a, null] match; [a, null] and [a, b] do
// not.
if (p1==null && p2==null)return true;else if (p1==null || p2==null)return false;else if (p1.Length!=p2.Length)return false;else {for (int i=0; i < p1.Length; i++){if (p1[i]==null && p2[i]==null){}else{if (p1[i]==null || p2[i]==null)return false; if (!p1[i].Equals(p2[i]))return false;}}return true;}
#pragma warning restore.
}
[Description("Manager of the list of known hosts used to authenticate the server.")][Category("SFTP")][DesignerSerializationVisibility(DesignerSerializationVisibility.Content)][TypeConverter(typeof(ExpandableObjectConverter))]public KnownHostsManager KnownHosts{
#pragma warning disable.
// No setter is needed: the constructor gave the SCP client this same manager, so changes made
// through it apply to both protocols.
get{return sshFTPClient.KnownHosts;}
#pragma warning restore.
}
[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)][DefaultValue(true)][Category("SFTP")][Description("Preferred key exchange methods to use")]public bool RetryAuthentication{
#pragma warning disable.
// Maps onto the SSH clients' RetryAuth and sets it on both.
get{return sshFTPClient.RetryAuth;}set{bool propChanged=(RetryAuthentication!=value);sshFTPClient.RetryAuth=value;sshSCPClient.RetryAuth=value;if (propChanged)OnPropertyChanged("RetryAuthentication");}
#pragma warning restore.
}
[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)][Description("Preferred key exchange methods to use")][Category("SFTP")]public SSHKeyExchangeMethod PreferredKeyExchangeMethods{
#pragma warning disable.
// Set on both SSH clients so SFTP and SCP negotiate from the same list.
get{return sshFTPClient.PreferredKeyExchangeMethods;}set{bool propChanged=(PreferredKeyExchangeMethods!=value);sshFTPClient.PreferredKeyExchangeMethods=value;sshSCPClient.PreferredKeyExchangeMethods=value;if (propChanged)OnPropertyChanged("PreferredKeyExchangeMethods");}
#pragma warning restore.
}
[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)][DefaultValue(SSHPublicKeyAlgorithm.ALL)][Category("SFTP")][Description("Preferred algorithms to use for server authentication via public key")]public SSHPublicKeyAlgorithm PreferredHostKeyAlgorithms{
#pragma warning disable.
// Set on both SSH clients.
get{return sshFTPClient.PreferredHostKeyAlgorithms;}set{bool propChanged=(PreferredHostKeyAlgorithms!=value);sshFTPClient.PreferredHostKeyAlgorithms=value;sshSCPClient.PreferredHostKeyAlgorithms=value;if (propChanged)OnPropertyChanged("PreferredHostKeyAlgorithms");}
#pragma warning restore.
}
[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)][DefaultValue(SSHCipherAlgorithm.All)][Category("SFTP")][Description("Preferred algorithms to use for encryption")]public SSHCipherAlgorithm PreferredCipherAlgorithms{
#pragma warning disable.
// Set on both SSH clients.
get{return sshFTPClient.PreferredCipherAlgorithms;}set{bool propChanged=(PreferredCipherAlgorithms!=value);sshFTPClient.PreferredCipherAlgorithms=value;sshSCPClient.PreferredCipherAlgorithms=value;if (propChanged)OnPropertyChanged("PreferredCipherAlgorithms");}
#pragma warning restore.
}
[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)][DefaultValue(SSHCompressionAlgorithm.All)][Category("SFTP")][Description("Preferred algorithms to use for compression")]public SSHCompressionAlgorithm PreferredCompressionAlgorithms{
#pragma warning disable.
// Set on both SSH clients. CompressionPreferred also rewrites this value when it toggles.
get{return sshFTPClient.PreferredCompressionAlgorithms;}set{bool propChanged=(PreferredCompressionAlgorithms!=value);sshFTPClient.PreferredCompressionAlgorithms=value;sshSCPClient.PreferredCompressionAlgorithms=value;if (propChanged)OnPropertyChanged("PreferredCompressionAlgorithms");}
#pragma warning restore.
}
[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)][DefaultValue(SSHMACAlgorithm.All)][Category("SFTP")][Description("Preferred MAC algorithms to use")]public SSHMACAlgorithm PreferredMACAlgorithms{
#pragma warning disable.
// Set on both SSH clients.
get{return sshFTPClient.PreferredMACAlgorithms;}set{bool propChanged=(PreferredMACAlgorithms!=value);sshFTPClient.PreferredMACAlgorithms=value;sshSCPClient.PreferredMACAlgorithms=value;if (propChanged)OnPropertyChanged("PreferredMACAlgorithms");}
#pragma warning restore.
}
[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)][DefaultValue(LineTerminatorType.Automatic)][Category("SFTP")][Description("Server line terminator to use")]public LineTerminatorType ServerLineTerminator{
#pragma warning disable.
// Used only by the SFTP client.
get{return sshFTPClient.ServerLineTerminator;}set{bool propChanged=(ServerLineTerminator!=value);sshFTPClient.ServerLineTerminator=value;if (propChanged)OnPropertyChanged("ServerLineTerminator");}
#pragma warning restore.
}
[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)][DefaultValue(131071)][Category("SFTP")][Description("SSH window size")]public int SSHWindowSize{
#pragma warning disable.
// Set on both SSH clients.
get{return sshFTPClient.WindowSize;}set{bool propChanged=(SSHWindowSize!=value);sshFTPClient.WindowSize=value;sshSCPClient.WindowSize=value;if (propChanged)OnPropertyChanged("SSHWindowSize");}
#pragma warning restore.
}
[Description("SSH maximum packet size.")][DefaultValue(32700)][DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)][Category("SFTP")]public int SSHMaxPacketSize{
#pragma warning disable.
// Set on both SSH clients.
get{return sshFTPClient.MaxPacketSize;}set{bool propChanged=(SSHMaxPacketSize!=value);sshFTPClient.MaxPacketSize=value;sshSCPClient.MaxPacketSize=value;if (propChanged)OnPropertyChanged("SSHMaxPacketSize");}
#pragma warning restore.
}
[Description("SSH maximum size of read-request queue.")][DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)][Category("SFTP")][DefaultValue(32)]public int SSHMaxQueuedReadRequests{
#pragma warning disable.
// Used only by the SFTP client.
get{return sshFTPClient.MaxQueuedReadRequests;}set{bool propChanged=(SSHMaxQueuedReadRequests!=value);sshFTPClient.MaxQueuedReadRequests=value;if (propChanged)OnPropertyChanged("SSHMaxQueuedReadRequests");}
#pragma warning restore.
}
[DefaultValue(true)][DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)][Category("SFTP")][Description("Sets whether or not an initial WINDOW_ADJUST message is sent.")]public bool SendInitialWindowAdjust{
#pragma warning disable.
// Set on both SSH clients.
get{return sshFTPClient.SendInitialWindowAdjust;}set{bool propChanged=(SendInitialWindowAdjust!=value);sshFTPClient.SendInitialWindowAdjust=value;sshSCPClient.SendInitialWindowAdjust=value;if (propChanged)OnPropertyChanged("SendInitialWindowAdjust");}
#pragma warning restore.
}
[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)][Description("Parallel transfer mode")][DefaultValue(true)][Category("SFTP")]public bool ParallelTransferMode{
#pragma warning disable.
// Used only by the SFTP client.
get{return sshFTPClient.ParallelTransferMode;}set{bool propChanged=(ParallelTransferMode!=value);sshFTPClient.ParallelTransferMode=value;if (propChanged)OnPropertyChanged("ParallelTransferMode");}
#pragma warning restore.
}
#endregion
#region Public instance methods
[MethodIdentifier(MethodIdentifier.InvokeCommandSSH, typeof(String), typeof(String[]))]public virtual String InvokeCommandSSH(String command, params String[] arguments){
#pragma warning disable.
// Works under SFTP or SCP; any other protocol throws before anything is sent. Arguments are joined
// with single spaces and no quoting: "ls" with ["-l","/tmp"] becomes "ls -l /tmp", and null
// arguments leave just the command. The command runs under clientLock on whichever SSH client is
// active.
if (ftpType!=FileTransferProtocol.SFTP && ftpType!=FileTransferProtocol.SCP)throw new SFTPException("SFTP/SCP protocol required for InvokeCommandSSH");StringBuilder sb=new StringBuilder(command);if (arguments!=null){foreach (String arg in arguments){sb.Append(" ");sb.Append(arg);}}lock (clientLock){if (ftpType==FileTransferProtocol.SFTP)return sshFTPClient.ExecuteCommand(sb.ToString());else return sshSCPClient.ExecuteCommand(sb.ToString());}
#pragma warning restore.
}
[MethodIdentifier(MethodIdentifier.ChangeMode, typeof(String), typeof(String))]public void ChangeMode(String permissions, String path){
#pragma warning disable.
// Permissions are parsed as octal: "755" becomes 493 and "0644" becomes 420. A string with a digit
// such as 8 or 9 makes Convert.ToInt32 throw before the lock is taken.
if (ftpType != FileTransferProtocol.SFTP)throw new SFTPException("SFTP protocol required for ChangeMode");lock (clientLock){sshFTPClient.ChMod(Convert.ToInt32(permissions,8),path);}
#pragma warning restore.
}
[MethodIdentifier(MethodIdentifier.ChangeOwner, typeof(int), typeof(String))]public void ChangeOwner(int ownerID, String path){
#pragma warning disable.
// SFTP only; the numeric owner ID is passed through unchanged under clientLock.
if (ftpType != FileTransferProtocol.SFTP)throw new SFTPException("SFTP protocol required for ChangeOwner");lock (clientLock){sshFTPClient.ChangeOwner(ownerID,path);}
#pragma warning restore.
}
[MethodIdentifier(MethodIdentifier.ChangeGroup, typeof(int), typeof(String))]public void ChangeGroup(int groupID, String path){
#pragma warning disable.
// SFTP only; the numeric group ID is passed through unchanged under clientLock.
if (ftpType != FileTransferProtocol.SFTP)throw new SFTPException("SFTP protocol required for ChangeGroup");lock (clientLock){sshFTPClient.ChangeGroup(groupID,path);}
#pragma warning restore.
}
[MethodIdentifier(MethodIdentifier.CreateSymbolicLink, typeof(String), typeof(String))]public void CreateSymbolicLink(String linkPath, String targetPath){
#pragma warning disable.
// SFTP only. The link is created at linkPath and points to targetPath.
if (ftpType != FileTransferProtocol.SFTP)throw new SFTPException("SFTP protocol required for CreateSymbolicLink");lock (clientLock){sshFTPClient.CreateSymbolicLink(linkPath,targetPath);}
#pragma warning restore.
}
[DefaultValue(true)][Description("Determines if stream-based transfer-methods should close the stream once the transfer is completed.")][Category("Transfer")]public override bool CloseStreamsAfterTransfer{get{return base.CloseStreamsAfterTransfer;}set{
#pragma warning disable.
// Copied to all four clients.
bool propChanged=(CloseStreamsAfterTransfer!=value);sslFTPClient.CloseStreamsAfterTransfer=value;sshFTPClient.CloseStreamsAfterTransfer=value;sshSCPClient.CloseStreamsAfterTransfer=value;httpClient.CloseStreamsAfterTransfer=value;if (propChanged)OnPropertyChanged("CloseStreamsAfterTransfer");
#pragma warning restore.
}}
[DefaultValue(true)][Description("Controls whether or not a file is deleted when a failure occurs while it is transferred.")][Category("Transfer")]public override bool DeleteOnFailure{get{return base.DeleteOnFailure;}set{
#pragma warning disable.
// Copied to all four clients.
bool propChanged=(DeleteOnFailure!=value);sslFTPClient.DeleteOnFailure=value;sshFTPClient.DeleteOnFailure=value;sshSCPClient.DeleteOnFailure=value;httpClient.DeleteOnFailure=value;if (propChanged)OnPropertyChanged("DeleteOnFailure");
#pragma warning restore.
}}
[DefaultValue(120000)][Description("TCP timeout (in milliseconds) on the underlying sockets (0 means none).")][Category("Transfer")]public override int Timeout{get{return base.Timeout;}set{
#pragma warning disable.
// In milliseconds, copied to all four clients; 0 means no timeout.
bool propChanged=(Timeout!=value);sslFTPClient.Timeout=value;sshFTPClient.Timeout=value;sshSCPClient.Timeout=value;httpClient.Timeout=value;if (propChanged)OnPropertyChanged("Timeout");
#pragma warning restore.
}}
[DefaultValue(-1)][Description("TCP read/write buffer size on the underlying sockets (-1 means use defaults).")][Category("Transfer")]public override int TCPBufferSize{get{return base.TCPBufferSize;}set{
#pragma warning disable.
// Copied to the three non-HTTP clients only.
bool propChanged=(TCPBufferSize!=value);sslFTPClient.TCPBufferSize=value;sshFTPClient.TCPBufferSize=value;sshSCPClient.TCPBufferSize=value;if (propChanged)OnPropertyChanged("TCPBufferSize");
#pragma warning restore.
}}
[DefaultValue(false)][Description("Include hidden files in operations that involve directory listings.")][Category("FTP/FTPS")]public override bool ShowHiddenFiles{get{return base.ShowHiddenFiles;}set{
#pragma warning disable.
// Only the SSL client's FTP listings use this flag.
bool propChanged=(ShowHiddenFiles!=value);sslFTPClient.ShowHiddenFiles=value;if (propChanged)OnPropertyChanged("ShowHiddenFiles");
#pragma warning restore.
}}
[DefaultValue(32700)][Category("Transfer")][Description("The size of the application buffers used in reading and writing data.")]public override int TransferBufferSize{get{return base.TransferBufferSize;}set{
#pragma warning disable.
// The chained assignment sets all four clients to the same value. Unlike the other setters, this
// one raises the notification even when the value is unchanged.
int v;sslFTPClient.TransferBufferSize=sshFTPClient.TransferBufferSize=sshSCPClient.TransferBufferSize=httpClient.TransferBufferSize=v=value;OnPropertyChanged("TransferBufferSize");
#pragma warning restore.
}}
[Category("Transfer")][DefaultValue(4096L)][Description("The number of bytes transferred between each notification of the BytesTransferred event.")]public override long TransferNotifyInterval{get{return base.TransferNotifyInterval;}set{
#pragma warning disable.
// Copied to all four clients.
bool propChanged=(TransferNotifyInterval!=value);sslFTPClient.TransferNotifyInterval=value;sshFTPClient.TransferNotifyInterval=value;sshSCPClient.TransferNotifyInterval=value;httpClient.TransferNotifyInterval=value;if (propChanged)OnPropertyChanged("TransferNotifyInterval");
#pragma warning restore.
}}
[DefaultValue(false)][Category("Transfer")][Description("Controls if BytesTransferred event is triggered during directory listings.")]public override bool TransferNotifyListings{get{return base.TransferNotifyListings;}set{
#pragma warning disable.
// Copied to all four clients.
bool propChanged=(TransferNotifyListings!=value);sslFTPClient.TransferNotifyListings=value;sshFTPClient.TransferNotifyListings=value;sshSCPClient.TransferNotifyListings=value;httpClient.TransferNotifyListings=value;if (propChanged)OnPropertyChanged("TransferNotifyListings");
#pragma warning restore.
}}
public virtual IAsyncResult BeginInvokeCommandSSH(String command, String[] arguments, AsyncCallback callback, Object state){
#pragma warning disable.
// CheckFTPType(false) throws unless Protocol is SFTP, so the asynchronous form needs SFTP even
// though InvokeCommandSSH also accepts SCP. The identifier and argument order match the
// MethodIdentifier attribute on InvokeCommandSSH.
CheckFTPType(false);return BeginTask(MethodIdentifier.InvokeCommandSSH, false, callback, state, command, arguments);
#pragma warning restore.
}
public virtual String EndInvokeCommandSSH(IAsyncResult asyncResult){
#pragma warning disable.
// CheckAsyncResult makes sure the result came from the matching Begin call. WaitForCompletion then
// blocks until the task ends, and its result is cast to the command output.
CheckFTPType(false);CheckAsyncResult(asyncResult, MethodIdentifier.InvokeCommandSSH);
((FTPTask)asyncResult).WaitForCompletion();return (String)((FTPTask)asyncResult).GetResult();
#pragma warning restore.
}
public virtual IAsyncResult BeginChangeMode(String permissions, String path, AsyncCallback callback, Object state){
#pragma warning disable.
// SFTP only. The arguments follow ChangeMode's attribute, with permissions first and then path.
CheckFTPType(false);return BeginTask(MethodIdentifier.ChangeMode, false, callback, state, permissions, path);
#pragma warning restore.
}
public virtual FTPReply EndChangeMode(IAsyncResult asyncResult){
#pragma warning disable.
// Blocks until the task ends, then casts the stored result to FTPReply.
CheckFTPType(false);CheckAsyncResult(asyncResult, MethodIdentifier.ChangeMode);
((FTPTask)asyncResult).WaitForCompletion();return (FTPReply)((FTPTask)asyncResult).GetResult();
#pragma warning restore.
}
public virtual IAsyncResult BeginChangeOwner(int ownerID, String path, AsyncCallback callback, Object state){
#pragma warning disable.
// SFTP only; queues ChangeOwner with the owner ID and path.
CheckFTPType(false);return BeginTask(MethodIdentifier.ChangeOwner, false, callback, state, ownerID, path);
#pragma warning restore.
}
public virtual FTPReply EndChangeOwner(IAsyncResult asyncResult){
#pragma warning disable.
// Blocks until the task ends, then casts the stored result to FTPReply.
CheckFTPType(false);CheckAsyncResult(asyncResult, MethodIdentifier.ChangeOwner);
((FTPTask)asyncResult).WaitForCompletion();return (FTPReply)((FTPTask)asyncResult).GetResult();
#pragma warning restore.
}
public virtual IAsyncResult BeginChangeGroup(int groupID, String path, AsyncCallback callback, Object state){
#pragma warning disable.
// SFTP only; queues ChangeGroup with the group ID and path.
CheckFTPType(false);return BeginTask(MethodIdentifier.ChangeGroup, false, callback, state, groupID, path);
#pragma warning restore.
}
public virtual FTPReply EndChangeGroup(IAsyncResult asyncResult){
#pragma warning disable.
// Blocks until the task ends, then casts the stored result to FTPReply.
CheckFTPType(false);CheckAsyncResult(asyncResult, MethodIdentifier.ChangeGroup);
((FTPTask)asyncResult).WaitForCompletion();return (FTPReply)((FTPTask)asyncResult).GetResult();
#pragma warning restore.
}
public virtual IAsyncResult BeginCreateSymbolicLink(String linkPath, String targetPath, AsyncCallback callback, Object state){
#pragma warning disable.
// SFTP only; queues CreateSymbolicLink with the link path first and the target second.
CheckFTPType(false);return BeginTask(MethodIdentifier.CreateSymbolicLink, false, callback, state, linkPath, targetPath);
#pragma warning restore.
}
public virtual FTPReply EndCreateSymbolicLink(IAsyncResult asyncResult){
#pragma warning disable.
// Blocks until the task ends, then casts the stored result to FTPReply.
CheckFTPType(false);CheckAsyncResult(asyncResult, MethodIdentifier.CreateSymbolicLink);
((FTPTask)asyncResult).WaitForCompletion();return (FTPReply)((FTPTask)asyncResult).GetResult();
#pragma warning restore.
}
#endregion
#region Public instance events
[Description("License owner.")][DefaultValue(null)][Category("Licensing")]public override string LicenseOwner{get{return base.LicenseOwner;}set{
#pragma warning disable.
// The null checks let this setter run before the three client fields have been assigned; the HTTP
// client and base are always updated.
bool propChanged=LicenseOwner!=value;if (sslFTPClient!=null)sslFTPClient.LicenseOwner=value;if (sshFTPClient!=null)sshFTPClient.LicenseOwner=value;if (sshSCPClient!=null)sshSCPClient.LicenseOwner=value;httpClient.LicenseOwner=value;base.LicenseOwner=value;if (propChanged)OnPropertyChanged("LicenseOwner");
#pragma warning restore.
}}
[Description("License key.")][Category("Licensing")][DefaultValue(null)]public override string LicenseKey{get{return base.LicenseKey;}set{
#pragma warning disable.
// Same fan-out as LicenseOwner, with the base updated first.
bool propChanged=LicenseKey != value;base.LicenseKey=value;if (sslFTPClient!=null)sslFTPClient.LicenseKey=value;if (sshFTPClient!=null)sshFTPClient.LicenseKey=value;if (sshSCPClient!=null)sshSCPClient.LicenseKey=value;httpClient.LicenseKey=value;if (propChanged)OnPropertyChanged("LicenseKey");
#pragma warning restore.
}}
public override ILogTag LogTag{get{return base.LogTag;}set{
#pragma warning disable.
// C# chained assignment stores right to left, so the base gets the tag first and then each client
// gets the same value.
sslFTPClient.LogTag=sshFTPClient.LogTag=sshSCPClient.LogTag=base.LogTag=value;
#pragma warning restore.
}}
[Description("Occurs when the component is securing the connection to the server.")][Category("Security")]public virtual event SSLFTPSecureEventHandler SecuringConnection{add{
#pragma warning disable.
// Lock-free add and remove. The loop reads the current delegate, builds the combined or reduced
// one, and stores it with CompareExchange only if the field is unchanged; if another thread
// changed it meanwhile, it retries with the new value.
SSLFTPSecureEventHandler _eventDelegate;SSLFTPSecureEventHandler _originalValue;do{_originalValue = securingConnection;_eventDelegate = (SSLFTPSecureEventHandler)Delegate.Combine(_originalValue, value);}while((SSLFTPSecureEventHandler)System.Threading.Interlocked.CompareExchange(ref this.securingConnection,  _eventDelegate, _originalValue) != _originalValue);}remove{SSLFTPSecureEventHandler _eventDelegate;SSLFTPSecureEventHandler _originalValue;do{_originalValue = securingConnection;_eventDelegate = (SSLFTPSecureEventHandler)Delegate.Remove(_originalValue, value);}while((SSLFTPSecureEventHandler)System.Threading.Interlocked.CompareExchange(ref this.securingConnection,  _eventDelegate, _originalValue) != _originalValue);}
#pragma warning restore.
}
[Description("Occurs when the component has secured the connection to the server.")][Category("Security")]public virtual event SSLFTPSecureEventHandler SecuredConnection{add{
#pragma warning disable.
// Same compare-and-swap pattern as SecuringConnection, on the securedConnection field.
SSLFTPSecureEventHandler _eventDelegate;SSLFTPSecureEventHandler _originalValue;do{_originalValue = securedConnection;_eventDelegate = (SSLFTPSecureEventHandler)Delegate.Combine(_originalValue, value);}while((SSLFTPSecureEventHandler)System.Threading.Interlocked.CompareExchange(ref this.securedConnection,  _eventDelegate, _originalValue) != _originalValue);}remove{SSLFTPSecureEventHandler _eventDelegate;SSLFTPSecureEventHandler _originalValue;do{_originalValue = securedConnection;_eventDelegate = (SSLFTPSecureEventHandler)Delegate.Remove(_originalValue, value);}while((SSLFTPSecureEventHandler)System.Threading.Interlocked.CompareExchange(ref this.securedConnection,  _eventDelegate, _originalValue) != _originalValue);}
#pragma warning restore.
}
[Description("Occurs when the server's identity needs to be validated if ServerValidation=Callback.")][Category("Security")]public virtual event ServerValidationHandler ValidatingServer{add{
#pragma warning disable.
// Same compare-and-swap pattern. Connect reads this field to require a subscriber when
// ServerValidation is Callback.
ServerValidationHandler _eventDelegate;ServerValidationHandler _originalValue;do{_originalValue=validatingServer;_eventDelegate=(ServerValidationHandler)Delegate.Combine(_originalValue,value);}while((ServerValidationHandler)System.Threading.Interlocked.CompareExchange(ref this.validatingServer,  _eventDelegate, _originalValue) != _originalValue);}remove{ServerValidationHandler _eventDelegate;ServerValidationHandler _originalValue;do{_originalValue = validatingServer;_eventDelegate = (ServerValidationHandler)Delegate.Remove(_originalValue, value);}while((ServerValidationHandler)System.Threading.Interlocked.CompareExchange(ref this.validatingServer,  _eventDelegate, _originalValue) != _originalValue);}
#pragma warning restore.
}
#endregion
#region Protected instance fields
#pragma warning disable.
/// <summary>
/// Backing delegate for SecuringConnection, raised before the FTPS handshake.
/// </summary>
[DebuggerBrowsable(DebuggerBrowsableState.Never)]private SSLFTPSecureEventHandler securingConnection;
#pragma warning restore.
#pragma warning disable.
/// <summary>
/// Backing delegate for SecuredConnection, raised after the handshake whether or not it succeeded.
/// </summary>
[DebuggerBrowsable(DebuggerBrowsableState.Never)]private SSLFTPSecureEventHandler securedConnection;
#pragma warning restore.
#pragma warning disable.
/// <summary>
/// Backing delegate for ValidatingServer; null means nobody subscribed.
/// </summary>
[DebuggerBrowsable(DebuggerBrowsableState.Never)]private ServerValidationHandler validatingServer;
#pragma warning restore.
#endregion
/// <summary>
/// OnValidateServer is wired to every client's ValidatingServer in the constructor and re-raises
/// the request to this object's subscribers. Connect runs entirely under clientLock. A blank
/// LocalDirectory becomes the process's current directory, and a blank ServerAddress throws. Except
/// for FTP and HTTP, Callback validation without a ValidatingServer subscriber throws. SFTP or SCP
/// with an empty KnownHosts list throws unless validation is None or Callback.
/// </summary>
private void OnValidateServer(Object sender, ServerValidationEventArgs e){RaiseValidatingServer(e);}public override void Connect(){
#pragma warning disable.
// SFTP, SCP and HTTP authenticate during ActiveClient.Connect, so LoggingIn is raised before it,
// and LoggedIn(false) if it throws. Implicit FTPS ignores an FTPException from Auth. Explicit FTPS
// that gets reply 530 logs in first, then sends PBSZ 0 and PROT P; other failures rethrow. FTP
// modes log in last unless already done. Any failure closes a connected client, logging close
// errors, reports OnConnected(ex) and rethrows. PostLogin runs only after a successful login.
CheckLicense();lock (clientLock){bool loggedIn=false;try{if (LocalDirectory==null || LocalDirectory.Trim()==""){LocalDirectory=System.IO.Directory.GetCurrentDirectory();log.Debug("Set LocalDirectory to "+localDir);}if (ServerAddress==null || ServerAddress.Trim()=="")throw new ArgumentNullException("ServerAddress");OnConnecting();sslFTPClient.IsImplicitFTPS=(ftpType == FileTransferProtocol.FTPSImplicit);if (ftpType != FileTransferProtocol.FTP &&ftpType != FileTransferProtocol.HTTP &&ServerValidation==SecureFTPServerValidationType.Callback &&validatingServer==null){throw new FTPException("ServerValidation is Callback but the ValidatingServer is not being handled.");}if ((ftpType==FileTransferProtocol.SFTP ||ftpType==FileTransferProtocol.SCP) && KnownHosts.NumHosts==0){if ((ftpType==FileTransferProtocol.SFTP &&sshFTPClient.ServerValidation!=SecureFTPServerValidationType.None &&sshFTPClient.ServerValidation!=SecureFTPServerValidationType.Callback) || (ftpType==FileTransferProtocol.SCP &&sshSCPClient.ServerValidation!=SecureFTPServerValidationType.None &&sshSCPClient.ServerValidation!=SecureFTPServerValidationType.Callback)){log.Debug("ServerValidation="+ServerValidation);throw new FTPException("No known hosts provided - use SecureFTPConnection.KnownHosts to add some (safe), "+"or set ServerValidation to None (unsafe).");}}if (ftpType==FileTransferProtocol.SFTP || ftpType==FileTransferProtocol.HTTP || ftpType==FileTransferProtocol.SCP){OnLoggingIn(UserName, Password, false);}try {ActiveClient.Connect();}catch (Exception){if (ftpType==FileTransferProtocol.SFTP || ftpType==FileTransferProtocol.HTTP || ftpType==FileTransferProtocol.SCP){OnLoggedIn(UserName, Password, false);}throw;}if (autoSecure && ftpType==FileTransferProtocol.FTPSImplicit){try{sslFTPClient.Auth();}catch (FTPException e){log.Warn("Implicit FTP server does not support PBSZ/PROT - ignoring error: "+e.Message);}}else if (autoSecure && ftpType==FileTransferProtocol.FTPSExplicit){try{SecureConnection();}catch (FTPException e){if (e.ReplyCode==530 && !useUnencryptedData){log.Debug("Login required prior to PBSZ/PROT - logging in ("+e.Message+")");loggedIn=PerformAutoLogin();sslFTPClient.Pbsz(0);sslFTPClient.Prot(SSLFTPDataProtectionType.Private);}else throw;}}if (ftpType==FileTransferProtocol.SFTP || ftpType==FileTransferProtocol.HTTP || ftpType==FileTransferProtocol.SCP){OnLoggedIn(UserName, Password, true);loggedIn=true;}else if (!loggedIn)loggedIn=PerformAutoLogin();OnConnected(null);}catch (Exception ex){try{if (ActiveClient.IsConnected)Close();}catch (Exception x){log.Error(x.Message, x);}OnConnected(ex);throw;}if (loggedIn)PostLogin();}
#pragma warning restore.
}
public override void PostLogin(){
#pragma warning disable.
// SCP skips the base post-login steps. With AutoSecure under explicit FTPS, the control channel is
// cleared only here, after login, so the login exchange has already gone over the secured channel.
if (ftpType!=FileTransferProtocol.SCP)base.PostLogin();if (autoSecure && ftpType==FileTransferProtocol.FTPSExplicit && useUnencryptedCommands){log.Debug("Switching command channel to unencrypted");sslFTPClient.ClearControlChannel();}
#pragma warning restore.
}
/// <summary>
/// SFTP only; any other protocol throws NotSupportedException.
/// </summary>
internal SoftwareIdentity GetServerIdentity(SoftwareIdentity clientIdentity){if (ftpType!=FileTransferProtocol.SFTP)throw new NotSupportedException("GetServerIdentity is only supported by SFTP");return sshFTPClient.GetServerIdentity(clientIdentity);}
public void SecureConnection(){
#pragma warning disable.
// Does nothing if the control channel is already secure. Otherwise Auth runs with the current
// version range, and its last argument asks for protected data unless UseUnencryptedData is set.
// SecuredConnection fires from finally, so handlers also hear about a failed handshake, and the
// event argument then reports an insecure channel.
if (!IsControlChannelSecure){lock (clientLock){try{OnSecuringConnection();sslFTPClient.Auth(minSslVersion, maxSslVersion, !useUnencryptedData); }finally{OnSecuredConnection();}}}
#pragma warning restore.
}
internal virtual IAsyncResult BeginInvokeAdminCommand(String command, String[] arguments, AsyncCallback callback, Object state){
#pragma warning disable.
// Queues InvokeAdminCommand, with no protocol check until the task runs.
return BeginTask(MethodIdentifier.InvokeAdminCommand, false, callback, state, command, arguments);
#pragma warning restore.
}
internal virtual String EndInvokeAdminCommand(IAsyncResult asyncResult){
#pragma warning disable.
// Blocks until the task ends and returns its string result.
CheckAsyncResult(asyncResult, MethodIdentifier.InvokeAdminCommand);
((FTPTask)asyncResult).WaitForCompletion();return (String)((FTPTask)asyncResult).GetResult();
#pragma warning restore.
}
/// <summary>
/// Builds the same space-joined command line as InvokeCommandSSH, then sends it under clientLock.
/// </summary>
[MethodIdentifier(MethodIdentifier.InvokeAdminCommand, typeof(String), typeof(String[]))]internal String InvokeAdminCommand(String command, params String[] arguments){StringBuilder sb=new StringBuilder(command);if (arguments!=null){foreach (String arg in arguments){sb.Append(" ");sb.Append(arg);}}lock (clientLock){
#pragma warning disable.
// SFTP sends it as an SSH admin command. FTP and both FTPS modes send it as SITE and return the
// first line of the last valid reply. SCP and HTTP throw FTPException.
if (ftpType==FileTransferProtocol.SFTP){return sshFTPClient.ExecuteAdminCommand(sb.ToString());}else if (ftpType==FileTransferProtocol.FTP || ftpType==FileTransferProtocol.FTPSExplicit || ftpType==FileTransferProtocol.FTPSImplicit){sslFTPClient.Site(sb.ToString());return LastValidReply.ReplyData[0];}else{throw new FTPException("Admin commands cannot be used with this protocol ("+ftpType+")");}
#pragma warning restore.
}}
protected virtual void OnSecuringConnection(){
#pragma warning disable.
// The argument false marks that the channel is not yet secured.
if (areEventsEnabled && securingConnection != null)InvokeEventHandler(securingConnection, this, new SSLFTPSecureEventArgs(false));
#pragma warning restore.
}
protected virtual void OnSecuredConnection(){
#pragma warning disable.
// Reports the actual channel state, so a failed handshake raises this event with false.
if (areEventsEnabled && securedConnection != null)InvokeEventHandler(securedConnection, this, new SSLFTPSecureEventArgs(IsControlChannelSecure));
#pragma warning restore.
}
/// <summary>
/// Supplies the aggregator type that also handles this class's secure-connection events.
/// </summary>
internal override EventAggregator NewEventAggregator(){return new SecureFTPConnectionEventAggregator(this);}
protected internal void RaiseSecuredConnection(SSLFTPSecureEventArgs e){
#pragma warning disable.
// Raises SecuredConnection with caller-supplied arguments, subject to the same events-enabled and
// subscriber checks.
if (areEventsEnabled && securedConnection != null)InvokeEventHandler(securedConnection, this, e);
#pragma warning restore.
}
protected internal void RaiseSecuringConnection(SSLFTPSecureEventArgs e){
#pragma warning disable.
// Raises SecuringConnection with caller-supplied arguments, subject to the same checks.
if (areEventsEnabled && securingConnection != null)InvokeEventHandler(securingConnection, this, e);
#pragma warning restore.
}
protected internal void RaiseValidatingServer(ServerValidationEventArgs e){
#pragma warning disable.
// Silently does nothing when events are disabled or no one subscribed; Connect guards against that
// case for Callback validation.
if (areEventsEnabled && validatingServer != null)InvokeEventHandler(true, false, validatingServer, this, e);
#pragma warning restore.
}
/// <summary>
/// Unlock passes owner and key to the base and to the SSL and SFTP clients. Connect calls
/// CheckLicense first, so a failed check stops it before any client connects.
/// </summary>
public override void Unlock(string owner, string key){base.Unlock(owner, key);sslFTPClient.Unlock(owner, key);sshFTPClient.Unlock(owner, key);}internal override void CheckLicense(){licenseProps=new Util.License.LicenseProperties(owner,key);
#pragma warning disable.
Util.License.NorremexProduct[] products=new Util.License.NorremexProduct[1];licenseProps.CheckLicense("SecureFTPConnection", products);
#pragma warning restore.
}public override void WriteXml(XmlWriter writer){
#pragma warning disable.
// The base writes its own settings first, then each simple property is written by name in list
// order. Nested elements follow for the client certificate (files and passwords), the
// server-validation certificate file, the key bytes as Base64 text, the KBI prompts as prompt and
// response pairs, and the known-hosts file. A null value writes no element at all.
base.WriteXml(writer);foreach(String propName in simpleXmlProperties)SerializeProperty(writer,propName);if (ClientCertificate!=null){writer.WriteStartElement("ClientCertificate");SerializeProperty(writer,"CertFile",ClientCertificate);SerializeProperty(writer,"CertFilePassword",ClientCertificate);SerializeProperty(writer,"KeyFile",ClientCertificate);SerializeProperty(writer,"KeyFilePassword",ClientCertificate);writer.WriteEndElement();}if (ServerValidationCertificate!=null){writer.WriteStartElement("ServerValidationCertificate");SerializeProperty(writer,"CertFile",ServerValidationCertificate);writer.WriteEndElement();}if (ClientPrivateKeyBytes!=null){writer.WriteElementString("ClientPrivateKeyBytes",Encoding.ASCII.GetString(EnterpriseDT.Util.Base64.Encode(ClientPrivateKeyBytes)));}if (KBIPrompts!=null){writer.WriteStartElement("KBIPrompts");foreach (SSHAuthPrompt prompt in KBIPrompts){writer.WriteStartElement("SSHAuthPrompt");writer.WriteElementString("Prompt",prompt.Prompt);writer.WriteElementString("Response",prompt.Response);writer.WriteEndElement();}writer.WriteEndElement();}SerializeProperty(writer,"KnownHostsFile",KnownHosts);
#pragma warning restore.
}protected override void ParseXml(XmlElement element){
#pragma warning disable.
// Mirrors WriteXml in the same order. loadingProperties stays true while the properties are set.
// Each complex property whose element is missing is reset to null, so the loaded XML fully
// replaces earlier values.
base.ParseXml(element);loadingProperties=true;foreach(String propName in simpleXmlProperties)DeserializeProperty(element,propName);DeserializeClientCertificate(element);DeserializeServerValidationCertificate(element);DeserializeClientPrivateKeyBytes(element);DeserializeKBIPrompts(element);DeserializeProperty(element,"KnownHostsFile",KnownHosts);loadingProperties=false;
#pragma warning restore.
}
private void DeserializeClientCertificate(XmlElement element){
#pragma warning disable.
// CertFile and CertFilePassword are both optional. A private key is attached only when a
// certificate was created and a KeyFile element exists; its password may be missing. A missing
// ClientCertificate element clears the property.
XmlElement certElem=(XmlElement)element.SelectSingleNode("ClientCertificate");if (certElem!=null){String certFile=null;String certFilePassword=null;if (certElem.SelectSingleNode("CertFile")!=null)certFile=certElem.SelectSingleNode("CertFile").InnerText;if (certElem.SelectSingleNode("CertFilePassword")!=null)certFilePassword=certElem.SelectSingleNode("CertFilePassword").InnerText;ClientCertificate=SSLFTPCertificate.CreateFromFile(certFile,certFilePassword);if (ClientCertificate!=null){String keyFile=null;String keyFilePassword=null;if (certElem.SelectSingleNode("KeyFile")!=null)keyFile=certElem.SelectSingleNode("KeyFile").InnerText;if (certElem.SelectSingleNode("KeyFilePassword")!=null)keyFilePassword=certElem.SelectSingleNode("KeyFilePassword").InnerText;if (keyFile!=null)ClientCertificate.AssociatePrivateKey(keyFile,keyFilePassword);}}else ClientCertificate=null;
#pragma warning restore.
}
private void DeserializeServerValidationCertificate(XmlElement element){
#pragma warning disable.
// Only the certificate file path is stored for this certificate. A missing element clears the
// property.
XmlElement certElem=(XmlElement)element.SelectSingleNode("ServerValidationCertificate");if (certElem!=null){String certFile=null;if (certElem.SelectSingleNode("CertFile")!=null)certFile=certElem.SelectSingleNode("CertFile").InnerText;ServerValidationCertificate=SSLFTPCertificate.CreateFromFile(certFile);}else ServerValidationCertificate=null;
#pragma warning restore.
}
private void DeserializeClientPrivateKeyBytes(XmlElement element){
#pragma warning disable.
// Reverses WriteXml: the text is read as ASCII and Base64-decoded into bytes. A missing element
// clears the key.
XmlElement keyElem=(XmlElement)element.SelectSingleNode("ClientPrivateKeyBytes");if (keyElem!=null){String keyStr=keyElem.InnerText;ClientPrivateKeyBytes=EnterpriseDT.Util.Base64.Decode(Encoding.ASCII.GetBytes(keyStr));}else ClientPrivateKeyBytes=null;
#pragma warning restore.
}
private void DeserializeKBIPrompts(XmlElement element){
#pragma warning disable.
// Entries missing either Prompt or Response are skipped with a warning rather than failing the
// load. An empty KBIPrompts element gives an empty array, while a missing one gives null.
if(element.SelectSingleNode("KBIPrompts")!=null){ArrayList promptList=new ArrayList();XmlElement promptsElem=(XmlElement)element.SelectSingleNode("KBIPrompts");foreach(XmlElement promptElem in promptsElem.SelectNodes("SSHAuthPrompt")){String prompt=null;String response=null;if(promptElem.SelectSingleNode("Prompt")!=null)prompt=promptElem.SelectSingleNode("Prompt").InnerText;if(promptElem.SelectSingleNode("Response")!=null)response=promptElem.SelectSingleNode("Response").InnerText;if(prompt!=null && response!=null)promptList.Add(new SSHAuthPrompt(prompt,response));else log.Warn("Incomplete SSHAuthPrompt");}KBIPrompts=(SSHAuthPrompt[])promptList.ToArray(typeof(SSHAuthPrompt));}else KBIPrompts=null;
#pragma warning restore.
}
protected override void CheckFTPType(bool ftpOnly){
#pragma warning disable.
// With ftpOnly true it rejects SFTP, SCP and HTTP. With ftpOnly false it rejects every protocol
// except SFTP, SCP included.
if (ftpOnly && (ftpType==FileTransferProtocol.SFTP || ftpType==FileTransferProtocol.SCP || ftpType==FileTransferProtocol.HTTP ))throw new SSLFTPException("Method/property only valid for FTP and FTPS");else if (!ftpOnly && ftpType != FileTransferProtocol.SFTP)throw new SSLFTPException("Method/property only valid for SFTP");
#pragma warning restore.
}
private int GetDefaultServerPort(FileTransferProtocol ftpType){
#pragma warning disable.
// Implicit FTPS uses 990, SFTP and SCP use the SSH client default, and HTTP uses 80; FTP and
// explicit FTPS fall through to 21. The parameter shadows the field, so the caller chooses which
// protocol is looked up.
switch (ftpType){case FileTransferProtocol.FTPSImplicit:return 990;case FileTransferProtocol.SFTP:case FileTransferProtocol.SCP:return SSHSCPClient.DEFAULT_PORT;case FileTransferProtocol.HTTP:return 80;default:return 21;}
#pragma warning restore.
}
/// <summary>
/// Includes the directory, user name and password.
/// </summary>
public override string GetURL(){return GetURL(true,true,true);}
/// <summary>
/// For HTTP the server address is returned alone, whatever the flags say.
/// </summary>
public override string GetURL(bool includeDirectory, bool includeUserName, bool includePassword){if (Protocol==FileTransferProtocol.HTTP){return ServerAddress;}else {
#pragma warning disable.
if (includePassword==true && includeUserName==false)throw new System.ArgumentException("Cannot include password in URL without "+"also including the user-name");StringBuilder sb=new StringBuilder();switch (Protocol){case FileTransferProtocol.FTP: sb.Append("ftp"); break;case FileTransferProtocol.FTPSExplicit: sb.Append("ftps"); break;case FileTransferProtocol.FTPSImplicit: sb.Append("ftpsi"); break;case FileTransferProtocol.SFTP: sb.Append("sftp"); break;case FileTransferProtocol.SCP: sb.Append("scp"); break;}sb.Append("://");if (includeUserName){sb.Append(UserName);if (includePassword)sb.Append(":"+Password);sb.Append("@");}sb.Append(ServerAddress);if (GetDefaultServerPort(Protocol) != ServerPort)sb.Append(":"+ServerPort);if (includeDirectory){if (!ServerDirectory.StartsWith("/"))sb.Append("/");sb.Append(ServerDirectory);}return sb.ToString();
#pragma warning restore.
}}}}
