namespace EnterpriseDT.Net.Ftp
{
  using System;

  /// <summary>
  /// Represents asymmetric pairs of FTP listings described by FTPFile 
  /// objects.
  /// </summary>
  public class FTPFileSyncPair : IComparable
  {
    /// <summary>
    /// Constructor.
    /// </summary>
    public FTPFileSyncPair(string relativePath, FTPFile localFile,
      FTPFile remoteFile)
    {
      this.relativePath = relativePath;
      this.localFile = localFile;
      this.remoteFile = remoteFile;
    }


    /// <summary>
    /// The local file object.
    /// </summary>
    public FTPFile LocalFile
    {
      get { return localFile; }
      set { localFile = value; }
    }

    /// <summary>
    /// The remote file object.
    /// </summary>
    public FTPFile RemoteFile
    {
      get { return remoteFile; }
      set { remoteFile = value; }
    }


    /// <summary>
    /// Returns the name of the file or directory associated with the sync pair.
    /// </summary>
    public string Name
    {
      get
      {
        // One side may be null when the entry exists only locally or only remotely. The local name
        // is preferred, and this throws if both sides are null.
        return (localFile != null) ? localFile.Name : remoteFile.Name;
      }
    }


    /// <summary>
    /// Returns the relative path associated with the FTP sync pair.
    /// </summary>
    public string RelativePath
    {
      get { return relativePath; }
    }


    /// <summary>
    /// Returns the hash code for the current object.
    /// </summary>
    /// <returns>Hash code.</returns>
    public override int GetHashCode()
    {
      // Hashing and equality use only the relative path, so pairs with different file objects but
      // the same path are equal.
      return relativePath.GetHashCode();
    }


    /// <summary>
    /// Determines if the supplied object is equivalent to the current one.
    /// </summary>
    /// <param name="obj">An object to compare with this instance.</param> 
    /// <returns>True if they are equal, otherwise false.</returns>
    public override bool Equals(object obj)
    {
      // Objects of other types, and null, are never equal to a pair.
      FTPFileSyncPair fsp = obj as FTPFileSyncPair;
      return fsp != null && this.relativePath == fsp.relativePath;
    }


    /// <summary>
    /// Compares the current instance with another object of the same type.
    /// </summary>
    /// <param name="obj">An object to compare with this instance.</param> 
    /// <returns>Less than zero for where this instance precedes the supplied
    /// one, 0 for equal, and greater than zero for where this instance follows
    /// the supplied one.</returns>
    public int CompareTo(object obj)
    {
      FTPFileSyncPair fsp = (FTPFileSyncPair)obj;

      // Shallower paths sort first. For example, "a/b" (depth 1) comes before "a/b/c" (depth 2)
      // whatever the names. Paths of equal depth are ordered by culture-sensitive String.Compare.
      int greaterL = GetDepth();
      int lessL = fsp.GetDepth();

      if (greaterL < lessL)
        return -1;
      else if (greaterL > lessL)
        return 1;
      else
        return String.Compare(this.RelativePath, fsp.RelativePath);
    }


    private int GetDepth()
    {
      // Depth is the number of '/' characters, so "a/b/c" gives 2. Leading and trailing slashes
      // count too.
      const string DIR_SEP = "/";
      int count = 0;

      string s = this.RelativePath;
      for (int i = 0; i < s.Length; i++)
      {
        char c = s[i];
        if (c == DIR_SEP[0])
          count++;
      }

      return count;
    }


    /// <summary>
    /// Returns a string representation of the current FTP sync pair.
    /// </summary>
    /// <returns>String representation of an FTPSyncPair object.</returns>
    public override string ToString()
    {
      return this.RelativePath;
    }


    private string relativePath;
    private FTPFile localFile;
    private FTPFile remoteFile;
  }
}
