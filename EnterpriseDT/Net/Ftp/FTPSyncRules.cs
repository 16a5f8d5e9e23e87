using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Rules used in the synchronization process.
	/// </summary>
	public class FTPSyncRules : ICloneable {
		/// <summary> 
		/// Controls the direction of synchronization.
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue(TransferDirection.UPLOAD)]
		[Description("Controls the direction of synchronization.")]
		public TransferDirection Direction { get { return direction; } set { direction = value; } }
		private TransferDirection direction = TransferDirection.UPLOAD;
		/// <summary>
		/// Determines whether or not case is ignored when matching 
		/// file-names.
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue(false)]
		[Description("Determines whether or not case is ignored when matching file-names.")]
		public bool IgnoreCase { get { return ignoreCase; } set { if (compiledFilters != null) compiledFilters = CompileFilters(fileNameFilter, filterType, value); ignoreCase = value; } }
		private bool ignoreCase = false;
		/// <summary>
		/// Causes files to be transferred regardless of date and size.
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue(false)]
		[Description("Causes files to be transferred regardless of date and size.")]
		public bool TransferAlways { get { return transferAlways; } set { transferAlways = value; } }
		private bool transferAlways = false;
		/// <summary>
		/// Controls whether or not dates are taken into consideration when
		/// performing file comparisons.
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue(false)]
		[Description("Controls whether or not dates are taken into consideration when performing file comparisons.")]
		public bool IgnoreDate { get { return ignoreDate; } set { ignoreDate = value; } }
		private bool ignoreDate = false;
		/// <summary>
		/// If TransferNewOnly is set then only files that do not exist on 
		/// the target file-system will be considered.
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue(false)]
		[Description("If TransferNewOnly is set then only files that do not exist on the target file-system will be considered.")]
		public bool TransferNewOnly { get { return transferNewOnly; } set { transferNewOnly = value; } }
		private bool transferNewOnly = false;
		/// <summary>
		/// If TransferMatchingOnly is set then only files that exist both
		/// on the source and target file-systems will be considered.
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue(false)]
		[Description("If TransferMatchingOnly is set then only files that exist both on the source and target file-systems will be considered.")]
		public bool TransferMatchingOnly { get { return transferMatchingOnly; } set { transferMatchingOnly = value; } }
		private bool transferMatchingOnly = false;
		/// <summary>
		/// When set, this flag will advise that if a file exists on the
		/// target but not on the source then that file should be deleted.
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue(false)]
		[Description("When set, this flag will advise that if a file exists on the target but not on the source then that file should be deleted.")]
		public bool DeleteIfSourceAbsent { get { return deleteIfSourceAbsent; } set { deleteIfSourceAbsent = value; } }
		private bool deleteIfSourceAbsent = false;
		/// <summary>
		/// Causes the local date to be set to that of the remote file after
		/// download.
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue(false)]
		[Description("Causes the local date to be set to that of the remote file after download.")]
		public bool SyncLocalDateAfterDownload { get { return syncLocalDateAfterDownload; } set { syncLocalDateAfterDownload = value; } }
		private bool syncLocalDateAfterDownload = false;
		/// <summary> 
		/// Controls whether the filter is an inclusion-filter or an exclusion-filter.
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue(true)]
		[Description("Controls whether the filter is an inclusion-filter or an exclusion-filter.")]
		public bool IncludeFilesInFilter { get { return includeFilesInFilter; } set { includeFilesInFilter = value; } }
		private bool includeFilesInFilter = true;
		/// <summary>
		/// Controls whether the FileNameFilter should be interpreted as
		/// a wildcard string or a regular expression.
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue(FTPFilterType.Wildcard)]
		[Description("Controls whether the FileNameFilter should be interpreted as a wildcard string or a regular expression.")]
		public FTPFilterType FilterType { get { return filterType; } set { if (compiledFilters != null)compiledFilters = CompileFilters(fileNameFilter, value, ignoreCase); filterType = value; } }
		private FTPFilterType filterType = FTPFilterType.Wildcard;
		/// <summary>
		/// Controls whether files are filtered on the client (the default)
		/// or on the server.  Requires server to support filtering.
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue(false)]
		[Description("Controls whether files are filtered on the client (the default) or on the server.  Requires server to support filtering.")]
		public bool FilterOnServer { get { return filterOnServer; } set { filterOnServer = value; } }
		private bool filterOnServer = false;
		/// <summary>
		/// Comma-separated list of wildcard or regular expressions 
		/// determining which files are synchronized.
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue(null)]
		[Description("Comma-separated list of wildcard or regular expressions determining which files are synchronized.")]
		public string FileNameFilter { get { return fileNameFilter; } set { if (value != null && value.Trim() != "") compiledFilters = CompileFilters(value, filterType, ignoreCase); else compiledFilters = null; fileNameFilter = value; } }
		private string fileNameFilter = null;
		[Browsable (false)]
		public FileFilter FilterCallback { get { return filterCallback; } set { filterCallback = value; } }
		/// <summary>
		/// Causes files in subdirectories to be included
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue (true)]
		[Description("Causes files in subdirectories to be included")]
		public bool IncludeSubdirectories  { get { return includeSubdirectories; } set { includeSubdirectories = value; } }
		private bool includeSubdirectories = true;
		/// <summary>
		/// Causes synchronization to stop when errors occur.
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue (true)]
		[Description("Causes synchronization to stop when errors occur.")]
		public bool StopOnError  { get { return stopOnError; } set { stopOnError = value; } }
		private bool stopOnError = true;
		/// <summary>
		/// Returns null when no filter is set.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		internal Regex[] GetCompiledFilters() { return compiledFilters; }
		private Regex[] compiledFilters = null;
		private FileFilter filterCallback = null;
		
		/// <summary>
		/// Rules for a plain transfer: every file matches "*" and is always transferred, whatever
		/// its date or size.
		/// </summary>
		internal static FTPSyncRules CreateTransferRules(TransferDirection direction, bool includeSubdirectories) {
			FTPSyncRules r = new FTPSyncRules();
			r.Direction = direction; 
			r.TransferAlways = true; 
			r.FileNameFilter = "*"; 
			r.IncludeSubdirectories = includeSubdirectories; 
			return r;
		}
		private Regex[] CompileFilters (string wildcardOrRegexes, FTPFilterType filterType, bool ignoreCase) {
			
			// Both ';' and ',' separate patterns, so a filter such as "*.txt;*.log" or
			// "*.txt,*.log" yields two regexes. Empty entries (for example from a trailing comma)
			// become empty patterns.
			string[] fileNameFilter = wildcardOrRegexes.Split (new char [] { ';', ',' });
			Regex[] compiledRegexes = new Regex [fileNameFilter.Length];
			for (int i = 0; i < fileNameFilter.Length; i++) {
				string regex = fileNameFilter [i];
				if (filterType != FTPFilterType.RegularExpression) {
					// In wildcard mode these regex metacharacters are escaped first, with the
					// backslash listed first so the backslashes added for the other characters are
					// not escaped again. '*' and '?' are left out so they can be turned into ".*"
					// and "." next.
					string specialChars = @"\+.{}[]^$()";
					for (int j = 0; j < specialChars.Length; j ++) {
						char specialChar = specialChars [j];
						regex = regex.Replace (specialChar.ToString(), @"\"+specialChar.ToString());
					}
					// Example: "a.b*" becomes "^a\.b.*$". The result is anchored with ^ and $, so
					// it must match the whole name.
					regex = "^" + regex.Replace ("*",".*").Replace ("?",".") + "$";
				}
				// In regular-expression mode the pattern is used exactly as given, and an invalid
				// expression throws here, from the FileNameFilter, FilterType or IgnoreCase
				// setter.
				compiledRegexes [i] = new Regex (regex, ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
			}
			return compiledRegexes;
		}
		/// <summary>
		/// The copy is shallow, so it shares the compiled Regex array and the filter callback with
		/// the original.
		/// </summary>
		public object Clone () {
			return MemberwiseClone ();
		} 

	}
}
