/*
 * Writes timestamped lines to a log file when the configured LogLevel allows it. The static
 * constructor deletes any old log once per process, and logging stays off if that deletion fails.
 * Each level method has its own threshold: H above 0, M above 1, L above 2, V above 4.
 */
using System;
using System.IO;

namespace GDSFileRevisionHistory
{
	/// <summary>
	/// Summary description for Log.
	/// </summary>
	public class Log
	{
		/// <summary>
		/// Set only by the static constructor; LogLevel is re-read from the registry on every call.
		/// </summary>
		static private bool m_log = false;

		static Log()
		{
			m_log = false;
			if (Resource.LogLevel > 0)
			{
				m_log = true;
				try
				{
					if (File.Exists(Resource.LogFile)) File.Delete(Resource.LogFile);
				}catch
				{
					m_log = false;
				}
			}
		}
		public static void LogInfoL(string info)
		{
			if (Resource.LogLevel > 2)
			{
				LogInfo(info);
			}
		}

		public static void LogInfoM(string info)
		{
			if (Resource.LogLevel > 1)
			{
				LogInfo(info);
			}
		}

		public static void LogInfoH(string info)
		{
			if (Resource.LogLevel > 0)
			{
				LogInfo(info);
			}
		}

		public static void LogInfoV(string info)
		{
			if (Resource.LogLevel > 4)
			{
				LogInfo(info);
			}
		}

		private static void LogInfo(string info)
		{
			// Opens, appends and closes the file on each message, and any I/O failure is ignored.
			if (m_log)
			{
				try
				{
					TextWriter tw = File.AppendText(Resource.LogFile);
					tw.Write(DateTime.Now.ToString() + " ");
					tw.WriteLine(info);
					tw.Close();
				}catch {}
			}
		}

	}
}
