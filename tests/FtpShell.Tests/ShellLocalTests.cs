using System;
using System.IO;
using EnterpriseDT.Net.Ftp.Script;
using Xunit;

namespace FtpShell.Tests
{
	/// <summary>
	/// The shell's local commands, fed to ShellProgram's command loop as a user types them.
	/// </summary>
	public class ShellLocalTests : IDisposable
	{
		private readonly string dir = Directory.CreateTempSubdirectory("ftpshell-local").FullName;

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		/// <summary>Feeds the lines to the shell's command loop and returns what it printed</summary>
		internal static string Run(ScriptEngine engine, params string[] lines)
		{
			var output = new StringWriter();
			global::FtpShell.ShellProgram.RunCommandLoop(engine,
				new StringReader(string.Join("\n", lines) + "\n"), output);
			return output.ToString();
		}

		private ScriptEngine NewEngine()
		{
			return new ScriptEngine { LocalDir = dir };
		}

		[Fact]
		public void HelpListsCommandsAndExplainsOne()
		{
			string output = Run(NewEngine(), "help", "help ECHO", "help nosuch");
			Assert.Contains("Supported commands are", output);
			Assert.Contains("mget", output);
			Assert.Contains("echo - print the value of the supplied variable", output);
			Assert.Contains("Unknown command 'nosuch'", output);
		}

		[Fact]
		public void SetAndEchoVariables()
		{
			string output = Run(NewEngine(), "set color=blue", "shade = dark", "set copy=$color", "echo $copy",
				"echo $shade", "echo $missing", "set host=example.test", "set");
			Assert.Contains("Created variable 'color'", output);
			Assert.Contains("blue", output);
			Assert.Contains("dark", output);
			Assert.Contains("Unknown variable 'missing'", output);
			Assert.Contains("host=example.test", output);
		}

		[Fact]
		public void DebugToggles()
		{
			var engine = NewEngine();
			Assert.Contains("Debugging on", Run(engine, "debug"));
			Assert.True(engine.Debug);
			Assert.Contains("Debugging off", Run(engine, "debug"));
		}

		[Fact]
		public void RecordWritesSuccessfulCommandsAndCommentsUntilStop()
		{
			var engine = NewEngine();
			string record = Path.Combine(dir, "rec.txt");
			string output = Run(engine, "comment not recording", "record " + record, "set a=1", "comment hello",
				"nosuch command", "stop", "set b=2", "stop");
			Assert.Contains("Commands are not being recorded", output);
			Assert.Contains("Stopped recording to " + record, output);
			Assert.Contains("Recording was not active", output);
			Assert.Equal(new[] { "set a=1", "# hello" }, File.ReadAllLines(record));
		}

		[Fact]
		public void LocalRenameAndDelete()
		{
			File.WriteAllText(Path.Combine(dir, "one.txt"), "x");
			string output = Run(NewEngine(), "lrename one.txt \"two words.txt\"", "lrename one.txt", "ldel \"two words.txt\"");
			Assert.Contains("Two filenames or paths must be supplied", output);
			Assert.Contains("deleted", output);
			Assert.Empty(Directory.GetFiles(dir));
		}

		[Fact]
		public void VersionAndLicense()
		{
			var engine = NewEngine();
			string output = Run(engine, "version", "license", "licence Test-Owner-Ltd 000000000007000");
			Assert.Contains("(built ", output);
			Assert.Contains("No license found", output);
			Assert.Contains("licence has expired", output);
		}

		[Fact]
		public void UnknownOrUnconnectedCommandsFailAndQuitEndsTheLoop()
		{
			string output = Run(NewEngine(), "frobnicate", "pwd", "quit", "help");
			Assert.Contains("Unknown command 'frobnicate'", output);
			Assert.Contains("Not connected", output);
			Assert.Contains("Closing session", output);
			Assert.DoesNotContain("Supported commands", output);
		}

		[Fact]
		public void ScriptStopsAtItsFirstFailingLine()
		{
			string script = Path.Combine(dir, "script.txt");
			File.WriteAllLines(script, new[] { "# a comment", "", "set a=1", "cd /nowhere", "set b=2" });
			var engine = NewEngine();
			ScriptResult result = engine.ExecuteScript(script, false);
			Assert.True(result.ForceScriptExit);
			Assert.Contains("Not connected", result.LastException.Message);
			Assert.NotNull(engine.GetVariable("a"));
			Assert.Null(engine.GetVariable("b"));
		}
	}
}
