/*
 * Each test gets a fresh instance that resets the tests' registry, points search_url at its own
 * HttpListener and serves whatever the swappable answer delegate returns, recording every raw URL
 * in requests. Two tests instead start DesktopSearch.exe and GDSFileRevisionHistory.exe under mono
 * as separate processes and poll the log file for their result. The others build GDSFileRevision
 * directly and check the queries it sends, how it follows the activation link, both history
 * layouts, paging, and Log's level thresholds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using GDSFileRevisionHistory;
using Microsoft.Win32;
using Xunit;

// The history program's jobs, run from the install folder against the desktop search stand-in; then the
// rules of GDSFileRevision and Log, against pages that the test serves.
public class HistoryTests : IDisposable
{
	/// <summary>
	/// A space, hyphen, plus and angle brackets all need escaping in a URL, so Queries can show
	/// whether the name arrives exactly as written.
	/// </summary>
	const string Document = "/d/my notes-1+<2>.txt";
	const string Footer = "<table><tr><td>footer</td></tr></table></html>";
	static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../"));
	static readonly string LogFile = TestRegistry.Folder + "history.log";
	readonly HttpListener listener = new HttpListener();
	readonly List<string> requests = new List<string>();
	readonly string server = "http://127.0.0.1:" + FreePort();
	/// <summary>
	/// By default every page is empty, so no search finds the file and Revisions returns null.
	/// </summary>
	Func<string, string> answer = url => "<html></html>";

	public HistoryTests()
	{
		TestRegistry.Clear();
		Setting("LogLevel", "1");
		Setting("LogFile", LogFile);
		// The "token" in this URL is the prefix that the activation test matches requests against.
		TestRegistry.Write(Registry.CurrentUser, @"Software\Google\Google Desktop\API", "search_url", server + "/search&s=token?q=");
		listener.Prefixes.Add(server + "/");
		listener.Start();
		// Serve runs in the background so that a thread still blocked in GetContext doesn't keep
		// the test process alive.
		new Thread(Serve) { IsBackground = true }.Start();
	}

	public void Dispose()
	{
		listener.Close();
	}

	static void Setting(string name, string value)
	{
		TestRegistry.Write(Registry.LocalMachine, TestRegistry.Settings, name, value);
	}

	static int FreePort()
	{
		// Port 0 lets the system pick an unused loopback port; the probe is stopped at once so the
		// listener or DesktopSearch.exe can bind that port.
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		return port;
	}

	void Serve()
	{
		try
		{
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				// Serve runs on its own thread, so each URL is added to requests under a lock.
				lock (requests) requests.Add(context.Request.RawUrl);
				// answer is read again for each request, so a test can replace it between calls.
				byte[] page = Encoding.UTF8.GetBytes(answer(context.Request.RawUrl));
				context.Response.OutputStream.Write(page, 0, page.Length);
				context.Response.Close();
			}
		}
		catch (Exception) { }	// the listener was closed
	}

	/// <summary>
	/// Setting File and then reading Revisions makes GDSFileRevision search for the file and read
	/// its history from this listener.
	/// </summary>
	static GDSFileRevision.FileRevision[] Revisions(string file)
	{
		GDSFileRevision history = new GDSFileRevision();
		history.File = file;
		return history.Revisions;
	}

	/// <summary>
	/// Offers one result whose History link has the same form as DesktopSearch's result links.
	/// </summary>
	static string Found(string file)
	{
		return "<html><p>" + file + " <A class=c href='/versions?id=1'>History</A></p></html>";
	}

	// The newer history layout: a table a revision, ten a page from &start=.
	string Newer(int count, string url)
	{
		// start is the number after "&start=" (seven characters) up to the end of the URL:
		// "/versions?id=1&start=10" gives 10, and with count 13 that page holds only rows 10 to
		// 12.
		int start = url.Contains("&start=") ? int.Parse(url.Substring(url.IndexOf("&start=") + 7)) : 0;
		StringBuilder page = new StringBuilder("<html><b>" + Document + "</b>");
		for (int i = start; i < count && i < start + 10; i++)
			page.Append("<table><tr><td><a href='" + server + "/cache?v=" + i + "'>day " + i + "</a></td></tr></table>");
		return page.Append(Footer).ToString();
	}

	static string[] Dates(GDSFileRevision.FileRevision[] revisions)
	{
		return Array.ConvertAll(revisions, r => r.Date);
	}

	[Fact]
	public void HistoryProgramListsTheRevisionsOfAnIndexedFile()
	{
		// DesktopSearch caches "one" and then "two" as two versions of notes.txt. "2revisions" has
		// no space because that is how the log text reads.
		string log = RunHistoryAgainstTheSearchStandIn("docs/notes.txt", l => l.Contains("revisions !"));
		Assert.Contains("Found 2revisions !", log);
	}

	[Fact]
	public void HistoryProgramFindsNoRevisionOfAFileOutsideTheIndex()
	{
		// The run ends once six "Link Found" lines are logged, and none of them may carry a link.
		string log = RunHistoryAgainstTheSearchStandIn("other.txt", l => Regex.Matches(l, "Link Found").Count == 6);
		Assert.DoesNotContain("Link Found http", log);
		Assert.DoesNotContain("revisions !", log);
	}

	// Indexes docs/notes.txt, changes it once, then runs the history program for file as Explorer would.
	string RunHistoryAgainstTheSearchStandIn(string file, Func<string, bool> done)
	{
		// docs is the indexed folder; other.txt is named one level above it, so it lies outside
		// the index.
		string docs = TestRegistry.Folder + "docs/";
		Directory.CreateDirectory(docs);
		File.WriteAllText(docs + "notes.txt", "one");
		File.Delete(LogFile);
		// Raised from the constructor's level 1 so the lines that done waits for get logged.
		Setting("LogLevel", "2");
		int port = FreePort();
		// DesktopSearch.exe writes its own search_url into HKEY_CURRENT_USER, which replaces the
		// constructor's value for the history program it starts later.
		Process searchEngine = Mono(Root + "bin/DesktopSearch/DesktopSearch.exe", docs + " " + port);
		Process history = null;
		try
		{
			WebClient client = new WebClient();
			for (int i = 0; ; i++)
			{
				// This retries every 100 ms for about 30 s, until the server answers with
				// notes.txt, the only file in docs, as id 0 and version 0.
				try { client.DownloadString("http://127.0.0.1:" + port + "/cache?id=0&v=0"); break; }
				catch (WebException) { if (i > 300) throw; Thread.Sleep(100); }
			}
			// DesktopSearch reads the folder again on each request, so the next request caches
			// "two" as version 1.
			File.WriteAllText(docs + "notes.txt", "two");
			Assert.Equal("two", client.DownloadString("http://127.0.0.1:" + port + "/cache?id=0&v=1"));

			history = Mono(Root + "bin/Gds File Revision History/GDSFileRevisionHistory.exe", TestRegistry.Folder + file);
			string log = "";
			// This polls for up to 60 s (600 × 100 ms) and rereads the whole log each time.
			for (int i = 0; i < 600 && !done(log); i++, Thread.Sleep(100))
				log = File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";
			if (!done(log)) throw new TimeoutException(log);
			return log;
		}
		finally
		{
			// Both processes are killed whatever the outcome, so neither outlives the test or
			// holds the port.
			searchEngine.Kill();
			if (history != null) history.Kill();
		}
	}

	static Process Mono(string exe, string arguments)
	{
		// The path is quoted because "Gds File Revision History" contains spaces.
		return Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false });
	}

	[Fact]
	public void QueriesTheQuotedNameFirstAndWithoutRetryThenOnlyTheNameWithoutExtension()
	{
		// With no result anywhere, every attempt runs: the quoted and unquoted full name with
		// flags 512, then both with 544, then the name without extension with 512 and then 544,
		// each asking for num=60.
		Assert.Null(Revisions(Document));
		Assert.Equal(new[] {
			"\"my notes-1+<2>.txt\"&flags=512&num=60", "my notes-1+<2>.txt&flags=512&num=60",
			"\"my notes-1+<2>.txt\"&flags=544&num=60", "my notes-1+<2>.txt&flags=544&num=60",
			"my notes-1+<2>&flags=512&num=60", "my notes-1+<2>&flags=544&num=60" }, Queries());

		// With Retry off, only the quoted full name is tried at 512, followed by the name without
		// extension at 512 and 544.
		Setting("Retry", "False");
		requests.Clear();
		Assert.Null(Revisions(Document));
		Assert.Equal(new[] { "\"my notes-1+<2>.txt\"&flags=512&num=60", "my notes-1+<2>&flags=512&num=60", "my notes-1+<2>&flags=544&num=60" }, Queries());
	}

	// Each search request's q decoded as the search engine decodes it, with the rest of its query.
	string[] Queries()
	{
		// Each recorded request must be a search holding "&flags="; in the one test that calls
		// this, no history page is ever fetched.
		return requests.ConvertAll(url =>
		{
			string query = url.Substring(url.IndexOf("?q=") + 3);
			int flags = query.IndexOf("&flags=");
			// '+' becomes a space before unescaping, as DesktopSearch does, so the plus in
			// Document only comes through intact if it was sent as %2B.
			return Uri.UnescapeDataString(query.Substring(0, flags).Replace('+', ' ')) + query.Substring(flags);
		}).ToArray();
	}

	[Fact]
	public void ActivatesTheSearchWhenTheBrowserIsRefused()
	{
		// The first search gets the incompatible-browser page; results come only from /ok?url=
		// carrying that search, so the revisions appear only if the program follows the click-here
		// link.
		answer = url =>
		{
			if (url.StartsWith("/search&s=token?q="))
				return "<html><p>Our software suggests that you're using a browser incompatible with Google Desktop (Mozilla, Netscape)."
					+ " <a href=\"/ok?url=" + Uri.EscapeDataString(url) + "\">click here</a></p></html>";
			if (url.StartsWith("/ok?url=") && Uri.UnescapeDataString(url.Substring(8)).StartsWith("/search&s=token?q="))
				return Found(Document);
			return url.StartsWith("/versions?id=1") ? Newer(2, url) : "";
		};
		Assert.Equal(new[] { "day 0", "day 1" }, Dates(Revisions(Document)));
	}

	[Fact]
	public void ReadsTheNewerLayoutUntilALinkFromAnotherServer()
	{
		// localhost on the same port counts as the same server, while the other host's link ends
		// the reading, so day 2 is left out.
		string localhost = server.Replace("127.0.0.1", "localhost");
		answer = url => url.StartsWith("/search") ? Found(Document) : "<html><b>" + Document + "</b>"
			+ "<table><tr><td><a href='" + server + "/cache?v=0'>day 0</a></td></tr></table>"
			+ "<table><tr><td><a href='" + localhost + "/cache?v=1'>day 1</a></td></tr></table>"
			+ "<table><tr><td><a href='http://other.example/cache?v=2'>day 2</a></td></tr></table>" + Footer;
		GDSFileRevision.FileRevision[] revisions = Revisions(Document);
		Assert.Equal(new[] { "day 0", "day 1" }, Dates(revisions));
		Assert.Equal(new[] { server + "/cache?v=0", localhost + "/cache?v=1" }, Array.ConvertAll(revisions, r => r.Link));

		// The revision tables inside one outer table, with no table after them.
		answer = url => url.StartsWith("/search") ? Found(Document) : "<html><b>" + Document + "</b><table><tr><td>"
			+ "<table><tr><td><a href='" + server + "/cache?v=0'>day 0</a></td></tr></table>"
			+ "<table><tr><td><a href='" + server + "/cache?v=1'>day 1</a></td></tr></table>"
			+ "</td></tr></table></html>";
		Assert.Equal(new[] { "day 0", "day 1" }, Dates(Revisions(Document)));
	}

	[Fact]
	public void ReadsTheOlderLayout()
	{
		// The lambda captures end, so changing it below alters the pages that later calls are
		// served.
		string end = Footer;
		answer = url => url.StartsWith("/search") ? Found(Document) : "<html><b>" + Document + "</b><table>"
			+ "<tr><td><a href='" + server + "/cache?v=0'>notes</a></td><td><nobr>day 0</nobr></td></tr>"
			+ "<tr><td><a href='" + server + "/cache?v=1'>notes</a></td><td><nobr>day 1</nobr></td></tr>"
			+ "</table>" + end;
		GDSFileRevision.FileRevision[] revisions = Revisions(Document);
		Assert.Equal(new[] { "day 0", "day 1" }, Dates(revisions));
		Assert.Equal(server + "/cache?v=1", revisions[1].Link);

		end = "</html>";	// no row after the revisions' table
		Assert.Equal(new[] { "day 0", "day 1" }, Dates(Revisions(Document)));
	}

	[Fact]
	public void ReadsTenAPageUntilAShortPageOrPastMaxNumOfRevision()
	{
		// 13 revisions take two requests: ten rows, then a short page of three that ends the
		// reading.
		answer = url => url.StartsWith("/search") ? Found(Document) : Newer(13, url);
		Assert.Equal(13, Revisions(Document).Length);
		Assert.Equal(new[] { "/versions?id=1", "/versions?id=1&start=10" }, requests.FindAll(url => url.StartsWith("/versions")));

		// With 40 available, the first page gives 10, still under 15, so a second page is read;
		// that makes 20, past 15, and no third request is made.
		Setting("MaxNumOfRevision", "15");
		answer = url => url.StartsWith("/search") ? Found(Document) : Newer(40, url);
		requests.Clear();
		Assert.Equal(20, Revisions(Document).Length);
		Assert.Equal(2, requests.FindAll(url => url.StartsWith("/versions")).Count);
	}

	[Fact]
	public void LogWritesEachLevelFromItsThreshold()
	{
		File.Delete(LogFile);
		// At the constructor's level 1, H is written but M is not.
		Log.LogInfoH("h1");
		Log.LogInfoM("m1");
		Setting("LogLevel", "2");
		Log.LogInfoM("m2");
		Log.LogInfoL("l2");
		Setting("LogLevel", "3");
		Log.LogInfoL("l3");
		Log.LogInfoV("v3");
		Setting("LogLevel", "5");
		Log.LogInfoV("v5");
		// Keeps only the text after each line's last space, so "h1", "m2", "l3" and "v5" show that
		// M starts at level 2, L at 3, and V is written at 5 but not at 3.
		string[] lines = Array.ConvertAll(File.ReadAllLines(LogFile), line => line.Substring(line.LastIndexOf(' ') + 1));
		Assert.Equal(new[] { "h1", "m2", "l3", "v5" }, lines);
	}
}
