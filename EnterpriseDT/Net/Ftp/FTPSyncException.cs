/*
 * An FTPException that also carries an FTPSyncResults, set by its internal constructor and
 * returned by Results, so a catcher can inspect per-file outcomes.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using EnterpriseDT.Util.Debug;
using System.Diagnostics.CodeAnalysis;
using EnterpriseDT.Util;

namespace EnterpriseDT.Net.Ftp
{
	[Serializable]
	public class FTPSyncException : FTPException
	{
		private FTPSyncResults theResults;
	
		internal FTPSyncException (string message, FTPSyncResults results) : base (message) {	
			theResults = results;
		}
	
		public FTPSyncResults Results { 
			get { 
				return theResults;
			}
		}

	}
}
