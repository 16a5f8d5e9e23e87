using System;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Parsers;
using Xunit;

namespace FtpShell.Tests
{
	/// <summary>
	/// The rules of the Unix and Windows LIST parsers and of the factory's choice between them.
	/// </summary>
	public class ListingParserTests
	{
		[Fact]
		public void UnixLineGivesNameWithSpacesSizeAndDate()
		{
			FTPFile file = new UnixFileParser().Parse("-rw-r--r--    1 1000     1000          123 Jan 05  2020 my file.txt");
			Assert.Equal("my file.txt", file.Name);
			Assert.Equal(123, file.Size);
			Assert.False(file.Dir);
			Assert.Equal(new DateTime(2020, 1, 5), file.LastModified);
		}

		[Fact]
		public void UnixDirectoryLinkAndMissingGroup()
		{
			var parser = new UnixFileParser();
			Assert.True(parser.Parse("drwxr-xr-x    2 ftp      ftp          4096 Mar 01 10:15 docs").Dir);
			Assert.Equal("latest", parser.Parse("lrwxrwxrwx    1 ftp      ftp            10 Mar 01 10:15 latest -> docs/v2").Name);
			FTPFile noGroup = parser.Parse("-rw-r--r--   1 owner     77 Feb 02 09:00 a.txt");
			Assert.Equal("a.txt", noGroup.Name);
			Assert.Equal(77, noGroup.Size);
			Assert.Null(parser.Parse("total 8"));
		}

		[Fact]
		public void UnixTimeWithoutYearIsNeverMoreThanADayAhead()
		{
			DateTime ahead = DateTime.Now.AddMonths(2);
			string month = ahead.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture);
			FTPFile file = new UnixFileParser().Parse("-rw-r--r-- 1 u g 1 " + month + " " + ahead.Day.ToString("00") + " 12:00 x");
			Assert.True(file.LastModified <= DateTime.Now.AddDays(1));
			Assert.Equal(12, file.LastModified.Hour);
		}

		[Fact]
		public void WindowsLinesGiveDirectoriesAndFiles()
		{
			var parser = new WindowsFileParser();
			FTPFile dir = parser.Parse("12-14-26  02:18AM       <DIR>          reports 2026");
			Assert.True(dir.Dir);
			Assert.Equal("reports 2026", dir.Name);
			FTPFile file = parser.Parse("12-14-26  02:18PM                  123 notes.txt");
			Assert.Equal(123, file.Size);
			Assert.Equal(new DateTime(2026, 12, 14, 14, 18, 0), file.LastModified);
		}

		[Fact]
		public void FactorySwitchesToTheFormatTheListingIsIn()
		{
			var factory = new FTPFileFactory("UNIX Type: L8");
			FTPFile[] files = factory.Parse(new[] { "01-02-26  03:04PM                    5 a.txt", "" });
			Assert.Single(files);
			Assert.IsType<WindowsFileParser>(factory.FileParser);
		}
	}
}
