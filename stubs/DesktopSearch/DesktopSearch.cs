// Stand-in for the desktop search engine, which can't be had here: a small local web server that indexes one
// folder with its subfolders, caches a new version of a file each time its content changes, and serves the
// search, history, activation and cache pages that GDSFileRevisionHistory reads, as the engine did.
//   mono DesktopSearch.exe FOLDER [PORT] [--gds1]    PORT 4664 by default; --gds1 serves the older history layout
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Win32;

namespace DesktopSearch
{
	class Server
	{
		class Version
		{
			public DateTime Date;
			public byte[] Content;
		}

		static string folder;
		static string server;
		static bool gds1;
		static readonly List<string> files = new List<string>();
		static readonly Dictionary<string, List<Version>> versions = new Dictionary<string, List<Version>>();

		static void Main(string[] args)
		{
			gds1 = Array.IndexOf(args, "--gds1") >= 0;
			string[] rest = Array.FindAll(args, a => a != "--gds1");
			folder = Path.GetFullPath(rest[0]);
			server = "http://127.0.0.1:" + (rest.Length > 1 ? int.Parse(rest[1]) : 4664);
			string searchUrl = server + "/search&s=" + Guid.NewGuid().ToString("N").Substring(0, 12) + "?q=";
			RegistryKey api = Registry.CurrentUser.CreateSubKey(@"Software\Google\Google Desktop\API");
			api.SetValue("search_url", searchUrl);
			api.Close();
			Update();

			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(server + "/");
			listener.Start();
			Console.WriteLine("Indexing " + folder + "; search_url " + searchUrl);
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				try
				{
					Update();
					string agent = context.Request.UserAgent;
					byte[] page = Answer(context.Request.RawUrl, agent != null && agent.Contains("Mozilla"));
					context.Response.OutputStream.Write(page, 0, page.Length);
				}
				catch (Exception e)
				{
					context.Response.StatusCode = 404;
					Console.WriteLine(context.Request.RawUrl + ": " + e.Message);
				}
				context.Response.Close();
			}
		}

		// Reads the folder again and caches a new version of each file whose content changed since its last one.
		static void Update()
		{
			foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
			{
				byte[] content;
				try { content = File.ReadAllBytes(file); }
				catch (IOException) { continue; }
				List<Version> cached;
				if (!versions.TryGetValue(file, out cached))
				{
					versions[file] = cached = new List<Version>();
					files.Add(file);
				}
				if (cached.Count == 0 || !StructuralComparisons.StructuralEqualityComparer.Equals(cached[cached.Count - 1].Content, content))
					cached.Add(new Version { Date = File.GetLastWriteTime(file), Content = content });
			}
		}

		static byte[] Answer(string url, bool browser)
		{
			int start = url.IndexOf('?');
			string path = url.Substring(0, start);
			Dictionary<string, string> query = new Dictionary<string, string>();
			foreach (string pair in url.Substring(start + 1).Split('&'))
			{
				int equals = pair.IndexOf('=');
				if (equals > 0)
					query[pair.Substring(0, equals)] = Uri.UnescapeDataString(pair.Substring(equals + 1).Replace('+', ' '));
			}

			if (path == "/ok")
				return Answer(query["url"], true);
			if (path.StartsWith("/search&s=") && !browser)
				return Encoding.UTF8.GetBytes("<html><body><p>Our software suggests that you're using a browser incompatible with Google Desktop."
					+ " It works with Internet Explorer, Mozilla Firefox and Netscape.</p><p>If you are sure that your browser is compatible, <a href=\""
					+ "/ok?url=" + Uri.EscapeDataString(url) + "\">click here</a>.</p></body></html>");
			if (path.StartsWith("/search&s="))
				return Encoding.UTF8.GetBytes(Results(query["q"].Trim('"'), int.Parse(query["num"])));
			int id = int.Parse(query["id"]);
			if (path == "/cache")
				return versions[files[id]][int.Parse(query["v"])].Content;
			if (path == "/versions")
				return Encoding.UTF8.GetBytes(History(id, query.ContainsKey("start") ? int.Parse(query["start"]) : 0));
			throw new FileNotFoundException("no such page");
		}

		// Up to num indexed files whose name holds the words, each its full path and its history link.
		static string Results(string words, int num)
		{
			StringBuilder page = new StringBuilder("<html><body>");
			for (int id = 0; id < files.Count && num > 0; id++)
			{
				if (Path.GetFileName(files[id]).IndexOf(words, StringComparison.OrdinalIgnoreCase) < 0) continue;
				page.Append("<p>" + files[id] + " <A class=c href='/versions?id=" + id + "'>History</A></p>\n");
				num--;
			}
			return page.Append("</body></html>").ToString();
		}

		// The file's cached versions, newest first, ten a page from start, each a link to its cache.
		static string History(int id, int start)
		{
			string file = files[id];
			List<Version> cached = versions[file];
			StringBuilder page = new StringBuilder("<html><body><p>Versions of <b>" + file + "</b></p>\n");
			if (gds1) page.Append("<table>\n");
			for (int v = cached.Count - 1 - start; v >= 0 && v > cached.Count - 11 - start; v--)
			{
				string link = "<a href='" + server + "/cache?id=" + id + "&v=" + v + "'>";
				string date = cached[v].Date.ToString("yyyy-MM-dd HH:mm:ss");
				page.Append(gds1 ? "<tr><td>" + link + Path.GetFileName(file) + "</a></td><td><nobr>" + date + "</nobr></td></tr>\n"
					: "<table><tr><td>" + link + date + "</a></td></tr></table>\n");
			}
			if (gds1) page.Append("</table>\n");
			return page.Append("<table><tr><td>Desktop search stand-in</td></tr></table></body></html>").ToString();
		}
	}
}
