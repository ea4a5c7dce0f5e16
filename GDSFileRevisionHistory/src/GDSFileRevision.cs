/*
 * Looks up a file's revision history on a local search server and exposes the revisions as date
 * and link pairs. The constructor reads the server's query URL from the current user's registry.
 * Setting File trims the path and runs Update, which tries search queries built from the
 * percent-encoded name until a result page has a "/versions?" link after the file's name.
 * GetRevisions then follows that link ten entries per page, and AddRevisions picks one of two HTML
 * parsers for each page. All requests share one WebClient, and Revisions stays null when no query
 * yields a link.
 */
using System;
using Microsoft.Win32;
using System.Net;
using System.IO;
using System.Collections;

namespace GDSFileRevisionHistory
{
	public class GDSFileRevision
	{

		/// <summary>
		/// Leaves m_gdsServer null when the registry key is absent, which is what IsConnected
		/// reports.
		/// </summary>
		public GDSFileRevision()
		{
			RegistryKey RegSearchURL = Registry.CurrentUser.OpenSubKey(GoogleRegKey);
			if (RegSearchURL != null)
			{
				m_gdsServer = (string) RegSearchURL.GetValue(GoogleRegValue);
				RegSearchURL.Close();
			}
		}

		public bool IsConnected
		{
			get{return m_gdsServer != null;}
		}

		/// <summary>
		/// Assigning a value does network work: it trims the path, discards earlier results and
		/// fetches the history again before returning.
		/// </summary>
		public string File
		{
			set
			{
				m_file = value.Trim();
				Update();
			}
			get{return m_file;}
		}

		public FileRevision[] Revisions
		{
			get {return m_revisions;}
		}

		//===========================================================
		// udpate revision record
		//===========================================================
		private void Update()
		{
			Log.LogInfoH("Gds Version " + Resource.GdsVersion);
			Log.LogInfoH("Gds Resource " + Resource.GdsResource);

			Log.LogInfoH("FileName =" + m_file);
			// Cleared first so a failed lookup never leaves the previous file's revisions visible.
			m_revisions = null;
			// The name without extension is used only as a last, looser search.
			string baseName = ParseFilename(Path.GetFileNameWithoutExtension(m_file));
			string file = ParseFilename(Path.GetFileName(m_file));
			// Quoted name first, then unquoted, then flags 544 variants; the quoted name with flags
			// 512 and the two name-only queries always run, the other three only while Retry is on.
			string query1 = m_gdsServer + "%22" + file + "%22&flags=512&num=" + Resource.NumEntry.ToString();
			string query2 = m_gdsServer + file + "&flags=512&num=" + Resource.NumEntry.ToString();
			string query3 = m_gdsServer + "%22" + file + "%22&flags=544&num=" + Resource.NumEntry.ToString();
			string query4 = m_gdsServer + file + "&flags=544&num=" + Resource.NumEntry.ToString();
			string query5 = m_gdsServer + baseName + "&flags=512&num=" + Resource.NumEntry.ToString();
			string query6 = m_gdsServer + baseName + "&flags=544&num=" + Resource.NumEntry.ToString();

			// Each query is tried only while no link has been found, so the first query that
			// matches wins and later ones are never sent.
			string linkHistory = GetHistoryLink(query1);
			if (linkHistory == null && Resource.Retry)
				linkHistory = GetHistoryLink(query2);
			if (linkHistory == null && Resource.Retry)
				linkHistory = GetHistoryLink(query3);
			if (linkHistory == null && Resource.Retry)
				linkHistory = GetHistoryLink(query4);
			if (linkHistory == null)
				linkHistory = GetHistoryLink(query5);
			if (linkHistory == null)
				linkHistory = GetHistoryLink(query6);

			if (linkHistory != null)
				m_revisions = GetRevisions(linkHistory);
		}

		/// <summary>
		/// Returns an absolute history URL taken from the first result link after the file's name,
		/// or null. The name is matched as typed (trimmed, not encoded), and a match at position 0
		/// is ignored.
		/// </summary>
		private string GetHistoryLink(string query)
		{
			string linkHistory = null;
			string gdsPage = GetWebPage(query);
			int pos = gdsPage.IndexOf(m_file);
			if (pos > 0)
			{
				pos += m_file.Length;
				// The marker is 17 characters long, so +18 points one past the link's first
				// character; for a marker at 100, posLink is 118, and the Substring below starts
				// at 117.
				int posLink = gdsPage.IndexOf("<A class=c href='",pos) + 18;
				if (posLink > 0	)
				{
					int posEndLink = gdsPage.IndexOf("'",posLink);
					if (posEndLink > 0)
					{
						// With the link starting at 117 and its closing quote at 130, the length
						// is 130-118+1 = 13, covering characters 117 to 129.
						linkHistory = gdsPage.Substring(posLink-1,posEndLink-posLink+1);
						// Only relative history links are accepted; they are made absolute with
						// the server root, and any other link is dropped.
						if (linkHistory.StartsWith("/versions?"))
						{
							linkHistory = GdsServer + linkHistory;
						}
						else
						{
							linkHistory = null;
						}
					}
				}
			}
			Log.LogInfoM("Link Found " + (linkHistory != null ? linkHistory : "Null"));
			return linkHistory;
		}
		//============================================
		// get revisions
		//============================================
		private FileRevision[] GetRevisions(string linkHistory)
		{
			// Collects revisions across pages. Each page holds up to ten entries, and the loop
			// keeps fetching while every page so far was full: one page of 10 sets index to 10 and
			// fetches "&start=10", and if that page adds 7, the count of 17 differs from 20 and
			// the loop stops.
			ArrayList revisions = new ArrayList();
			string link = linkHistory;
			int index = 0;
			int maxRevisions = Resource.MaxNumOfRevision;
			do
			{
				AddRevisions(link,revisions);
				index += 10;
				link =  linkHistory + "&start=" + index.ToString();
			}while((revisions.Count > 0) && (revisions.Count == index) && (revisions.Count <= maxRevisions));

			return (FileRevision[])revisions.ToArray(typeof(FileRevision));
		}
		
		//============================================
		// parse single page of revisions
		//============================================
		private void AddRevisions(string linkHistory,ArrayList revisions)
		{
			Log.LogInfoM("Revison History Link = " + linkHistory);
			// Uses GetPage directly, so history pages get no browser-error check or activation
			// retry.
			string page = GetPage(linkHistory);

			if (page != null)
			{
				int pos = page.IndexOf(m_file);
				if (pos > 0)
				{
					// A "<nobr>" after the file's name selects the row-based parser; otherwise the
					// table-per-revision parser runs.
					int pos2 = page.IndexOf("<nobr>",pos);

					if (pos2 > 0)
					{
						AddRevisionsGds1(page,revisions);
					}
					else
					{
						AddRevisionsGds2(page,revisions);
					}
				}
			}
		}
		//============================================
		// parse single page of revisions
		//============================================
		private void AddRevisionsGds2(string page,ArrayList revisions)
		{
			Log.LogInfoH("Running GDS 2 Parser ");
			int pos = page.IndexOf(m_file);
			int tableStart = page.IndexOf("<table",pos);
			if(tableStart < 0) return;
			// Searching from tableStart finds the same "<table" again, so tablePos starts equal to
			// tableStart.
			int tablePos = page.IndexOf("<table",tableStart);
			if (tablePos < 0) return;
			int tableEnd = page.IndexOf("</table>",tablePos);
			if (tableEnd < 0) return;

			// Each table holds one revision. The loop ends when no later "<table" exists (tablePos
			// becomes -1) or the next table starts past the next closing tag.
			while ((tablePos > 0) && (tablePos < tableEnd))
			{
				int posLink = page.IndexOf("<a href='",tablePos);
				if (posLink < 0) return;
				posLink = posLink + 9; 
				int endPosLink = page.IndexOf("'",posLink);
				if (endPosLink < 0) return;
				string dateLink = page.Substring(posLink,endPosLink-posLink);
				// The comparison ignores case and also accepts links on localhost with the
				// server's port. The first link failing this stops parsing, and the revisions
				// already added are kept.
				if (!(dateLink.ToLower().StartsWith(GdsServer.ToLower()) || dateLink.ToLower().StartsWith(GdsLocalhost.ToLower()))) return;
				// Skips the closing quote and the following character, presumably the tag's ">",
				// to reach the date text.
				int startDatePos = endPosLink + 2;
				int endDatePos = page.IndexOf("</a>",startDatePos);
				if (endDatePos < 0) return;
				string date = page.Substring(startDatePos,endDatePos-startDatePos);
				FileRevision fr = new FileRevision(date,dateLink);
				revisions.Add(fr);
				// Moves to the table after the current one; tableEnd + 1 keeps the closing-tag
				// search from matching the tag already passed.
				tablePos = page.IndexOf("<table",tableEnd);
				tableEnd = page.IndexOf("</table>",tableEnd+1);
			}

		}
		//============================================
		// parse single page of revisions
		//============================================
		private void AddRevisionsGds1(string page,ArrayList revisions)
		{
			Log.LogInfoH("Running GDS 1 Parser ");
			int pos = page.IndexOf(m_file);
			int tableStart = page.IndexOf("<table",pos);
			if (tableStart > 0)
			{
				int tableEnd = page.IndexOf("</table>",tableStart);
				if (tableEnd > 0)
				{
					int rowStart = page.IndexOf("<tr>",tableStart);
					int rowEnd = page.IndexOf("</tr>",rowStart);
					// Walks the rows of the first table after the file's name. Each row must hold
					// an href on the server root (case-sensitive) and a date in <nobr>. Any row
					// that fails a check ends the parse and keeps earlier rows.
					while ((rowStart < rowEnd) && (rowEnd < tableEnd))
					{
						int linkStart = page.IndexOf("href='",rowStart) + 6;
						if (linkStart > rowEnd) return;
						int linkEnd = page.IndexOf("'",linkStart);
						if (linkEnd > rowEnd) return;
						string link = page.Substring(linkStart,linkEnd-linkStart);
						if (!(link.StartsWith(GdsServer))) return;
						int dateStart = page.IndexOf("<nobr>",linkEnd) + 6;
						if (dateStart > rowEnd) return;
						int dateEnd = page.IndexOf("</nobr>",linkEnd);
						if (dateEnd > rowEnd) return;
						string date = page.Substring(dateStart,dateEnd-dateStart);
						FileRevision fr = new FileRevision(date,link);
						revisions.Add(fr);
						Log.LogInfoM("Revision Found date =" + date + " link =" + link);
						// Rows are searched from the previous row's end, so each row is visited
						// once.
						rowStart = page.IndexOf("<tr>",rowEnd);
						if (rowStart < 0) return;
						rowEnd = page.IndexOf("</tr>",rowStart);
					}
				}
			}
		}

		//============================================
		// get gds result page. if needed activate gds
		//============================================
		string GetWebPage(string query)
		{
			// get gds page
			string page = GetPage(query);

			// check if browser is blocked (need to activate gds)
			if (CheckForBrowserError(page))
			{
				Log.LogInfoH("Retuned Browser Error Page");
				string activator = GetActivationLink(page);
				if (activator != null)
				{
					page = GetPage(activator);
				}
				else
				{
					Log.LogInfoH("Error : could not find activation link");
				}
			}
			return page;
		}

		//============================================
		// send query
		//============================================
		string GetPage(string query)
		{
			Log.LogInfoM("Query = " + query);
			// Exceptions from the request or the read are not caught here and reach the caller of
			// File.
			StreamReader sr = new StreamReader(m_wc.OpenRead(query));
			string page = sr.ReadToEnd();
			sr.Close();
			Log.LogInfoV("Query Result:\n\n" + page + "\n\n");
			return page;
		}

		//============================================
		// check if browser is blocked
		//============================================
		bool CheckForBrowserError(string page)
		{
			int pos1 = page.IndexOf("Our software suggests that you're using a browser incompatible with Google Desktop");
			int pos2 = page.IndexOf("Mozilla");
			int pos3 = page.IndexOf("Netscape");
			// All three strings must occur past position 0; a page missing any of them is treated
			// as a normal result.
			return (pos1 > 0) && (pos2 > 0) && (pos3 > 0);
		}
		//============================================
		// Get Gds activator link
		//============================================
		string GetActivationLink(string page)
		{
			string activator = null;
			int linkpos = page.IndexOf("/ok?url=%2Fsearch%26s");
			if (linkpos < 0) return activator;
			// The activator runs from the "/ok?url=" marker up to, but not including, the quote
			// before "click here", then is prefixed with the server root.
			int linkend = page.IndexOf("\">click here",linkpos);
			if (linkend < linkpos) return activator;
			activator = page.Substring(linkpos,linkend-linkpos);

			Log.LogInfoH("Found Activation Link " + activator);
			activator = GdsServer + activator;
			return activator;
		}
		//============================================
		// get gds server name
		//============================================
		string GdsServer
		{
			get
			{
				int pos = m_gdsServer.IndexOf("search") - 1;
				return m_gdsServer.Substring(0,pos);
			}
		}
		//============================================
		// get gds local host
		//============================================
		string GdsLocalhost
		{
			get
			{
				string server = GdsServer;
				int pos = server.LastIndexOf(":");
				return "http://localhost" + server.Substring(pos);
			}
		}
		//============================================
		// Fix file name format
		//============================================
		string ParseFilename(string filename)
		{
			// Percent-encodes the characters listed below and turns spaces into "+", leaving
			// others unchanged; "my file-2.txt" becomes "my+file%2D2%2Etxt". Each character is
			// checked by value, so "%" becomes "%25" without re-encoding the output of earlier
			// replacements.
			string parsedFile = "";
			foreach (char c in filename)
			{
				string s = c.ToString();
				if (c == ' ') s = "+";
				if (c == '.') s = "%2E";
				if (c == '-') s = "%2D";
				if (c == '+') s = "%2B";
				if (c == '<') s = "%3C";
				if (c == '>') s = "%3E";
				if (c == '&') s = "%26";
				if (c == '#') s = "%23";
				if (c == '%') s = "%25";
				if (c == '?') s = "%3F";
				parsedFile += s;
			}
			return parsedFile;
		}
		//======================
		// Revision file class
		//======================
		public	class FileRevision
		{
			string m_date;
			string m_link;

			public FileRevision(string date,string link)
			{
				m_date = date;
				m_link = link;
			}

			public override string ToString()
			{
				return Date;
			}
			public string Date
			{
				get {return m_date;}
			}

			public string Link
			{
				get {return m_link;}
			}
			
		}

		//======================
		// private data members
		//======================
		FileRevision[]	m_revisions = null;
		string m_gdsServer = null;
		string m_file;
		WebClient m_wc = new WebClient();
		
		//Gds Registry Key
		const string GoogleRegKey = @"Software\Google\Google Desktop\API";
		const string GoogleRegValue = @"search_url";


	}
}
