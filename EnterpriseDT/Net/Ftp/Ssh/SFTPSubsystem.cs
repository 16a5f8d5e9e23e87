/*
 * Runs the SFTP protocol over an SSH channel. Each operation takes a fresh request id, serializes
 * a request message and transmits it, then fetches the reply with the same id from the message
 * store. Replies are dispatched by exact runtime type. A status reply either signals success or
 * becomes an exception, often after raising ServerError. Open handles returned by the server are
 * kept in a shared list so that later reads, writes, stats and closes can be checked against it.
 * Initialize must run before the rest, because the server version it records decides how file
 * names are encoded.
 */
using System;
using System.Collections;
using System.IO;

using EnterpriseDT.Util.Debug;

using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;

namespace EnterpriseDT.Net.Ftp.Ssh
{
	internal class SFTPSubsystem : SSH2Channel
	{
		/// <summary>
		/// Raised with a short error text on several failure paths just before they throw, so
		/// subscribers get the server's message as well as the exception.
		/// </summary>
		public event FTPMessageHandler ServerError;

		/// <summary>
		/// Prefixes passed to each message's Log call to mark outgoing and incoming traffic.
		/// </summary>
		private const string SEND = "Send ";
		private const string REPLY = "Reply ";

		private const int VERSION = 3;
		private const int UTF8_VERSION = 4;
		/// <summary>
		/// Version reported by the server in Initialize. It stays 0 until then, so FilenameEncoding
		/// returns the configured encoding before the handshake.
		/// </summary>
		private int serverVersion;

		private static Logger log = Logger.GetLogger("SFTPSubsystem");
		
		internal const int MSG_OVERHEAD = 30;

		private SFTPMessageStore messageStore;
		
		/// <summary>
		/// Starts at 1; values are handed out only through NextRequestId, under a lock.
		/// </summary>
		private uint nextRequestId = 1;

		/// <summary>
		/// Encoding used for paths only while the server version is below 4; defaults to UTF-8.
		/// </summary>
		private System.Text.Encoding filenameEncoding = System.Text.Encoding.UTF8;
		
		/// <summary>
		/// Handle arrays returned by the server that have not been closed here. Lookups on byte
		/// arrays use reference equality, so only the exact instance registered by
		/// GetHandleResponse counts as valid; a copy with the same bytes does not.
		/// </summary>
		private ArrayList    handles=new ArrayList();
	
		public SFTPSubsystem(SSHConnection con, int local_id)
			: base(con, ChannelType.SFTP, local_id) {
		}

		internal System.Text.Encoding FilenameEncoding
		{
			get 
			{
				// For example, with serverVersion 3 a Latin-1 setting is used, while with 4 or
				// higher UTF-8 is returned whatever was set.
				if(serverVersion < 4)
					return filenameEncoding;
				else
					return System.Text.Encoding.UTF8;
			}
			set 
			{
				filenameEncoding = value;
			}
		}
		
		/// <summary>
		/// Write-only, and must be assigned before any request, since every reply is read from this
		/// store.
		/// </summary>
		internal SFTPMessageStore MessageStore {
			set {
				messageStore = value;
			}
		}

		/// <summary>
		/// Returns the current counter and advances it, under a lock so concurrent callers get
		/// distinct ids. On reaching uint.MaxValue the counter is reset to 0 and 0 is returned. The
		/// sequence therefore runs ..., MaxValue-1, 0, 1, and MaxValue itself is never issued.
		/// </summary>
		internal uint NextRequestId()
		{
			lock(this) {
				if(nextRequestId == uint.MaxValue)
					nextRequestId=0;
				return nextRequestId++;
			}
		}
		
		internal void Initialize() {
			log.Debug("Initialize(): client version: {0}", 
				VERSION);
				
			// The reply is looked up by the init message's own RequestID rather than by a value
			// from NextRequestId.
			SshFxpInit msg=new SshFxpInit(VERSION);
			SendMessage(msg);
			SFTPMessage replyMsg=messageStore.GetMessage(msg.RequestID);
			replyMsg.Log(REPLY);
			CheckReplyNotNull(replyMsg);
			
			// Only an exact SshFxpVersion reply counts as success; any other reply type raises
			// ServerError and fails the handshake.
			if(replyMsg.GetType().Equals(typeof(SshFxpVersion))) {
				serverVersion=((SshFxpVersion)replyMsg).Version;
				log.Debug("Server SFTP version: {0}", serverVersion);
			} else {
				string errMsg="SFTP subsystem failed to initialize";
				log.Error(errMsg);
                if (ServerError != null)
                {
                    ServerError(this, new FTPMessageEventArgs("Error - unexpected response " + replyMsg.Name));
                }
				throw new SFTPException(errMsg);				
			}
			log.Debug("SFTP subsystem started");
		}
		
		/// <summary>
		/// Closes the channel through the base class first, then the message store.
		/// </summary>
		internal override void Close() {
			base.Close();
			messageStore.Close();
		}

		/// <summary>
		/// Closes the whole SSH connection rather than only this channel, then the message store.
		/// </summary>
		internal void CloseImmediately() {
			_connection.Close();
			messageStore.Close();
		}
		
		/// <summary>
		/// Reads one batch of entries into children and returns the record count the reply carried,
		/// or -1 when the server answers with an EOF status. A directory with no registered handle
		/// is opened first, which stores a new handle on dir. Any other status code becomes an
		/// IOException.
		/// </summary>
		internal int ListChildren(SFTPFile dir, ArrayList children) {
			if(!IsValidHandle(dir.Handle)) {
				OpenDirectory(dir);
				if(!IsValidHandle(dir.Handle)) {
					string err="Failed to open directory: "+dir.AbsolutePath;
					log.Error("ListChildren: " + err);
					throw new IOException(err);
				}
			}

			uint requestId=NextRequestId();
			SFTPMessage msg=new SshFxpReadDir(requestId, dir.Handle);
			SendMessage(msg);
			SFTPMessage replyMsg=messageStore.GetMessage(requestId);
			replyMsg.Log(REPLY);
			CheckReplyNotNull(replyMsg);

			int recordsReceived = 0;
			if(replyMsg.GetType().Equals(typeof(SshFxpName))) {
				SshFxpName name=(SshFxpName)replyMsg;
				SFTPFile[] files=name.Files;
				for(int i=0; i<files.Length; i++) {
					// Child paths are the parent path, a slash and the entry name, e.g. /home/user
					// plus notes.txt gives /home/user/notes.txt.
					SFTPFile child=new SFTPFile(dir.AbsolutePath+"/"+files[i].Name,
						files[i].LongName, files[i].Attributes, this);
					children.Add(child);
				}
				recordsReceived = name.Length;
			} else if(replyMsg.GetType().Equals(typeof(SshFxpStatus))) {
				SshFxpStatus status=(SshFxpStatus)replyMsg;
				if(status.ErrorCode==SFTPException.SSH_FX_EOF) {
					// Success with no files remaining.
				} else {
					log.Error("ListChildren: "+status.ErrorMessage);
					throw new IOException(status.ErrorMessage);
				}
				// The value -1 marks the end of the directory, as distinct from a batch that held
				// zero entries.
				recordsReceived = -1;
			} else {
				UnexpectedReply(replyMsg);
			}
			return recordsReceived;
		}
		
		/// <summary>
		/// Resolves the path on the server first, then sends a mkdir with empty attributes and
		/// throws unless the reply is an OK status.
		/// </summary>
		internal void MakeDirectory(string path) {
			string absolutePath=GetAbsolutePath(path);
			log.Debug("Make directory: " + absolutePath);
			
			uint requestId=NextRequestId();

			SFTPMessage msg=new SshFxpMkDir(requestId, absolutePath,
				new SFTPFileAttributes(),FilenameEncoding);
			SendMessage(msg);
			VerifyRequestOK(requestId);
		}
		
		internal string GetDefaultDirectory() {
			return GetAbsolutePath(".");
		}
		
		/// <summary>
		/// Asks the server to canonicalise the path. When the server answers with a status, or with
		/// a name list that does not hold exactly one entry, the input is returned unchanged. Only
		/// an unexpected reply type throws.
		/// </summary>
		internal string GetAbsolutePath(string path) {
			uint requestId=NextRequestId();
			SFTPMessage msg=new SshFxpRealPath(requestId, path, FilenameEncoding);
			SendMessage(msg);
			SFTPMessage replyMsg=messageStore.GetMessage(requestId);
			replyMsg.Log(REPLY);
			CheckReplyNotNull(replyMsg);
			
			string absolutePath=null;
			if(replyMsg.GetType().Equals(typeof(SshFxpName))) {
				SshFxpName name=(SshFxpName)replyMsg;
				SFTPFile[] files=name.Files;
				if(files.Length!=1) {
					string err="Server responded to SSH_FXP_REALPATH with too many files";
					log.Warn("GetAbsolutePath: " + err);
					return path;
				}
				absolutePath=files[0].AbsolutePath;
			} else if(replyMsg.GetType().Equals(typeof(SshFxpStatus))) {
				SshFxpStatus status=(SshFxpStatus)replyMsg;
				log.Debug("GetAbsolutePath({0}): {1}", path, status.ErrorMessage);
				return path;
			} else {
				UnexpectedReply(replyMsg);
			}
			return absolutePath;
		}
		
		/// <summary>
		/// The handle is removed from the local list before the close is sent, so it counts as
		/// invalid afterwards even if the server rejects the close.
		/// </summary>
		internal void CloseHandle(byte[] handle) {
			ValidateHandle(handle);
			handles.Remove(handle);
			
			uint requestId=NextRequestId();
			
			SFTPMessage msg=new SshFxpClose(requestId, handle);
			SendMessage(msg);
			VerifyRequestOK(requestId);
		}
		
		internal bool IsValidHandle(byte[] handle) {
			return handles.Contains(handle);
		}

		/// <summary>
		/// Throws IOException for any handle not in the open list, including handles already closed
		/// through CloseHandle.
		/// </summary>
		internal void ValidateHandle(byte[] handle) {
			if(!IsValidHandle(handle)) {
				string msg="Invalid file handle!";
				log.Error(msg);
				throw new IOException(msg);
			}
		}
		
		/// <summary>
		/// Resolves the path, opens it to obtain a registered handle, then stats it to build an
		/// SFTPFile carrying that handle. If the stat returns a status, attributes are built
		/// locally with IsDirectory set, since the open itself has already succeeded.
		/// </summary>
		internal SFTPFile OpenDirectory(string path) {
			string absolutePath=GetAbsolutePath(path);
			
			log.Debug("Opening directory "+absolutePath);
			
			uint requestId=NextRequestId();

			SFTPMessage msg=new SshFxpOpenDir(requestId, absolutePath, FilenameEncoding);
			SendMessage(msg);
			// Throws if the server refuses the open; on success the handle is already in the open
			// list.
			byte[] handle=GetHandleResponse(requestId);
			
			requestId=NextRequestId();
			msg=new SshFxpStat(requestId, absolutePath, FilenameEncoding);
			SendMessage(msg);
			SFTPMessage replyMsg=messageStore.GetMessage(requestId);
			replyMsg.Log(REPLY);
			CheckReplyNotNull(replyMsg);
			
			SFTPFile file=null;
			if(replyMsg.GetType().Equals(typeof(SshFxpAttrs))) {
				file=new SFTPFile(absolutePath, 
					((SshFxpAttrs)replyMsg).Attributes, this);
				file.Handle=handle;
			} else if(replyMsg.GetType().Equals(typeof(SshFxpStatus))) {
				SshFxpStatus status=(SshFxpStatus)replyMsg;
				log.Warn("OpenDirectory: " + status.ErrorMessage);
				SFTPFileAttributes attrs = new SFTPFileAttributes();
				attrs.IsDirectory = true;
				file = new SFTPFile(absolutePath, attrs, this);
				file.Handle=handle;
			} else {
				UnexpectedReply(replyMsg);
			}
			return file;
		}

		
		/// <summary>
		/// Opens dir by its stored absolute path without resolving it first, and attaches the newly
		/// registered handle to dir.
		/// </summary>
		internal void OpenDirectory(SFTPFile dir) {
			log.Debug("Opening directory "+dir.AbsolutePath);

			uint requestId=NextRequestId();

			SFTPMessage msg=new SshFxpOpenDir(requestId, dir.AbsolutePath, FilenameEncoding);
			SendMessage(msg);
			byte[] handle=GetHandleResponse(requestId);

			dir.Handle=handle;
		}
		
		/// <summary>
		/// A null attrs is replaced by empty attributes. The returned SFTPFile carries only the new
		/// handle, with no attributes of its own.
		/// </summary>
		internal SFTPFile OpenFile(string absolutePath, int flags, SFTPFileAttributes attrs) {
			if(attrs==null) {
				attrs=new SFTPFileAttributes();
			}
			
			uint requestId=NextRequestId();

			SFTPMessage msg=new SshFxpOpen(requestId, absolutePath, flags, attrs, FilenameEncoding);
			SendMessage(msg);
			byte[] handle=GetHandleResponse(requestId);

			SFTPFile file=new SFTPFile(absolutePath, null, this);
			file.Handle=handle;
			
			return file;
		}
		
		internal void CloseFile(SFTPFile file) {
			CloseHandle(file.Handle);
		}
		
		/// <summary>
		/// Sends one read request and then fetches its matching reply. Returns the number of bytes
		/// copied into buffer, or -1 at end of file. The room check covers the requested count: a
		/// 4096-byte buffer at offset 1024 allows at most 3072 bytes.
		/// </summary>
		internal int ReadFile(byte[] handle, long fileOffset, 
							byte[] buffer, int bufferOffset, int readByteCount) {
			ValidateHandle(handle);
			if((buffer.Length-bufferOffset)<readByteCount) {
				string err="Output array size is smaller than read length!";
				log.Error("ReadFile: " + err);
				throw new IOException(err);
			}
			
			uint requestId = SendReadRequest(handle, fileOffset, readByteCount);
			int bytesReceived = ReceiveReadResponse(buffer, bufferOffset, requestId);
			return bytesReceived;
		}
		
		internal uint SendReadRequest(byte[] handle, long fileOffset, int requestByteCount)
		{
			SshFxpRead msg = CreateReadRequest(handle, fileOffset, requestByteCount);
			SendMessage(msg);
			return msg.RequestID;
		}

		/// <summary>
		/// Building a request without sending it lets callers batch several through SendMessages
		/// and collect each reply later by its id.
		/// </summary>
		internal SshFxpRead CreateReadRequest(byte[] handle, long fileOffset, int requestByteCount)
		{
			uint requestId=NextRequestId();
			SshFxpRead msg=new SshFxpRead(requestId, handle, fileOffset, requestByteCount);
			return msg;
		}

		/// <summary>
		/// Copies the data reply for requestId into buffer and returns its length. An EOF status
		/// returns -1 and any other status throws. Direct callers must supply room for the
		/// requested count themselves, since that check is made in ReadFile.
		/// </summary>
		internal int ReceiveReadResponse(byte[] buffer, int bufferOffset, uint requestId)
		{
			SFTPMessage replyMsg=messageStore.GetMessage(requestId);
			replyMsg.Log(REPLY);
			CheckReplyNotNull(replyMsg);
			int bytesReceived = -1;

			if(replyMsg.GetType().Equals(typeof(SshFxpData))) {
				byte[] srcData=((SshFxpData)replyMsg).DataBuffer;
				int dataLength=((SshFxpData)replyMsg).DataLength;
				// For example, a 512-byte reply with bufferOffset 100 fills buffer[100] through
				// buffer[611].
				Buffer.BlockCopy(srcData, 0, buffer, bufferOffset, dataLength);
				bytesReceived = dataLength;
			} else if(replyMsg.GetType().Equals(typeof(SshFxpStatus))) {
				SshFxpStatus status=(SshFxpStatus)replyMsg;
				if(status.ErrorCode!=SFTPException.SSH_FX_EOF) {
					log.Error("ReadFile: "+status.ErrorMessage);
					throw new IOException(status.ErrorMessage);
				}
			} else {
				UnexpectedReply(replyMsg);
			}
			return bytesReceived;
		}

		/// <summary>
		/// Sends one write and then requires an OK status, so each call waits for the reply before
		/// returning.
		/// </summary>
		internal void WriteFile(byte[] handle, long offset, byte[] data, int off, int len) {
			if(!handles.Contains(handle)) {
				string err="The handle is not valid!";
				log.Error("WriteFile: " + err);
				throw new IOException(err);
			}
			// len must fit after off; for example, a 100-byte array with off 90 allows len up to
			// 10.
			if(data.Length-off<len) {
				string err="Incorrect data array size!";
				log.Error("WriteFile: " + err);
				throw new IOException(err);
			}
			
			uint requestId=NextRequestId();
			
			SFTPMessage msg=new SshFxpWrite(requestId, handle, offset, data, off, len);
			SendMessage(msg);

			VerifyRequestOK(requestId);
		}

		/// <summary>
		/// Makes the same checks and request as WriteFile but returns the request id without
		/// reading the reply. The reply has to be collected later, e.g. with VerifyRequestOKAsync,
		/// for its status to be checked.
		/// </summary>
		internal uint WriteFileAsync(byte[] handle, long offset, byte[] data, int off, int len) {
			if(!handles.Contains(handle)) {
				string err="The handle is not valid!";
				log.Error("WriteFile: " + err);
				throw new IOException(err);
			}
			if(data.Length-off<len) {
				string err="Incorrect data array size!";
				log.Error("WriteFile: " + err);
				throw new IOException(err);
			}
			
			uint requestId=NextRequestId();
			
			SFTPMessage msg=new SshFxpWrite(requestId, handle, offset, data, off, len);
			SendMessage(msg);
			
			return requestId;
		}

		/// <summary>
		/// Read-modify-write: the current attributes are fetched so that only the owner changes.
		/// The id is stored as a decimal string, so 1000 becomes "1000".
		/// </summary>
		public void ChangeOwner(string filename, int ownerID) 
		{
			log.Debug("ChangeOwner(" + filename + "," + ownerID + ")");

			SFTPFileAttributes attrs = GetAttributes(filename);
			attrs.User = ownerID.ToString();
			SetAttributes(filename, attrs);
		}

		public void ChangeGroup(string filename, int groupID) 
		{
			log.Debug("ChangeGroup(" + filename + "," + groupID + ")");

			SFTPFileAttributes attrs = GetAttributes(filename);
			attrs.Group = groupID.ToString();
			SetAttributes(filename, attrs);
		}

		/// <summary>
		/// Unlike ChangeOwner and ChangeGroup, this fetches no current attributes, so only a single
		/// SETSTAT request is sent.
		/// </summary>
		public void ChangePermissions(string filename, int permissions) 
		{
			log.Debug("ChangePermissions(" + filename + "," + permissions + ")");

			// Blat existing permissions - group and everyone write perms can be removed if not specified
			SFTPFileAttributes attrs = new SFTPFileAttributes();
			attrs.Permissions = permissions;
			SetAttributes(filename, attrs);
		}


		public void CreateSymbolicLink(string path, string link)
		{
			uint requestId=NextRequestId();
			SshFxpSymlink msg=new SshFxpSymlink(requestId, path, link, FilenameEncoding);
			SendMessage(msg);
			VerifyRequestOK(requestId);
		}
		
		/// <summary>
		/// The path is sent as given, without the GetAbsolutePath resolution that MakeDirectory
		/// does.
		/// </summary>
		internal void RemoveDirectory(string path) {
			uint requestId=NextRequestId();
			
			SshFxpRmDir msg=new SshFxpRmDir(requestId, path, FilenameEncoding);
			SendMessage(msg);
			VerifyRequestOK(requestId);
		}

		internal void RemoveFile(string filename) {
			uint requestId=NextRequestId();
			
			SshFxpRemove msg=new SshFxpRemove(requestId, filename, FilenameEncoding);
			SendMessage(msg);
			VerifyRequestOK(requestId);
		}

		internal void RenameFile(string oldpath, string newpath) {
			uint requestId=NextRequestId();

			SshFxpRename msg=new SshFxpRename(requestId, oldpath, newpath, FilenameEncoding);
			SendMessage(msg);
			VerifyRequestOK(requestId);
		}
		
		/// <summary>
		/// Sends an extended CRC request for a byte range and reads the checksum as the first
		/// 32-bit value of the extended reply. A status reply becomes an SFTPException carrying the
		/// server's code.
		/// </summary>
		internal uint GetCrc(string path, long offset, int length)
		{
			log.Debug("GetCrc(" + path + "," + offset + "," + length + ")");

			uint requestId=NextRequestId();

			SshFxpExtendedCrc msg = new SshFxpExtendedCrc(requestId, path, offset, length);
			SendMessage(msg);

			SFTPMessage replyMsg=messageStore.GetMessage(requestId);
			CheckReplyNotNull(replyMsg);
			replyMsg.Log(REPLY);

			if(replyMsg.GetType().Equals(typeof(SshFxpExtendedReply))) 
			{
				return ((SshFxpExtendedReply)replyMsg).Remainder.ReadUInt32();
			} 
			else if(replyMsg.GetType().Equals(typeof(SshFxpStatus))) 
			{
				SshFxpStatus status=(SshFxpStatus)replyMsg;
				string msgText = status.ErrorMessage;
				log.Warn("Site: " + msgText);
				throw new SFTPException(msgText, status.ErrorCode);
			}
			else
			{
				UnexpectedReply(replyMsg);
				// Not reached at run time, because UnexpectedReply always throws; it gives this
				// path a return value.
				return 0;
			}
		}
		
		/// <summary>
		/// Exchanges identities through an extended request and parses the reply's remaining bytes
		/// into a SoftwareIdentity.
		/// </summary>
		internal SoftwareIdentity GetServerIdentity(SoftwareIdentity clientIdentity)
		{
			log.Debug("Identity(" + clientIdentity.SoftwareName + ", "
				+ clientIdentity.SoftwareVersion + ", "
				+ clientIdentity.SoftwareEdition + ", "
				+ clientIdentity.APIVersion + ", "
				+ clientIdentity.InstanceID + ")");

			uint requestId=NextRequestId();

			SshFxpExtendedIdentity msg = new SshFxpExtendedIdentity(requestId, clientIdentity);
			SendMessage(msg);

			SFTPMessage replyMsg=messageStore.GetMessage(requestId);
			CheckReplyNotNull(replyMsg);
			replyMsg.Log(REPLY);

			if(replyMsg.GetType().Equals(typeof(SshFxpExtendedReply))) 
			{
				return new SoftwareIdentity(((SshFxpExtendedReply)replyMsg).Remainder);
			} 
			else if(replyMsg.GetType().Equals(typeof(SshFxpStatus))) 
			{
				SshFxpStatus status=(SshFxpStatus)replyMsg;
				string msgText = status.ErrorMessage;
				log.Warn("Site: " + msgText);
				throw new SFTPException(msgText, status.ErrorCode);
			}
			else
			{
				UnexpectedReply(replyMsg);
				return null;
			}
		}
		
		/// <summary>
		/// Sends the command as an extended request and decodes the returned string with
		/// FilenameEncoding, so it follows the same version rule as paths.
		/// </summary>
		internal string AdminCommand(string command)
		{
			log.Debug("Site(" + command + ")");

			uint requestId=NextRequestId();

			SFTPMessage msg = new SshFxpExtendedAdmin(requestId, command);
			SendMessage(msg);

			SFTPMessage replyMsg=messageStore.GetMessage(requestId);
			CheckReplyNotNull(replyMsg);
			replyMsg.Log(REPLY);

			string replyText = null;
			if(replyMsg.GetType().Equals(typeof(SshFxpExtendedReply))) 
			{
				byte[] textData = ((SshFxpExtendedReply)replyMsg).Remainder.ReadString();
				replyText = FilenameEncoding.GetString(textData);
			}
			else if(replyMsg.GetType().Equals(typeof(SshFxpStatus))) 
			{
				SshFxpStatus status=(SshFxpStatus)replyMsg;
				string msgText = status.ErrorMessage;
				log.Warn("Site: " + msgText);
				throw new SFTPException(msgText, status.ErrorCode);
			}
			else
			{
				UnexpectedReply(replyMsg);
			}
			return replyText;
		}
	
		
		/// <summary>
		/// Stats a path by name. A status reply throws, with the path appended to the server's
		/// message.
		/// </summary>
		internal SFTPFileAttributes GetAttributes(string path) 
		{
			log.Debug("GetAttributes(" + path + ")");

			uint requestId=NextRequestId();
			SFTPMessage msg = new SshFxpStat(requestId, path, FilenameEncoding);
			SendMessage(msg);

			SFTPMessage replyMsg=messageStore.GetMessage(requestId);
			replyMsg.Log(REPLY);
			CheckReplyNotNull(replyMsg);
			SFTPFileAttributes attrs = null;
			if (replyMsg.GetType().Equals(typeof(SshFxpAttrs)))
			{
				attrs = ((SshFxpAttrs)replyMsg).Attributes;
			}
			else if (replyMsg.GetType().Equals(typeof(SshFxpStatus)))
			{
				SshFxpStatus status=(SshFxpStatus)replyMsg;
				string msgText = status.ErrorMessage + " : " + path;
				log.Debug("GetAttributes: " + msgText);
				throw new SFTPException(msgText, status.ErrorCode);
			}
			else
			{
				UnexpectedReply(replyMsg);
			}
			return attrs;
		}

		/// <summary>
		/// Uses the handle-based FSTAT while the file's handle is still open, and otherwise a
		/// path-based STAT on its absolute path.
		/// </summary>
		internal SFTPFileAttributes GetAttributes(SFTPFile file) 
		{
			
			SFTPMessage msg = null;
			uint requestId=NextRequestId();

			if(!IsValidHandle(file.Handle))
			{
				msg = new SshFxpStat(requestId, file.AbsolutePath, FilenameEncoding);
			}
			else
			{
				msg = new SshFxpFStat(requestId, file.Handle);
			}
			SendMessage(msg);

			SFTPMessage replyMsg=messageStore.GetMessage(requestId);
			replyMsg.Log(REPLY);
			CheckReplyNotNull(replyMsg);
			SFTPFileAttributes attrs = null;
			if (replyMsg.GetType().Equals(typeof(SshFxpAttrs)))
			{
				attrs = ((SshFxpAttrs)replyMsg).Attributes;
			}
			else if (replyMsg.GetType().Equals(typeof(SshFxpStatus)))
			{
				SshFxpStatus status=(SshFxpStatus)replyMsg;
				string msgText = status.ErrorMessage + " : " + file.AbsolutePath;;
				log.Warn("GetAttributes: " + msgText);
				throw new SFTPException(msgText, status.ErrorCode);
			}
			else
			{
				UnexpectedReply(replyMsg);
			}
			return attrs;
		}

		/// <summary>
		/// Handle-based, so it throws before sending anything if the file has no open handle; the
		/// string overload sets attributes by path instead.
		/// </summary>
		public void SetAttributes(SFTPFile file, SFTPFileAttributes attrs) 
		{
			ValidateHandle(file.Handle);
			
			uint requestId=NextRequestId();
			SFTPMessage msg = new SshFxpFSetStat(requestId, file.Handle, attrs);
			SendMessage(msg);
			VerifyRequestOK(requestId);
		}
		
		/// <summary>
		/// The link target comes back as a single name entry. Status replies and multi-entry
		/// replies throw IOException, rather than falling back to the input the way GetAbsolutePath
		/// does.
		/// </summary>
		public string GetSymbolicLinkTarget(string linkpath)
		{
			uint requestId=NextRequestId();
			SFTPMessage msg=new SshFxpReadlink(requestId, linkpath, FilenameEncoding);
			SendMessage(msg);
			SFTPMessage replyMsg=messageStore.GetMessage(requestId);
			replyMsg.Log(REPLY);
			CheckReplyNotNull(replyMsg);
			
			if(replyMsg.GetType().Equals(typeof(SshFxpName))) {
				SshFxpName name=(SshFxpName)replyMsg;
				SFTPFile[] files=name.Files;
				if(files.Length!=1) {
					throw new IOException("Server responded to SSH_FXP_REALLINK with too many files!");
				}
				return files[0].AbsolutePath;
			} else if(replyMsg.GetType().Equals(typeof(SshFxpStatus))) {
				SshFxpStatus status=(SshFxpStatus)replyMsg;
				throw new IOException(((SshFxpStatus)replyMsg).ErrorMessage);
			} else {
				UnexpectedReply(replyMsg);
				return null;
			}
		}
		
		public void SetAttributes(string path, SFTPFileAttributes attrs) 
		{
			uint requestId=NextRequestId();
			SFTPMessage msg = new SshFxpSetStat(requestId, path, attrs, FilenameEncoding);
			SendMessage(msg);
			VerifyRequestOK(requestId);
		}
		
		
		/// <summary>
		/// Reads the reply to an open request. A status reply raises ServerError and throws with
		/// the server's code. Otherwise the reply's handle is added to the open list, which is what
		/// lets later IsValidHandle checks succeed.
		/// </summary>
		private byte[] GetHandleResponse(uint requestId) {
			SFTPMessage msg=messageStore.GetMessage(requestId);
			msg.Log(REPLY);
			if(msg==null) {
				string err="Unexpected null server response";
				log.Error("GetHandleResponse: " + err);
				throw new SFTPException(err);
			} else if(msg.GetType().Equals(typeof(SshFxpStatus))) {
				SshFxpStatus status=(SshFxpStatus)msg;
				log.Debug("GetHandleResponse: " + status.ErrorMessage);
                if (ServerError != null)
                {
                    ServerError(this, new FTPMessageEventArgs("Error - " + status.ErrorMessage));
                }
                throw new SFTPException(status.ErrorMessage, status.ErrorCode);
			}
			
			byte[] handle= ((SshFxpHandle)msg).Handle;
			handles.Add(handle);
			
			return handle;
		}
		
		private void SendMessage(SFTPMessage msg) {
			msg.Log(SEND);
			Transmit(msg.ToByteArray());
		}
		
		/// <summary>
		/// Serializes all messages back to back into one buffer and hands it to a single Transmit
		/// call, instead of making one call per message.
		/// </summary>
		internal void SendMessages(System.Collections.Generic.IEnumerable<SFTPMessage> msgs) {
			MemoryStream stream=new MemoryStream();
			foreach(SFTPMessage msg in msgs)
			{
				msg.Log(SEND);
				byte[] data=msg.ToByteArray();
				stream.Write(data, 0, data.Length);
			}
			Transmit(stream.ToArray());
		}
		
		/// <summary>
		/// Returns false when GetMessageAsync returns null for requestId, and true for an OK
		/// status. Any other reply type or status code raises ServerError and throws SFTPException.
		/// </summary>
		internal bool VerifyRequestOKAsync(uint requestId) {
			SFTPMessage msg=messageStore.GetMessageAsync(requestId);
			if (msg==null) return false;
			msg.Log(REPLY);
			if(!msg.GetType().Equals(typeof(SshFxpStatus))) {
				String err = "Unexpected server response " + (msg==null ? "" : msg.Name);
				log.Error("VerifyRequestOK: " + err);
                if (ServerError != null && msg != null)
                {
                    ServerError(this, new FTPMessageEventArgs("Error - unexpected response " + msg.Name));
                }
				throw new SFTPException(err);
			}
			
			SshFxpStatus fxpMsg=(SshFxpStatus)msg;
			if(fxpMsg.ErrorCode!=SFTPException.SSH_FX_OK) {
				log.Error("VerifyRequestOK: " + fxpMsg.ErrorMessage);
                if (ServerError != null)
                {
                    ServerError(this, new FTPMessageEventArgs("Error - " + fxpMsg.ErrorMessage));
                }
				throw new SFTPException(fxpMsg.ErrorMessage, fxpMsg.ErrorCode);
			}
			return true;
		}
			
		/// <summary>
		/// Requires an SshFxpStatus reply with SSH_FX_OK. Any other reply type, or any other code,
		/// raises ServerError when a message exists and then throws SFTPException.
		/// </summary>
		internal void VerifyRequestOK(uint requestId) {
			SFTPMessage msg=messageStore.GetMessage(requestId);
			msg.Log(REPLY);
			if(msg==null || !msg.GetType().Equals(typeof(SshFxpStatus))) {
				String err = "Unexpected server response " + (msg==null ? "" : msg.Name);
				log.Error("VerifyRequestOK: " + err);
                if (ServerError != null && msg != null)
                {
                    ServerError(this, new FTPMessageEventArgs("Error - unexpected response " + msg.Name));
                }
				throw new SFTPException(err);
			}
			
			SshFxpStatus fxpMsg=(SshFxpStatus)msg;
			if(fxpMsg.ErrorCode!=SFTPException.SSH_FX_OK) {
				log.Error("VerifyRequestOK: " + fxpMsg.ErrorMessage);
                if (ServerError != null)
                {
                    ServerError(this, new FTPMessageEventArgs("Error - " + fxpMsg.ErrorMessage));
                }
				throw new SFTPException(fxpMsg.ErrorMessage, fxpMsg.ErrorCode);
			}
		}
		
		/// <summary>
		/// Always throws, after logging and raising ServerError with the reply's name.
		/// </summary>
		private void UnexpectedReply(SFTPMessage reply) {
			String err = "Unexpected server response (" + reply.Name + ")";
			log.Error(err);
            if (ServerError != null)
            {
                ServerError(this, new FTPMessageEventArgs("Error - unexpected response " + reply.Name));
            }
            throw new SFTPException(err);
		}

		private void CheckReplyNotNull(SFTPMessage reply) {
			if(reply == null) {
				string err="Unexpected server response (null reply)";
				log.Error(err);
				throw new SFTPException(err);
			}
		}
	}
}
