/*
 * Reads plug-in settings from HKLM\Software\GdsFileRevisionHistory. Every property access reads
 * the registry again and falls back to a built-in default when the key or value is absent.
 * GdsVersion and GdsResource instead read the search software's own key under HKLM and return "Not
 * Found!" when the key or value is missing.
 */
using System;
using Microsoft.Win32;
namespace GDSFileRevisionHistory
{

	public class Resource
	{

		public Resource()
		{
		}

		const string RegRoot = @"Software\GdsFileRevisionHistory";

		public static int NumEntry
		{
			get { return GetInt("NumEntry",60);}
		}

		public static bool  Retry
		{
			get { return GetBool("Retry",true);}
		}

		public static int LogLevel
		{
			get { return GetInt("LogLevel",0);}
		}

		public static string LogFile
		{
			get { return GetString("LogFile",@"c:\GdsFileRevisionHistoryLog.txt");}
		}


		public static int MaxNumOfRevision
		{
			get { return GetInt("MaxNumOfRevision",50);}
		}


		public static string GdsVersion 
		{
			get { return GetGdsRegistryEntry("installed_version");}
		}
		
		public static string GdsResource 
		{
			get { return GetGdsRegistryEntry("ResourceDLL");}
		}

		public static string HelpLink 
		{
			get { return GetString("HelpLink","http://help.example/GdsFileRevisionHistoryPlugIn/Help.html");}
		}



		/// <summary>
		/// Stored values go through bool.Parse, so a value other than "True" or "False" (any case)
		/// throws a FormatException.
		/// </summary>
		private static bool GetBool(string resName,bool resDefault)
		{
			return bool.Parse(GetString(resName,resDefault.ToString()));
		}

		private static void SetBool(string resName,bool val )
		{
			SetString(resName,val.ToString());
		}

		/// <summary>
		/// A stored value that is not a decimal integer makes Convert.ToInt32 throw a
		/// FormatException.
		/// </summary>
		private static int GetInt(string resName,int resDefault)
		{
			string  val = GetString(resName,resDefault.ToString());
			return Convert.ToInt32(val);
		}

		private static void SetInt(string resName,int val)
		{
			SetString(resName,val.ToString());
		}

		private static string GetString(string resName,string resDefault)
		{
			string retVal = resDefault;
			// A missing key just yields the default.
			RegistryKey regKey = Registry.LocalMachine.OpenSubKey(RegRoot);
			if (regKey != null)
			{
				string val = (string)regKey.GetValue(resName);
				regKey.Close();
				if (val != null) retVal = val;
			}
			return retVal;
		}

		/// <summary>
		/// Opens the key for writing and creates it when absent.
		/// </summary>
		private static void SetString(string resName,string resValue)
		{
			RegistryKey regKey = Registry.LocalMachine.OpenSubKey(RegRoot,true);
			if (regKey == null) regKey = Registry.LocalMachine.CreateSubKey(RegRoot);
			if (regKey != null ) 
				regKey.SetValue(resName,resValue);
		}

		/// <summary>
		/// Closes the key that GdsRoot opened; GdsRoot returns a new key on each access.
		/// </summary>
		private static string GetGdsRegistryEntry(string name)
		{
			string val = "Not Found!";
			RegistryKey gdsRegKey = GdsRoot;
			if (gdsRegKey != null)
			{
				val = (string) gdsRegKey.GetValue(name,"Not Found!");
				gdsRegKey.Close();
			}
			return val;
		}

		private static RegistryKey GdsRoot
		{
			get
			{
				return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Google\Google Desktop");
			}
		}
	}

}
