using System;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Describes the loading, saving or clearing of a connection's properties.
	/// </summary>
	public class FTPLoadSaveEventArgs : FTPEventArgs
	{
		/// <summary>
		/// What was done with the properties.
		/// </summary>
		public enum LoadSaveType
		{
			/// <summary>Properties were loaded</summary>
			Load,
			/// <summary>Properties were saved</summary>
			Save,
			/// <summary>Properties were cleared</summary>
			Clear
		}

		private LoadSaveType type;
		private string filePath;

		internal FTPLoadSaveEventArgs(LoadSaveType type, string filePath)
		{
			this.type = type;
			this.filePath = filePath;
		}

		/// <summary>
		/// What was done with the properties.
		/// </summary>
		public LoadSaveType Type
		{
			get { return type; }
		}

		/// <summary>
		/// The file loaded or saved (null if none).
		/// </summary>
		public string FilePath
		{
			get { return filePath; }
		}
	}
}
