/*
 * Runs the client side of an SFTP session over an SSH channel. Each operation takes a fresh ID
 * from NextRequestId, serializes a request and sends it through the inherited SendData. It then
 * blocks on the reply queue for the message with that ID and branches on the reply's exact type.
 * Handles returned by open requests are recorded in a local list, which close, read, write and
 * handle-attribute calls check first. Initialize2 records the server version that PathEncoding
 * consults, so path requests sent before it use the configured encoding. Failures surface as
 * SFTPException or IOException, and several paths first raise MessageReceived with an "Error - "
 * text.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using EnterpriseDT.Util.Debug;
using SftpMessageStore;
using Sftp.ExtendedReplies;
using Sftp.FileSetStat;
using Sftp.FileStat;
using Sftp.Identity;
using Sftp.Init;
using Sftp.MakeDirectory;
using Sftp.NameList;
using Sftp.OpenDirectory;
using Sftp.OpenFile;

namespace Sftp
{
	/// <summary>
	/// Implements the SFTP subsystem
	/// </summary>
    internal class SftpSubsystem : ScpChannelBase
	{
      /// <summary>
      /// Create our SFTP insatnce
      /// </summary>		
      public SftpSubsystem(ChannelHost connect, int timeout) : 
         base(connect, ChannelType.SFTP, timeout)
      {
      }

        #region Public Events
        /// <summary>
        /// Called when an error is to be reported.
        /// </summary>
        public event FTPMessageHandler MessageReceived;
        #endregion

        #region Private data
        /// <summary>
        /// SFTP status code for success; ExpectStatusOk and VerifyRequestOK accept only this value.
        /// </summary>
        private const int StatusOk = 0;
        /// <summary>
        /// SFTP status code for end of file or end of directory; ListChildren and ReceiveReadData
        /// treat it as a normal finish and return -1 instead of throwing.
        /// </summary>
        private const int StatusEof = 1;

        /// <summary>
        /// Version taken from the server's version reply in Initialize2; it stays 0 until then, so
        /// PathEncoding falls back to _encoding.
        /// </summary>
        private int mServerVersion;
        /// <summary>
        /// Source of replies matched by request ID. It must be assigned through ReplyQueue before
        /// Initialize2 or any request, since every wait goes through it; Close and Shutdown close
        /// it.
        /// </summary>
        private MessageStore _replyQueue;
		/// <summary>
		/// Next request ID to hand out; it starts at 1 and changes only under the lock in
		/// NextRequestId.
		/// </summary>
		private uint _cReqID = 1;
		/// <summary>
		/// Encoding for path strings sent to servers below version 4, and for decoding SITE replies
		/// in that case.
		/// </summary>
		private System.Text.Encoding _encoding = System.Text.Encoding.UTF8;
		/// <summary>
		/// Handles (byte arrays) obtained through GetHandleResponse and not yet closed.
		/// ArrayList.Contains and Remove compare arrays by reference, so a handle counts as open
		/// only when the caller passes the very array instance stored here, such as the one kept as
		/// an SftpFile key blob.
		/// </summary>
		private ArrayList _handles = new ArrayList();
        private static Logger _log = Logger.GetLogger("SFTPSubsystem");
        #endregion

        #region Protected methods
        /// <summary>
        /// Encoding used to turn paths into bytes in outgoing requests. For server version 4 or
        /// above the getter ignores the stored value and returns UTF-8; the setter still stores its
        /// value, which takes effect only against servers below version 4.
        /// </summary>
        internal System.Text.Encoding PathEncoding
        {
            get
            {
                if (mServerVersion >= 4)
                    return Encoding.UTF8;

                return _encoding;
            }
            set
            {
                _encoding = value;
            }
        }

        /// <summary>
        /// Write-only; the owner injects the queue here, and nothing in this class creates one.
        /// </summary>
        internal MessageStore ReplyQueue
        {
            set
            {
                _replyQueue = value;
            }
        }

        /// <summary>
        /// Gets the next request ID.
        /// </summary>
        /// <returns></returns>
        internal uint NextRequestId()
		{
			// Locking the instance keeps two concurrent callers from receiving the same ID.
			lock(this)
			{
				// Wraps before the increment could overflow, so UInt32.MaxValue is never issued.
				// For example, the call that returns 4294967294 leaves the counter at MaxValue,
				// and the next call resets it and returns 0.
				if (_cReqID == UInt32.MaxValue) _cReqID = 0;
				return _cReqID++;
			}												
		}

		/// <summary>
		/// Initializes the SFTP subsystem
		/// </summary>
        internal void Initialize2()
        {
            // Initialize connection to an SFTP subsystem

            _log.Debug("Initialize(): client version: {0}", 3);

            // The INIT request carries client version 3; its reply is looked up by the message's
            // own ID rather than one from NextRequestId, so the counter is not advanced here.
            InitMessage message = new InitMessage(3);
            SendSFTPMessage(message);
            SFTPMessage response = _replyQueue.WaitForMessage(message.GetID());
            response.Log("Reply ");

            // A null reply becomes an SFTPException before the type test below.
            CheckResponse(response);

            // Exact type comparison, as in every reply check in this class, so only an
            // SftpVersionMessage itself is accepted.
            if (response.GetType() == typeof(SftpVersionMessage))
            {
                // Once stored, a version of 4 or higher makes PathEncoding return UTF-8 for every
                // later path.
                mServerVersion = ((SftpVersionMessage)response).Version;
                _log.Debug("Server SFTP version: {0}", mServerVersion);
            }
            else
            {
                string description = "SFTP subsystem failed to initialize";
                _log.Error(description);
                // Subscribers hear about the failure before the exception propagates.
                if (this.MessageReceived != null)
                {
                    this.MessageReceived(this, new FTPMessageEventArgs("Error - unexpected response " + response.Name));
                }
                throw new SFTPException(description);
            }
            _log.Debug("SFTP subsystem started");
        }

	    /// <summary>
	    /// Closes the channel through the base class first, then the reply queue this instance was
	    /// given.
	    /// </summary>
	    internal override void Close()
	    {
	        base.Close();
	        _replyQueue.Close();
	    }

        /// <summary>
        /// Unlike Close, skips base.Close and only closes the inherited _inputHelper and the reply
        /// queue.
        /// </summary>
        internal void Shutdown()
	    {
	        _inputHelper.Close();
	        _replyQueue.Close();
	    }

        /// <summary>
        /// Gets listing of specified directory.
        /// </summary>
        /// <param name="dirEntry">Directory.</param>
        /// <param name="result">Results.</param>
        /// <returns>Count of data.</returns>
		internal int ListChildren(SftpFiles.SftpFile dirEntry, ArrayList result)
		{
			// Get handle for directory
			if (!IsOpenHandle(dirEntry.GetKeyBlob()))
			{
				// Opens the directory by its stored path and sets the new handle as the entry's
				// key blob; if the key blob is still not a registered handle afterwards, the
				// listing fails with IOException.
				LoadDirectoryHandle(dirEntry);
				if (!IsOpenHandle(dirEntry.GetKeyBlob()))
				{
					string strError = "Failed to open directory: " + dirEntry.GetPath();
                    _log.Error("ListChildren: " + strError);
					throw new IOException(strError);
				}
			}

			// Read directory
			uint id = NextRequestId();
			// Each call sends a single READDIR on the open handle and adds only that reply's
			// entries; the end of the listing is reported as -1 below.
			SFTPMessage message = new SftpReadDir.ReadDirRequest(id, dirEntry.GetKeyBlob());
			SendSFTPMessage(message);			

			SFTPMessage response = _replyQueue.WaitForMessage(id);
		    response.Log("Reply ");

            CheckResponse(response);

			int nResult = 0;

            if (response.GetType() == typeof(NameListMessage))
			{
				NameListMessage nameMessage = (NameListMessage) response;
				SftpFiles.SftpFile[] children = nameMessage.GetEntries();
				for (int i = 0; i < children.Length; i++)
				{
					// Child paths join the directory path and the entry name with "/". For
					// example, directory /home/a and name x.txt give /home/a/x.txt; the long name
					// and attributes are copied from the server's entry.
					SftpFiles.SftpFile entry = new SftpFiles.SftpFile(
						dirEntry.GetPath() + "/" + children[i].Name,
						children[i].GetLongName(),
						children[i].GetAttributes(),
						this
						);
					result.Add(entry);
				}
				// Returns the reply's Length value, not result.Count; entries are appended to
				// whatever result already holds.
				nResult = nameMessage.Length;
			}
            else if (response.GetType() == typeof(SshFxpStatus))
			{
				SshFxpStatus status = (SshFxpStatus) response;
				// EOF means the directory has no more entries; any other status code is an
				// IOException carrying the server's message.
				if (status.GetErrorCode() != StatusEof)
				{
                    _log.Error("ListChildren: " + status.GetErrorMessage());
					throw new IOException(status.GetErrorMessage());
				}
				nResult = -1;
			}
			else 
			{
				// UnexpectedResponse throws, so no count is returned for other reply types.
				UnexpectedResponse(response);
			}
			
			return nResult;
		}

		internal void MakeDirectory(string dirPath)
		{
            // The path is first resolved through a REALPATH round trip; if resolution fails,
            // GetAbsolutePath hands back the input unchanged and that is sent instead.
            string path = GetAbsolutePath( dirPath );
			_log.Debug("Make directory: " + path);
			uint id = NextRequestId();
			FileAttributeSet attribs = new FileAttributeSet();
			SFTPMessage message = new MakeDirectoryMessage(id, path, attribs, PathEncoding );
			SendSFTPMessage(message);			
            // Blocks until the server's status reply; anything but OK throws SFTPException.
            ExpectStatusOk(id);
		}

        internal string GetWorkingDirectory()
        {
            // Resolving "." through REALPATH gives the server-side current directory; if the
            // server refuses, "." itself comes back.
            return GetAbsolutePath(".");
        }

        internal string GetAbsolutePath(string path)
        {
            // Get absolute path (resolved links etc.)
            uint id = NextRequestId();
            SFTPMessage message = new SftpRealPath.RealPathRequest(id, path, PathEncoding);
            SendSFTPMessage(message);
            SFTPMessage response = _replyQueue.WaitForMessage(id);
            response.Log("Reply ");

            CheckResponse(response);

            string absolutePath = null;
            if (response.GetType() == typeof(NameListMessage))
            {
                NameListMessage nameMessage = (NameListMessage) response;
                SftpFiles.SftpFile[] entries = nameMessage.GetEntries();
                // Any entry count other than one, including zero, is logged, and the unresolved
                // input is returned instead of throwing.
                if (entries.Length != 1)
                {
                    string description = "Server responded to SSH_FXP_REALPATH with too many files";
                    _log.Warn("GetAbsolutePath: " + description);
                    return path;
                }
                absolutePath = entries[0].GetPath();
            }
            else if (response.GetType() == typeof(SshFxpStatus))
            {
                SshFxpStatus status = (SshFxpStatus) response;
                _log.Debug("GetAbsolutePath({0}): {1}", path, status.GetErrorMessage());
                // A status reply, even an error, also falls back to the input path, so callers
                // cannot tell a failed resolution from a path that was already absolute.
                return path;
            }
            else
            {
                UnexpectedResponse(response);
            }
            return absolutePath;
        }

        internal void CloseHandle(byte[] handle)
        {

            // Rejects handles not in _handles with IOException before anything is sent.
            ValidateHandle(handle);
            // The handle leaves the local list before CLOSE is sent, so even when the server
            // replies with an error status it no longer counts as open.
            _handles.Remove(handle);

            uint id = NextRequestId();
            SFTPMessage message = new CloseMessage(id, handle);
            SendSFTPMessage(message);
            ExpectStatusOk(id);
        }

		internal bool IsOpenHandle(byte[] handle)
		{
			// Reference comparison, as noted on _handles; a copy of a handle with equal bytes is
			// reported as not open.
			return _handles.Contains(handle);
		}

        /// <summary>
        /// Shared guard for CloseHandle, ReadFile and SetHandleAttributes; WriteFile and
        /// SendWriteRequest repeat the same test inline with their own messages.
        /// </summary>
        internal void ValidateHandle(byte[] handle)
        {
            if (!IsOpenHandle(handle))
            {
                string description = "Invalid file handle!";
                _log.Error(description);
                throw new IOException(description);
            }
        }

        /// <summary>
        /// Opens directory.
        /// </summary>
        /// <param name="dirPath">Directory to open.</param>
        /// <returns>File entry base.</returns>
		internal SftpFiles.SftpFile OpenDirectory(string dirPath)
		{
            // The path is made absolute first, and that resolved path is what the returned entry
            // carries.
            string path = GetAbsolutePath( dirPath );
			_log.Debug("Opening directory " + path);
			// First open directory to get its handle
			uint id = NextRequestId();
			SFTPMessage message = new OpenDirectoryMessage(id, path, PathEncoding);
			SendSFTPMessage(message);
			// GetHandleResponse registers the handle in _handles or throws on a status reply, so
			// no STAT is sent for a directory that failed to open.
			byte[] fingerprint = GetHandleResponse(id);
				
			// Now get its attributes
			id = NextRequestId();
			// A separate STAT by path fetches the attributes, because the open reply carries only
			// the handle.
			message = new SftpStat.StatRequest(id, path, PathEncoding);
			SendSFTPMessage(message);
			SFTPMessage response = _replyQueue.WaitForMessage(id);
		    response.Log("Reply ");

		    CheckResponse(response);

			SftpFiles.SftpFile fileEntryBase = null;
			if (response.GetType() == typeof(AttrsMessage))
			{
				FileAttributeSet attributes = ((AttrsMessage) response).GetAttributes();
				// Forced to true, since the entry was opened as a directory whatever the attribute
				// flags said.
				attributes.IsDirectory = true;
				fileEntryBase = new SftpFiles.SftpFile(path, attributes, this);
				fileEntryBase.SetKeyBlob(fingerprint);
			}
            else if (response.GetType() == typeof(SshFxpStatus))
			{
				// A failed STAT does not fail the open: the entry gets default attributes marked
				// as a directory and still carries the open handle.
				SshFxpStatus status = (SshFxpStatus) response;
                _log.Warn("OpenDirectory: " + status.GetErrorMessage());
				FileAttributeSet attributes = new FileAttributeSet();
				attributes.IsDirectory = true;
				fileEntryBase = new SftpFiles.SftpFile(path, attributes, this);
				fileEntryBase.SetKeyBlob(fingerprint);
			}
			else
			{
				UnexpectedResponse(response);
			}

			return fileEntryBase;
		}

		internal void LoadDirectoryHandle(SftpFiles.SftpFile fileEntry)
		{
            _log.Debug("Opening directory " + fileEntry.GetPath());
			uint id = NextRequestId();
			// Sends the entry's stored path as it is, without REALPATH resolution, and replaces
			// its key blob with the new handle.
			SFTPMessage message = new OpenDirectoryMessage(id, fileEntry.GetPath(), PathEncoding );
			SendSFTPMessage(message);
			byte[] handle = GetHandleResponse(id);
			fileEntry.SetKeyBlob(handle);
		}

		/// <summary>
		/// Opens file specified by file name.
		/// </summary>
		/// <param name="fileName">file name.</param>
		/// <param name="access">access flags.</param>
		/// <param name="fileAttributes">file attributes. if null, default attributes are used.</param>
		/// <returns>File entry with valid handle.</returns>
		internal SftpFiles.SftpFile OpenFile(string fileName, int access, FileAttributeSet fileAttributes)
		{
			// Null attributes become a default set, so the OPEN request always has one to
			// serialize.
			if (fileAttributes == null) 
			{
				fileAttributes = new FileAttributeSet();
			}

			uint id = NextRequestId();
			// The access flags are passed through unchanged, and the file name is not resolved
			// first.
			SFTPMessage message = new OpenFileMessage(id, fileName, access, fileAttributes, PathEncoding);
			SendSFTPMessage(message);
			byte[] handle = GetHandleResponse(id);
			// The returned entry has null attributes and only its path and handle set;
			// GetAttributes can fetch attributes later through the handle.
			SftpFiles.SftpFile fileEntryBase = new SftpFiles.SftpFile(fileName, null,	this);
			fileEntryBase.SetKeyBlob(handle);
			return fileEntryBase;
		}

		internal void CloseFile(SftpFiles.SftpFile fileEntry)
		{
            // Closes by the entry's key blob, so the entry must still hold the handle array
            // returned by OpenFile.
            CloseHandle(fileEntry.GetKeyBlob());
		}
	
		/// <summary>
		/// Reads from a file. 	Upon successful execution, read data are stored to result from index "index" and
		/// specified quantity of bytes. 
		/// Returns: if any bytes are read: number of bytes actually read. If none: -1
		/// IMPORTANT!!! result array size must be at least (index + length), otherwise an
		/// IOException is thrown.
		/// </summary>
		/// <param name="handle">					Handle of the file</param>
		/// <param name="position">				Position in the file</param>
		/// <param name="result">					Array where to store the read buffer</param>
		/// <param name="index">					Index of the resulting array where to start</param>
		/// <param name="length">				Number of bytes to be read.</param>
		/// <returns>								-1 if no data were read, number of bytes read otherwise.</returns>
		internal int ReadFile(byte[] handle, long position, byte[] result, int index, int length)
		{
			ValidateHandle(handle);

            // Room check for the destination. With a 100-byte result, index 80 and length 30, only
            // 20 bytes fit, so IOException is thrown before any request goes out.
            if (result.Length - index < length)
            {
                string description = "Output array size is smaller than read length!";
                _log.Error("ReadFile: " + description);
                throw new IOException(description);
            }

			// Synchronous read: one request is sent and its own reply awaited. SendReadRequest and
			// ReceiveReadData can also be called separately to keep several reads in flight and
			// collect them by ID.
			uint id = SendReadRequest(handle, position, length);
		    return ReceiveReadData(result, index, id);
		}

        /// <summary>
        /// Sends a READ without waiting; ReceiveReadData needs the returned ID to pick up the
        /// reply. Unlike ReadFile, it does not validate the handle or the buffer.
        /// </summary>
        internal uint SendReadRequest(byte[] handle, long position, int length)
        {
            SftpRead.ReadRequest request = CreateReadRequest(handle, position, length);
            SendSFTPMessage(request);
            return request.GetID();
        }

        /// <summary>
        /// Builds the request with a fresh ID but sends nothing, so callers can batch several
        /// requests through SendMessages.
        /// </summary>
        internal SftpRead.ReadRequest CreateReadRequest(byte[] handle, long position, int length)
        {
            uint id = NextRequestId();
            SftpRead.ReadRequest request = new SftpRead.ReadRequest(id, handle, position, length);
            return request;
        }

        /// <summary>
        /// Blocks for the reply to the given ID and copies its payload into result starting at
        /// index.
        /// </summary>
        internal int ReceiveReadData(byte[] result, int index, uint id)
        {
            SFTPMessage response = _replyQueue.WaitForMessage(id);
            response.Log("Reply ");
            CheckResponse(response);
            int nResult = -1;
            if (response.GetType() == typeof(DataMessage))
            {
                byte[] data = ((DataMessage)response).Data;
                int dataLength = ((DataMessage)response).Count;
                // Copies the reply's Count bytes, which may be fewer than were requested; the
                // return value tells the caller how many arrived.
                Buffer.BlockCopy(data, 0, result, index, dataLength);
                nResult = dataLength;
            }
            else if (response.GetType() == typeof(SshFxpStatus))
            {
                SshFxpStatus status = (SshFxpStatus)response;
                // EOF leaves nResult at -1, marking the end of the file; other codes throw
                // IOException.
                if (status.GetErrorCode() != StatusEof)
                {
                    _log.Error("ReadFile: " + status.GetErrorMessage());
                    throw new IOException(status.GetErrorMessage());
                }
                // else we are done reading file! 
            }
            else
            {
                UnexpectedResponse(response);
            }
            return nResult;
        }

        /// <summary>
        /// Synchronous write: validates, sends one WRITE and waits until the server confirms it
        /// with an OK status.
        /// </summary>
        internal void WriteFile(byte[] handle, long position, byte[] data, int index, int length)
		{
			if (!_handles.Contains(handle))
			{
				string description = "The handle is not valid!";
                _log.Error("WriteFile: " + description);
				throw new IOException(description);
			}
			
			// Same size rule as ReadFile: index plus length must fit in data, so a 50-byte array
			// with index 40 cannot supply 20 bytes.
			if (data.Length - index < length)
			{
				string description = "Incorrect data array size!";
                _log.Error("WriteFile: " + description);
				throw new IOException(description);
			}

			uint id = NextRequestId();
			SFTPMessage message = new SftpWriteMessage(id, handle, position, data, index, length);
			SendSFTPMessage(message);
			ExpectStatusOk(id);
		}

        /// <summary>
        /// Sends a write request without waiting for the server's reply.
        /// </summary>
        /// <param name="handle">Handle.</param>
        /// <param name="position">Position.</param>
        /// <param name="data">Data.</param>
        /// <param name="index">index.</param>
        /// <param name="length">length.</param>
        /// <returns>ID of the sent request.</returns>
        internal uint SendWriteRequest(byte[] handle, long position, byte[] data, int index, int length)
        {
            if (!_handles.Contains(handle))
            {
                string description = "The handle is not valid!";
                _log.Error("WriteFile: " + description);
                throw new IOException(description);
            }

            if (data.Length - index < length)
            {
                string description = "Incorrect data array size!";
                _log.Error("WriteFile: " + description);
                throw new IOException(description);
            }

            uint id = NextRequestId();
            SFTPMessage message = new SftpWriteMessage(id, handle, position, data, index, length);
            SendSFTPMessage(message);
            // The reply stays in the queue and is collected later by this ID, for example with
            // VerifyRequestOK or ExpectStatusOk, to learn whether the write succeeded.
            return id;
        }

		public void ChangeOwner2(string remotePath, int uid)
		{
			_log.Debug("ChangeOwner(" + remotePath + "," + uid.ToString() + ")");
			// Read-modify-write: current attributes come from STAT, the owner is replaced with the
			// number as text, and the whole set is written back. A missing path throws from
			// GetPathAttributes before anything is changed.
			FileAttributeSet attributes = GetPathAttributes(remotePath);
			attributes.UID = uid.ToString();
			SetPathAttributes(remotePath, attributes);
		}
	
		public void ChangeGroup2(string remotePath, int gid)
		{
            _log.Debug("ChangeGroup(" + remotePath + "," + gid.ToString() + ")");
			FileAttributeSet attributes = GetPathAttributes(remotePath);
			// Same pattern as ChangeOwner2, changing only the group field.
			attributes.GID = gid.ToString();
			SetPathAttributes(remotePath, attributes);
		}

		public void ChangePermissions2(string remotePath, int permissions)
		{
            _log.Debug("ChangePermissions(" + remotePath + "," + permissions.ToString() + ")");
			// Starts from a new attribute set rather than the current one, so only what
			// SetAttributes puts into it is sent.
			FileAttributeSet attributes = new FileAttributeSet();
			attributes.SetAttributes(permissions);
			SetPathAttributes(remotePath, attributes);
		}

        /// <summary>
        /// Renames a remote file or directory.
        /// </summary>
        /// <param name="oldPath">Current path.</param>
        /// <param name="newPath">New path.</param>
		internal void RenameFile(string oldPath, string newPath) 
		{
			// Both paths are sent as given, encoded with PathEncoding; success means only an OK
			// status.
			uint id = NextRequestId();
			SFTPMessage message = new SftpRename.RenameRequest(id, oldPath, newPath, PathEncoding);
			SendSFTPMessage(message);
			ExpectStatusOk(id);
		}

		internal void DeleteFile(string path)
		{
			uint id = NextRequestId();
			SFTPMessage message = new SftpRemove.RemoveRequest(id, path, PathEncoding);
			SendSFTPMessage(message);			
            ExpectStatusOk(id);
		}

		internal void RemoveDirectory(string path)
		{
            uint id = NextRequestId();
			SFTPMessage message = new SftpRmDir.RmDirRequest(id, path, PathEncoding);
			SendSFTPMessage(message);			
            ExpectStatusOk(id);
		}

		public void CreateSymbolicLink(string linkPath, string targetPath)
		{
            uint id = NextRequestId();
			// Both paths are sent unresolved; any status other than OK throws.
			SFTPMessage message = new SftpSymlink.SymlinkRequest(id, linkPath, targetPath, PathEncoding);
			SendSFTPMessage(message);			
            ExpectStatusOk(id);
		}

        internal uint GetFileCrc(string path, long position, int length)
        {
            _log.Debug("GetCrc(" + path + "," + position.ToString() + "," + length.ToString() + ")");
            uint id = NextRequestId();
            // Asks the server for a checksum over length bytes starting at position; the answer is
            // the first 32-bit value in the extended reply's data.
            SFTPMessage message = new CheckMessage(id, path, position, length);
            SendSFTPMessage(message);
            SFTPMessage response = _replyQueue.WaitForMessage(id);
            CheckResponse(response);
            response.Log("Reply ");
            if (response.GetType() == typeof(ExtendedReplyMessage))
            {
                return ((ExtendedReplyMessage)response).GetDataReader().ReadUInt32();
            }
            else if (response.GetType() == typeof(SshFxpStatus))
            {
                SshFxpStatus status = (SshFxpStatus)response;
                string errorMessage = status.GetErrorMessage();
                _log.Warn("Site: " + errorMessage);
                // The status code travels in the SFTPException, so callers can tell server error
                // kinds apart.
                throw new SFTPException(errorMessage, status.GetErrorCode());
            }
            else
            {
                UnexpectedResponse(response);
            }
            // UnexpectedResponse always throws, so no reply reaches this return.
            return 0;
        }

        internal SoftwareIdentity SendIdentity(SoftwareIdentity clientIdentity)
        {
            _log.Debug("Identity(" + clientIdentity.SoftwareName + ", " + clientIdentity.SoftwareVersion + ", " +
                             clientIdentity.SoftwareEdition + ", " + clientIdentity.APIVersion + ", " + clientIdentity.InstanceID + ")");
            uint id = NextRequestId();
            // Sends the client's identity and expects the server's identity back, parsed from the
            // extended reply data.
            SFTPMessage message = new IdentityExchangeMessage(id, clientIdentity);
            SendSFTPMessage(message);
            SFTPMessage response = _replyQueue.WaitForMessage(id);
            CheckResponse(response);
            response.Log("Reply ");
            if (response.GetType() == typeof(ExtendedReplyMessage))
            {
                return new SoftwareIdentity(((ExtendedReplyMessage)response).GetDataReader());
            }
            else if (response.GetType() == typeof(SshFxpStatus))
            {
                SshFxpStatus status = (SshFxpStatus)response;
                string errorMessage = status.GetErrorMessage();
                _log.Warn("Site: " + errorMessage);
                throw new SFTPException(errorMessage, status.GetErrorCode());
            }
            else
            {
                UnexpectedResponse(response);
            }
            return null;
        }

        internal string GetSite(string command)
        {
            _log.Debug("Site(" + command + ")");
            uint id = NextRequestId();
            // The command text goes out in a SITE request. The reply's string bytes are decoded
            // with PathEncoding, so the result depends on the server version just as paths do.
            SFTPMessage message = new SiteMessage(id, command);
            SendSFTPMessage(message);
            SFTPMessage response = _replyQueue.WaitForMessage(id);
            CheckResponse(response);
            response.Log("Reply ");
            string siteResult = null;
            if (response.GetType() == typeof(ExtendedReplyMessage))
            {
                byte[] resultBuff = ((ExtendedReplyMessage)response).GetDataReader().ReadString();
                siteResult = PathEncoding.GetString(resultBuff);
            } 
            else if (response.GetType() == typeof(SshFxpStatus))
            {
                SshFxpStatus status = (SshFxpStatus)response;
                string errorMessage = status.GetErrorMessage();
                _log.Warn("Site: " + errorMessage);
                throw new SFTPException(errorMessage, status.GetErrorCode());
            }
            else
            {
                UnexpectedResponse(response);
            }
            return siteResult;
        }

        internal FileAttributeSet GetPathAttributes(string path)
        {
            _log.Debug("GetAttributes(" + path + ")");
            uint id = NextRequestId();
            // STAT by path. An error status becomes an SFTPException whose message is the server's
            // text followed by " : " and the path.
            SFTPMessage message = new SftpStat.StatRequest(id, path, PathEncoding);
            SendSFTPMessage(message);
            SFTPMessage response = _replyQueue.WaitForMessage(id);
            response.Log("Reply ");

            CheckResponse(response);
            FileAttributeSet fileAttributes = null;
            if (response.GetType() == typeof(AttrsMessage))
            {
                fileAttributes = ((AttrsMessage) response).GetAttributes();
            }
            else if (response.GetType() == typeof(SshFxpStatus))
            {
                SshFxpStatus status = (SshFxpStatus) response;
                string msg = status.GetErrorMessage() + " : " + path;
                _log.Debug("GetAttributes: " + msg);
                throw new SFTPException(msg, status.GetErrorCode());
            }
            else
            {
                UnexpectedResponse(response);
            }
            return fileAttributes;
        }

        internal FileAttributeSet GetAttributes(SftpFiles.SftpFile fileEntry)
        {
            SFTPMessage message;
            // The ID is taken before the choice below, so whichever request is built gets it.
            uint id = NextRequestId();
            // Uses FSTAT on the handle when the entry's key blob is a registered handle, otherwise
            // STAT on the entry's path; both replies are handled alike.
            if (!_handles.Contains(fileEntry.GetKeyBlob()))
            {
                message = new SftpStat.StatRequest(id, fileEntry.GetPath(), PathEncoding);
            }
            else
            {
                message = new FileStatMessage(id, fileEntry.GetKeyBlob());
            }
            SendSFTPMessage(message);
     
            SFTPMessage response = _replyQueue.WaitForMessage(id);
            
            response.Log("Reply ");
            CheckResponse(response);
            FileAttributeSet fileAttributes = null;
            if (response.GetType() == typeof(AttrsMessage))
            {
                fileAttributes = ((AttrsMessage)response).GetAttributes();
            }
            else if (response.GetType() == typeof(SshFxpStatus))
            {
                SshFxpStatus status = (SshFxpStatus)response;
                string msg = status.GetErrorMessage() + " : " + fileEntry.GetPath();
                // Logged as a warning where GetPathAttributes logs the same case at debug level;
                // both throw.
                _log.Warn("GetAttributes: " + msg);
                throw new SFTPException(msg, status.GetErrorCode());
            }
            else
            {
                UnexpectedResponse(response);
            }
            return fileAttributes;
        }

        public void SetPathAttributes(string filename, FileAttributeSet attributes)
        {
            uint id = NextRequestId();
            // Sets attributes by path; SetHandleAttributes is the handle-based variant and needs a
            // registered handle.
            SFTPMessage message = new SftpSetStat.SetStatRequest(id, filename, attributes, PathEncoding);
            SendSFTPMessage(message);
            ExpectStatusOk(id);
        }

        public void SetHandleAttributes(SftpFiles.SftpFile fileEntry, FileAttributeSet attributes)
        {
            // Requires a registered handle, then sets the attributes through it rather than by
            // path.
            ValidateHandle(fileEntry.GetKeyBlob());
            uint id = NextRequestId();
            SFTPMessage message = new FileSetStatMessage(id, fileEntry.GetKeyBlob(), attributes);
            SendSFTPMessage(message);
            ExpectStatusOk(id);
        }

        public string ReadLink(string path)
        {
            uint id = NextRequestId();
            SFTPMessage message = new SftpReadLink.ReadLinkRequest(id, path, PathEncoding);
            SendSFTPMessage(message);
            SFTPMessage response = _replyQueue.WaitForMessage(id);
            response.Log("Reply ");

            CheckResponse(response);
            if (response.GetType() == typeof(NameListMessage))
            {
                SftpFiles.SftpFile[] entries = ((NameListMessage)response).GetEntries();
                // The READLINK reply must name exactly one entry; zero or several throw
                // IOException.
                if (entries.Length != 1)
                {
                    throw new IOException("Server responded to SSH_FXP_REALLINK with too many files!");
                }
                return entries[0].GetPath();
            }
            else if (response.GetType() == typeof(SshFxpStatus))
            {
                SshFxpStatus status = (SshFxpStatus)response;
                // Unlike the attribute methods, a status reply throws IOException here rather than
                // SFTPException.
                throw new IOException(status.GetErrorMessage());
            } 
            else
            {
                // UnexpectedResponse throws; the return only completes the branch.
                UnexpectedResponse(response);
                return null;
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// The only place a handle enters _handles. Waits for the reply to an OPEN or OPENDIR
        /// request, turns a status reply into MessageReceived plus SFTPException, and otherwise
        /// treats the reply as a handle message.
        /// </summary>
        private byte[] GetHandleResponse(uint id)
		{			
			SFTPMessage response = _replyQueue.WaitForMessage(id);
		    response.Log("Reply ");

            if (response == null)
			{
				string strError = "Unexpected null server response";
                _log.Error("GetHandleResponse: " + strError);
				throw new SFTPException(strError );
			}

			if ( response.GetType() == typeof ( SshFxpStatus ) ) 
			{				
				SshFxpStatus status = (SshFxpStatus) response;
                _log.Debug("GetHandleResponse: " + status.GetErrorMessage());
			    if (this.MessageReceived != null)
			    {
			        this.MessageReceived(this, new FTPMessageEventArgs("Error - " + status.GetErrorMessage()));
			    }
			    throw new SFTPException(status.GetErrorMessage()  , status.GetErrorCode());
			}

			// Any reply that is not a status is cast to HandleMessage. The array is registered and
			// the same instance returned, so later IsOpenHandle checks match it.
			byte[] handle = ((HandleMessage) response).GetHandle();
			_handles.Add(handle);
			return handle;
		}

		private void SendSFTPMessage(SFTPMessage message) 
		{
		    // Every outgoing message is logged before it is serialized and handed to the inherited
		    // SendData.
		    message.Log("Send ");
		    SendData(message.ToBytes());
		}

        /// <summary>
        /// Sends list of messages to the server in a single block.
        /// </summary>
        /// <param name="messages">List of messages to send.</param>
	    internal void SendMessages(IEnumerable<SFTPMessage> messages)
	    {
	        // Concatenates the serialized messages into one buffer, so a batch such as requests
	        // built by CreateReadRequest goes out in a single SendData call; replies are still
	        // collected one at a time by ID.
	        MemoryStream ms = new MemoryStream();
	        foreach (SFTPMessage message in messages)
	        {
	            message.Log("Send ");
	            byte[] messageBytes = message.ToBytes();
	            ms.Write(messageBytes, 0, messageBytes.Length);
	        }
	        SendData(ms.ToArray());
	    }

        /// <summary>
        /// Verifies, that response to given message is FXP_STATUS with OK code.
        /// </summary>
        /// <param name="id">id of request message.</param>
        /// <returns>false, if there is no corresponding message in message queue.</returns>
        internal bool VerifyRequestOK(uint id)
	    {
	        // Non-blocking counterpart of ExpectStatusOk: TryGetMessage yields null when the reply
	        // has not arrived, which is reported as false so the caller can check again later.
	        SFTPMessage message = _replyQueue.TryGetMessage(id);
            if (message == null) return false;

            message.Log("Reply ");

            if (message.GetType() != typeof(SshFxpStatus))
            {
                string strStatus = "Unexpected server response " + ((message == null) ? "" : message.Name);
                _log.Error("VerifyRequestOK: " + strStatus);
                if (this.MessageReceived != null && message != null)
                {
                    this.MessageReceived(this, new FTPMessageEventArgs("Error - unexpected response " + message.Name));
                }
                throw new SFTPException(strStatus);
            }

            SshFxpStatus status = (SshFxpStatus)message;
	        // A status arrived but is not OK: subscribers are told, then an SFTPException carries
	        // the code.
	        if (status.GetErrorCode() != StatusOk)
	        {
                _log.Error("VerifyRequestOK: " + status.GetErrorMessage());
                if (this.MessageReceived != null)
                {
                    this.MessageReceived(this, new FTPMessageEventArgs("Error - " + status.GetErrorMessage()));
                }
                throw new SFTPException(status.GetErrorMessage() ,status.GetErrorCode());
	        }
	        // True only when the reply was present and had status OK.
	        return true;
	    }

        internal void ExpectStatusOk(uint id)
        {
            // Blocks until the reply for id arrives; used after every request whose only valid
            // answer is a status.
            SFTPMessage message = _replyQueue.WaitForMessage(id);
            message.Log("Reply ");

            // Any reply that is not a status, such as a HANDLE or DATA message, is an error here.
            if (message == null || message.GetType() != typeof(SshFxpStatus))
            {
                string strStatus = "Unexpected server response " + ((message == null) ? "" : message.Name);
                _log.Error("VerifyRequestOK: " + strStatus);
                if (this.MessageReceived != null && message != null)
                {
                    this.MessageReceived(this, new FTPMessageEventArgs("Error - unexpected response " + message.Name));
                }
                throw new SFTPException(strStatus);
            }

            SshFxpStatus status = (SshFxpStatus)message;
            if (status.GetErrorCode() != StatusOk)
            {
                _log.Error("VerifyRequestOK: " + status.GetErrorMessage());
                if (this.MessageReceived != null)
                {
                    this.MessageReceived(this, new FTPMessageEventArgs("Error - " + status.GetErrorMessage()));
                }
                throw new SFTPException(status.GetErrorMessage(), status.GetErrorCode());
            }
        }

        /// <summary>
        /// Common fallback for reply types a method does not expect: it logs, notifies subscribers
        /// and always throws an SFTPException naming the reply.
        /// </summary>
        private void UnexpectedResponse(SFTPMessage response)
        {
            string description = "Unexpected server response (" + response.Name + ")";
            _log.Error(description);
            if (this.MessageReceived != null)
            {
                this.MessageReceived(this, new FTPMessageEventArgs("Error - unexpected response " + response.Name));
            }
            throw new SFTPException(description);
        }

        /// <summary>
        /// Guards against a null reply from the queue; unlike the other error helpers, it does not
        /// raise MessageReceived.
        /// </summary>
        private void CheckResponse(SFTPMessage response)
        {
            if (response == null)
            {
                string description = "Unexpected server response (null reply)";
                _log.Error(description);
                throw new SFTPException(description);
            }
        }

        #endregion

    }
}
