/*
 * These tests run the setup program's MainForm through reflection on its private members, on the
 * registry that TestRegistry resets. The constructor registers .txt as txtfile, and .htm and .html
 * as htmlfile with a content type. It gives htmlfile a key of its own and gives txtfile an
 * existing verb command. The tests cover the installation check, how the file-type list is built,
 * checking and unchecking an item, and the "clear registry" command line run as its own process.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using TypeSelection;
using Xunit;

// The setup program's jobs, through its own MainForm as its Main joins it, on the tests' registry.
public class SetupTests
{
	/// <summary>
	/// Reaches MainForm's private fields and its private static check method.
	/// </summary>
	const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
	/// <summary>
	/// The test binaries' folder, ending in exactly one slash, is where both programs are found.
	/// </summary>
	static readonly string InstallDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
	const string Verb = @"shell\Gds Revisions";

	public SetupTests()
	{
		TestRegistry.Clear();
		Type(".txt", "txtfile", null);
		Type(".htm", "htmlfile", "text/html");
		Type(".html", "htmlfile", "text/html");
		Registry.ClassesRoot.CreateSubKey("htmlfile").Close();
		// This existing verb is why txtfile starts out checked in the list.
		TestRegistry.Write(Registry.ClassesRoot, @"txtfile\" + Verb + @"\command", null, "old %L");
	}

	static void Type(string extension, string fileType, string contentType)
	{
		TestRegistry.Write(Registry.ClassesRoot, extension, null, fileType);
		if (contentType != null) TestRegistry.Write(Registry.ClassesRoot, extension, "Content Type", contentType);
	}

	static void SetApplicationDir(string dir)
	{
		TestRegistry.Write(Registry.LocalMachine, TestRegistry.Settings, "ApplicationDir", dir);
	}

	static bool CheckInstallation()
	{
		// The check is static, so it is invoked with no target and no arguments.
		return (bool)typeof(MainForm).GetMethod("CheckFileRevisionHistoryInstallation", Members).Invoke(null, null);
	}

	static CheckedListBox FileTypeList(MainForm form)
	{
		return (CheckedListBox)typeof(MainForm).GetField("FileTypeList", Members).GetValue(form);
	}

	static int IndexOf(CheckedListBox list, string fileType)
	{
		for (int i = 0; i < list.Items.Count; i++)
			if (list.Items[i].ToString() == fileType) return i;
		return -1;
	}

	[Fact]
	public void InstallationCheckNeedsApplicationDirHoldingTheHistoryProgram()
	{
		// Without ApplicationDir the check fails, and a folder without the history program fails
		// as well.
		Assert.False(CheckInstallation());
		SetApplicationDir(Path.GetTempPath());
		Assert.False(CheckInstallation());
		SetApplicationDir(InstallDir);
		Assert.True(CheckInstallation());
	}

	[Fact]
	public void ListsOneItemAFileTypeWithItsExtensionsAndVerb()
	{
		MainForm form = new MainForm();
		CheckedListBox list = FileTypeList(form);
		// One item per file type, even though two extensions name htmlfile: htmlfile has no verb
		// and is unchecked, while txtfile has one and is checked.
		Assert.Equal(new[] { "htmlfile", "txtfile" }, new[] { list.Items[0].ToString(), list.Items[1].ToString() });
		Assert.Equal(2, list.Items.Count);
		Assert.False(list.GetItemChecked(0));
		Assert.True(list.GetItemChecked(1));
		Assert.Equal("2 File Types found", ((Label)typeof(MainForm).GetField("NumFileTypesFound", Members).GetValue(form)).Text);
		object html = list.Items[0];
		// Each extension is shown with its content type after a tab; they are sorted because their
		// order isn't checked.
		ArrayList extensions = (ArrayList)html.GetType().GetField("Extensions").GetValue(html);
		extensions.Sort();
		Assert.Equal(new object[] { ".htm\t[text/html]", ".html\t[text/html]" }, extensions.ToArray());
		list.SelectedIndex = 0;
		ListBox shown = (ListBox)typeof(MainForm).GetField("ExtensionsList", Members).GetValue(form);
		Assert.Equal(2, shown.Items.Count);
	}

	[Fact]
	public void CheckingAnItemWritesTheVerbAndUncheckingRemovesIt()
	{
		Type(".csv", "csvfile", null);
		SetApplicationDir(InstallDir);
		Assert.True(CheckInstallation());
		CheckedListBox list = FileTypeList(new MainForm());

		list.SetItemChecked(IndexOf(list, "htmlfile"), true);
		// The command is the quoted path of the history program in ApplicationDir followed by %L.
		Assert.Equal("\"" + InstallDir + "GDSFileRevisionHistory.exe\" %L", Registry.ClassesRoot.OpenSubKey(@"htmlfile\" + Verb + @"\command").GetValue(null));
		list.SetItemChecked(IndexOf(list, "txtfile"), false);
		// Unchecking deletes the whole verb key, not just its command.
		Assert.Null(Registry.ClassesRoot.OpenSubKey(@"txtfile\" + Verb));

		// csvfile is named by .csv but has no key of its own: the write fails and the check goes back.
		list.SetItemChecked(IndexOf(list, "csvfile"), true);
		Assert.False(list.GetItemChecked(IndexOf(list, "csvfile")));
		Assert.Null(Registry.ClassesRoot.OpenSubKey("csvfile"));
	}

	[Fact]
	public void ClearRegistryOnTheCommandLineRemovesTheVerbFromAllWithoutAWindow()
	{
		TestRegistry.Write(Registry.ClassesRoot, @"htmlfile\" + Verb + @"\command", null, "old %L");
		// "clear registry" must finish without a window; a form left open would make this wait
		// time out after 60 s.
		Process setup = Process.Start(new ProcessStartInfo("mono", "\"" + InstallDir + "GDSFileRevisionHistorySetup.exe\" clear registry") { UseShellExecute = false });
		Assert.True(setup.WaitForExit(60000), "the setup program stayed open");
		Assert.Null(Registry.ClassesRoot.OpenSubKey(@"txtfile\" + Verb));
		Assert.Null(Registry.ClassesRoot.OpenSubKey(@"htmlfile\" + Verb));
		// Only the verb is removed; the file type's shell key stays.
		Assert.NotNull(Registry.ClassesRoot.OpenSubKey(@"htmlfile\shell"));
	}
}
