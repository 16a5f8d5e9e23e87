namespace EnterpriseDT.Net.Ftp {

   /// <summary>
   /// Describes an event that is fired as each batch of FTP file information is received from the server.
   /// </summary>
   public class FTPDirectoryListEventArgs : FTPEventArgs {
      private string dirPath = null;
      private FTPFile[] fileInfos = null;
      private System.Exception except = null;

      /// <summary>
      /// Path-only form leaves the file list and exception null, so Succeeded reports true while
      /// FileInfos is null.
      /// </summary>
      internal FTPDirectoryListEventArgs(string dirPath) {
         this.dirPath = dirPath;
      }
      
      internal FTPDirectoryListEventArgs(string dirPath, FTPFile[] files, System.Exception ex) {
         this.dirPath = dirPath;
         // Stores the caller's array reference, so later changes to that array show through
         // FileInfos.
         this.fileInfos = files;
         this.except = ex;
      }

      /// <summary>
      /// The file information listing.
      /// </summary>
      public FTPFile[] FileInfos {
         get {
            return fileInfos;
         }
      }

      /// <summary>
      /// The directory.
      /// </summary>
      [System.ObsoleteAttribute("Use DirectoryName or DirectoryPath")]
      [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
      public string Directory {
         get {
            // Returns the same value as DirectoryPath.
            return dirPath;
         }
      }
      
      /// <summary>
      /// The directory name.
      /// </summary>
      public string DirectoryName {
         get {
            return EnterpriseDT.Util.PathUtil.GetFileName(dirPath);
         }
      }

      /// <summary>
      /// The directory path.
      /// </summary>
      public string DirectoryPath {
         get {
            return dirPath;
         }
      }

      /// <summary>
      /// true if the directory listing was successful, or false otherwise.
      /// </summary>
      public bool Succeeded {
         get {
            // Success is judged only by the absence of an exception; FileInfos may still be null
            // or empty.
            return except == null;
         }
      }

      /// <summary>
      /// The reason for listing failure (or null if none).
      /// </summary>
      public System.Exception Exception {
         get {
            return except;
         }
      }
   }
}
