/*
 * Reads and writes named string values under the program's key in HKEY_LOCAL_MACHINE, with typed
 * wrappers that convert through text. Getters fall back to the caller's default when the key or
 * the value is missing.
 */
using System;
using Microsoft.Win32;
using System.Windows.Forms;

namespace TypeSelection
{
	public class Resource
	{
		const string RegRoot = "Software\\GdsFileRevisionHistory";
		public Resource()
		{
		}
		/// <summary>
		/// This path is relative to HKEY_LOCAL_MACHINE; MainForm reads ApplicationDir under it.
		/// </summary>
		public static string GdsRevisionHistoryKey
		{
			get { return RegRoot; }
		}
		/// <summary>
		/// A "HelpLink" value stored under the key replaces the built-in address.
		/// </summary>
		public static string HelpLink
		{
			get { return GetString("HelpLink", "http://docs.example/GdsFileRevisionHistoryPlugIn/HelpSetup.html"); }
		}
		#region static helper
		/// <summary>
		/// Values round-trip as text: SetBool(true) stores "True", which bool.Parse reads back as
		/// true. An absent value parses the default's text.
		/// </summary>
		private static bool GetBool(string resName, bool resDefault)
		{
			return bool.Parse(GetString(resName, resDefault.ToString()));
		}
		private static void SetBool(string resName, bool val)
		{
			SetString(resName, val.ToString());
		}
		/// <summary>
		/// SetInt(42) stores "42", and Convert.ToInt32 turns it back into 42.
		/// </summary>
		private static int GetInt(string resName, int resDefault)
		{
			string res = GetString(resName, resDefault.ToString());
			return Convert.ToInt32(res);
		}
		private static void SetInt(string resName, int val)
		{
			SetString(resName, val.ToString());
		}

		private static string GetString(string resName, string resDefault)
		{
			string result       = resDefault;
			// Opened for reading only; the default is used when the key or the value is missing.
			RegistryKey regKey		= Registry.LocalMachine.OpenSubKey(RegRoot);
			if(regKey != null)
			{
				string val      = (string)regKey.GetValue(resName); 
				regKey.Close();
				if(val != null)
					result      = val;
			}
			return result;
		}

		/// <summary>
		/// Opens the key for writing and creates it when absent, so the first write also makes the
		/// key.
		/// </summary>
		private static void SetString(string resName, string resValue)
		{
			RegistryKey regKey		= Registry.LocalMachine.OpenSubKey(RegRoot, true);
			if(regKey == null)
				regKey = Registry.LocalMachine.CreateSubKey(RegRoot);
			if(regKey != null)
			{
				regKey.SetValue(resName, resValue);
				regKey.Close();
			}
		}

		#endregion
	}
}
