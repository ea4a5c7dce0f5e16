using System;
using Microsoft.Win32;
using Xunit;

// The tests' own registry: tests.runsettings points HOME (HKEY_CURRENT_USER) and MONO_REGISTRY_PATH (the
// machine hives) into Folder, for this process and the programs that it starts.
static class TestRegistry
{
	public const string Folder = "/tmp/GdsFileRevisionHistoryTests/";
	public const string Settings = @"Software\GdsFileRevisionHistory";

	static TestRegistry()
	{
		Assert.StartsWith(Folder, Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"));
		Assert.StartsWith(Folder, Environment.GetEnvironmentVariable("HOME"));
	}

	// Removes the file types and the settings.
	public static void Clear()
	{
		foreach (string key in Registry.ClassesRoot.GetSubKeyNames())
			Registry.ClassesRoot.DeleteSubKeyTree(key);
		Registry.LocalMachine.DeleteSubKeyTree(Settings, false);
	}

	public static void Write(RegistryKey root, string path, string name, string value)
	{
		RegistryKey key = root.CreateSubKey(path);
		key.SetValue(name, value);
		key.Close();
	}
}
