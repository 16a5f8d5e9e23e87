using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FtpShell.Tests
{
	/// <summary>
	/// The built program run as a process, as a user starts it.
	/// </summary>
	public class ShellProgramTests
	{
		private static (int exit, string output) Start(string workDir, params string[] args)
		{
			var info = new ProcessStartInfo("dotnet")
			{
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				RedirectStandardInput = true,
				WorkingDirectory = workDir,
			};
			info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FtpShell.dll"));
			foreach (string arg in args)
				info.ArgumentList.Add(arg);
			using var process = Process.Start(info);
			process.StandardInput.Close();
			var error = process.StandardError.ReadToEndAsync();
			string output = process.StandardOutput.ReadToEnd() + error.Result;
			Assert.True(process.WaitForExit(60000));
			return (process.ExitCode, output);
		}

		private static string TempDir() => Directory.CreateTempSubdirectory("ftpshell-run").FullName;

		[Fact]
		public void HelpPrintsUsage()
		{
			var (exit, output) = Start(TempDir(), "-h");
			Assert.Equal(0, exit);
			Assert.Contains("[user@]host[:port] [-c configfile] [-f scriptfile]", output);
		}

		[Fact]
		public void VersionPrintsVersion()
		{
			var (exit, output) = Start(TempDir(), "-v");
			Assert.Equal(0, exit);
			Assert.Contains("(built ", output);
		}

		[Fact]
		public void BadOptionOrPortIsAnError()
		{
			var (exit, output) = Start(TempDir(), "-x");
			Assert.Equal(1, exit);
			Assert.Contains("illegal option -- x", output);
			(exit, output) = Start(TempDir(), "user@host:port", "-n");
			Assert.Equal(1, exit);
			Assert.Contains("Could not determine port number", output);
		}

		[Fact]
		public void InvalidOrExpiredLicenceIsRefused()
		{
			var (exit, output) = Start(TempDir(), "-l", "Test-Owner-Ltd", "-k", "000000000007000", "-i");
			Assert.Equal(1, exit);
			Assert.Contains("Supplied license is expired", output);
			(exit, output) = Start(TempDir(), "-l", "Test-Owner-Ltd", "-k", "12-34", "-n");
			Assert.NotEqual(0, exit);
			Assert.Contains("License key is invalid", output);
		}

		[Fact]
		public void LicenceInTheConfigFileIsReadAtStart()
		{
			string dir = TempDir();
			File.WriteAllText(Path.Combine(dir, "FtpShell.dll.config"), "<?xml version=\"1.0\" encoding=\"utf-8\" ?>"
				+ "<configuration><appSettings><add key=\"license.owner\" value=\"Test-Owner-Ltd\"/>"
				+ "<add key=\"license.key\" value=\"000000000007000\"/></appSettings></configuration>");
			File.WriteAllLines(Path.Combine(dir, "script.txt"), new[] { "license", "open 127.0.0.1:1" });
			var (exit, output) = Start(dir, "-f", "script.txt");
			Assert.Contains("Production licence has expired", output);
			Assert.Contains("The license has expired", output);
			Assert.Equal(1, exit);
		}

		[Fact]
		public void ConfigThenScriptOfLocalCommandsRunWithoutTheShell()
		{
			string dir = TempDir();
			File.WriteAllText(Path.Combine(dir, "a.txt"), "x");
			File.WriteAllLines(Path.Combine(dir, "config.txt"), new[] { "set localdir=" + dir });
			File.WriteAllLines(Path.Combine(dir, "script.txt"), new[] { "lrename a.txt b.txt", "echo $user", "echo $host", "echo $port", "echo $password", "debug" });
			var (exit, output) = Start(dir, "bob@example.test:2121", "-d", "-p", "secret", "-c", "config.txt", "-f", "script.txt");
			Assert.Equal(0, exit);
			Assert.Contains("Processing configuration file config.txt", output);
			Assert.True(File.Exists(Path.Combine(dir, "b.txt")));
			Assert.Contains("bob\nexample.test\n2121\n********\nDebugging off", output.Replace("\r", ""));
			File.WriteAllLines(Path.Combine(dir, "bad.txt"), new[] { "lrename nosuch.txt c.txt", "echo never" });
			(exit, output) = Start(dir, "-f", "bad.txt");
			Assert.Equal(1, exit);
			Assert.Contains("Failed to run script bad.txt", output);
			Assert.DoesNotContain("never", output);
		}
	}
}
