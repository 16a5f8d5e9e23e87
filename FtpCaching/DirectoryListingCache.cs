/*
 * Keeps an in-memory copy of remote directory listings for one ExFTPConnection and patches it from
 * that connection's events instead of listing again. The constructor subscribes six handlers. Each
 * handler acts only on a successful operation, or on a listing with non-null results, and passes
 * the work to a private helper that edits a Hashtable mapping each directory path to an ArrayList
 * of FTPFile. The helpers resolve event paths against the connection's current ServerDirectory,
 * then split them into a name and a parent folder. Callers read through GetFiles, and Detach
 * removes the subscriptions.
 */
namespace FtpCaching
{
  using System.Collections;
  using EnterpriseDT.Net.Ftp;

  /// <summary>
  /// Implements a directory cache for a FTP file system.
  /// </summary>
  internal class DirectoryListingCache
  {
    /// <summary>
    /// Initializes a new instance of the DirectoryListingCache class.
    /// </summary>
    /// <param name="ftpConn">FTP connection for which we want to cache 
    /// directories.</param>
    public DirectoryListingCache(ExFTPConnection ftpConn)
    {
      connection = ftpConn;
      ftpConn.CreatedDirectory += new FTPDirectoryEventHandler(OnCreatedDirectory);
      ftpConn.DirectoryListed += new FTPDirectoryListEventHandler(OnDirectoryListed);
      ftpConn.Deleted += new FTPFileTransferEventHandler(OnDeleted);
      ftpConn.Uploaded += new FTPFileTransferEventHandler(OnUploaded);
      ftpConn.RenamedFile += new FTPFileRenameEventHandler(OnRenamedFile);
      ftpConn.DeletedDirectory += new FTPDirectoryEventHandler(OnDeletedDirectory);
    }


    /// <summary>
    /// Returns the cached file list given a directory path.
    /// </summary>
    public FTPFile[] GetFiles(string directoryPath)
    {
      // A null result means the directory was never listed or its entry was dropped; an empty
      // array means a cached empty directory.
      if (!directoryCache.ContainsKey(directoryPath))
        return null;

      // Returns a new array on each call, but its elements are the cached FTPFile objects, so
      // later in-place edits show through arrays already handed out.
      return (FTPFile[])((ArrayList)directoryCache[directoryPath]).ToArray(typeof(FTPFile));
    }


    private void OnDeletedDirectory(object sender, FTPDirectoryEventArgs e)
    {
      if (e.Succeeded)
      {
        // The tree is removed by its absolute path, then the directory's own entry is taken out of
        // its parent's listing; RemoveFile resolves the relative path itself.
        RemoveDirectoryTree(EnterpriseDT.Util.PathUtil.GetAbsolutePath(connection.ServerDirectory, e.OldDirectoryPath));
        RemoveFile(e.OldDirectoryPath);
      }
    }


    private void OnRenamedFile(object sender, FTPFileRenameEventArgs e)
    {
      if (e.Succeeded)
        RenameFile(e.OldFilePath, e.NewFilePath);
    }


    private void OnUploaded(object sender, FTPFileTransferEventArgs e)
    {
      if (e.Succeeded)
        UpdateFile(e.RemotePath, e.RemoteFileSize, e.LastWriteTime);
    }


    private void OnCreatedDirectory(object sender, FTPDirectoryEventArgs e)
    {
      if (e.Succeeded)
        AddDirectory(e.NewDirectoryPath, e.CreationTime);
    }


    private void OnDeleted(object sender, FTPFileTransferEventArgs e)
    {
      if (e.Succeeded)
        RemoveFile(e.RemotePath);
    }


    private void OnDirectoryListed(object sender, FTPDirectoryListEventArgs e)
    {
      // Stores a copy, so later edits to the cache leave the event's data alone, and any listing
      // held under the same key is replaced. The key is the path exactly as the event gives it,
      // not resolved against ServerDirectory.
      if (e.FileInfos != null)
        directoryCache[e.DirectoryPath] = new ArrayList(e.FileInfos);
    }


    /// <summary>
    /// Disengages the cache from any events raised by the current file system.
    /// </summary>
    /// <remarks>If you are no longer using the file system for which this cache
    /// was created, call this method so the cache no longer handles its
    /// events. Otherwise the file system object stays referenced by the
    /// cache and the cache keeps being updated by it.
    /// </remarks>
    public void Detach()
    {
      // A new delegate for the same instance method compares equal to the one added in the
      // constructor, so -= removes it.
      connection.CreatedDirectory -= new FTPDirectoryEventHandler(OnCreatedDirectory);
      connection.DirectoryListed -= new FTPDirectoryListEventHandler(OnDirectoryListed);
      connection.Deleted -= new FTPFileTransferEventHandler(OnDeleted);
      connection.Uploaded -= new FTPFileTransferEventHandler(OnUploaded);
      connection.RenamedFile -= new FTPFileRenameEventHandler(OnRenamedFile);
      connection.DeletedDirectory -= new FTPDirectoryEventHandler(OnDeletedDirectory);
    }


    /// <summary>
    /// Clears the cache of any information.
    /// </summary>
    public void ClearCache()
    {
      directoryCache.Clear();
    }


    public void RemoveDirectoryTree(string directoryPath)
    {
      ArrayList keysToRemove = new ArrayList();
      // Matches every key that begins with directoryPath, which covers the directory and its
      // cached subdirectories. Keys are gathered first because removing from a Hashtable while
      // enumerating its Keys throws InvalidOperationException.
      foreach (string key in directoryCache.Keys)
        if (key.StartsWith(directoryPath))
          keysToRemove.Add(key);
      foreach (string key in keysToRemove)
        directoryCache.Remove(key);
    }


    private void AddDirectory(string directoryPath, System.DateTime creationTime)
    {
      // With nothing cached there is no listing to patch, so the new directory's own empty listing
      // is not recorded either.
      if (directoryCache.Count == 0)
        return;

      string absolutePath = EnterpriseDT.Util.PathUtil.GetAbsolutePath(connection.ServerDirectory, directoryPath);
      string name = EnterpriseDT.Util.PathUtil.GetFileName(absolutePath);
      string folderPath = EnterpriseDT.Util.PathUtil.GetFolderPath(absolutePath);

      if (directoryCache.ContainsKey(folderPath))
      {
        ArrayList files = (ArrayList)directoryCache[folderPath];
        files.Add(new FTPFile(name, 0, true, creationTime));
      }

      // The new directory is cached with an empty listing, which replaces any listing held under
      // the same path.
      directoryCache[absolutePath] = new ArrayList();
    }


    private void UpdateFile(string remotePath, long size, System.DateTime lastWriteTime)
    {
      if (directoryCache.Count == 0)
        return;

      string absolutePath = EnterpriseDT.Util.PathUtil.GetAbsolutePath(connection.ServerDirectory, remotePath);
      string name = EnterpriseDT.Util.PathUtil.GetFileName(absolutePath);
      string folderPath = EnterpriseDT.Util.PathUtil.GetFolderPath(absolutePath);

      if (directoryCache.ContainsKey(folderPath))
      {
        ArrayList files = (ArrayList)directoryCache[folderPath];

        // An existing entry is changed in place, so arrays already returned by GetFiles see the
        // new size and time; a name not found is appended. If the parent folder isn't cached, the
        // upload is ignored.
        FTPFile file = FindFile(name, files);
        if (file != null)
        {
          file.Size = size;
          file.LastModified = lastWriteTime;
        }
        else
        {
          files.Add(new FTPFile(name, size, false, lastWriteTime));
        }
      }
    }


    private void RemoveFile(string remotePath)
    {
      if (directoryCache.Count == 0)
        return;

      string absolutePath = EnterpriseDT.Util.PathUtil.GetAbsolutePath(connection.ServerDirectory, remotePath);
      string name = EnterpriseDT.Util.PathUtil.GetFileName(absolutePath);
      string folderPath = EnterpriseDT.Util.PathUtil.GetFolderPath(absolutePath);

      if (directoryCache.ContainsKey(folderPath))
      {
        ArrayList files = (ArrayList)directoryCache[folderPath];

        FTPFile file = FindFile(name, files);
        if (file != null)
          files.Remove(file);
      }
    }


    private void RenameFile(string oldPath, string newPath)
    {
      if (directoryCache.Count == 0)
        return;

      string oldAbsolutePath = EnterpriseDT.Util.PathUtil.GetAbsolutePath(connection.ServerDirectory, oldPath);
      string oldName = EnterpriseDT.Util.PathUtil.GetFileName(oldAbsolutePath);
      string oldFolderPath = EnterpriseDT.Util.PathUtil.GetFolderPath(oldAbsolutePath);
      string newAbsolutePath = EnterpriseDT.Util.PathUtil.GetAbsolutePath(connection.ServerDirectory, newPath);
      string newName = EnterpriseDT.Util.PathUtil.GetFileName(newAbsolutePath);
      string newFolderPath = EnterpriseDT.Util.PathUtil.GetFolderPath(newAbsolutePath);

      // If the renamed path was itself a cached directory, its listing moves to the new key.
      if (directoryCache.ContainsKey(oldAbsolutePath))
      {
        directoryCache[newAbsolutePath] = directoryCache[oldAbsolutePath];
        directoryCache.Remove(oldAbsolutePath);
      }

      ArrayList oldFolderFiles = null;
      FTPFile oldFile = null;

      if (directoryCache.ContainsKey(oldFolderPath))
      {
        oldFolderFiles = (ArrayList)directoryCache[oldFolderPath];
        oldFile = FindFile(oldName, oldFolderFiles);
      }

      ArrayList newFolderFiles = null;
      FTPFile existingFile = null;

      if (directoryCache.ContainsKey(newFolderPath))
      {
        newFolderFiles = (ArrayList)directoryCache[newFolderPath];
        existingFile = FindFile(newName, newFolderFiles);
      }

      // Both entries are removed before the moved one is added. So renaming a.txt over b.txt in
      // one cached folder leaves a single entry: the former a.txt object, with its Path set to the
      // new absolute path.
      if (oldFile != null)
        oldFolderFiles.Remove(oldFile);
      if (existingFile != null)
        newFolderFiles.Remove(existingFile);

      if (newFolderFiles != null)
      {
        if (oldFile != null)
        {
          oldFile.Path = newAbsolutePath;
          newFolderFiles.Add(oldFile);
        }
        else
          RemoveDirectoryTree(newFolderPath);
      }
    }


    private FTPFile FindFile(string name, ArrayList files)
    {
      // Linear search using case-sensitive string equality; returns the first match, or null when
      // there is none.
      foreach (FTPFile file in files)
        if (file.Name == name)
          return file;

      return null;
    }


    private ExFTPConnection connection;
    /// <summary>
    /// Keys are directory path strings; values are ArrayLists of FTPFile.
    /// </summary>
    private Hashtable directoryCache = new Hashtable();
  }
}
