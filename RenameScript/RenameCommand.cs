/*
 * Renames a remote file. The arguments must split into exactly two names, old then new, which are
 * passed to the connection's rename before a success result is returned.
 */
using EnterpriseDT.Net.Ftp.Script;
using EnterpriseDT.Net.Ftp;

namespace RenameScript
{
	/// <summary>
	/// Summary description for RenameCommand.
	/// </summary>
	/// <exclude/>
	class RenameCommand : ScriptCommand
	{
		

		public override CommandResult Execute(ScriptEngine se, ExFTPConnection conn, string command, string arguments)
		{
			string[] nameNameNew = FilenameSplitter(arguments);
			// Any count other than two, such as one name or three, returns the error text and
			// never calls the server.
			if (nameNameNew.Length != 2)
			{
				string err = "Two filenames must be supplied";
				return new CommandResult(true, err, err); 
			}

			conn.RenameFile(nameNameNew[0],nameNameNew[1]);

			return new CommandResult("Successfully renamed " + nameNameNew[0] + " to " + nameNameNew[1],  nameNameNew[0] + " renamed to " + nameNameNew[1]);
		}

		public override string HelpMessage() 
		{
			return 	"rename remotefile1 remotefile2 (ren) - Rename a remote file from remotefile1 to remotefile2.  Note that both " +
					"parameters should be filenames, not full paths.";

		}

	}
}
