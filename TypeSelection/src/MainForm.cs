/*
 * Lists the file types registered in the Windows classes registry as check boxes, and adds or
 * removes a "Gds Revisions" shell verb for each type as the user checks or unchecks it.
 * LoadFileTypes scans the extension keys, groups them by the type each one names, and checks a
 * type when the verb already exists. The ItemCheck handler is attached only after that, so these
 * first check marks write nothing. Main first confirms the history program is installed, which
 * stores its path for Set to write into each verb's command. With "clear registry" on the command
 * line, Main shows no window and removes the verb from every type found checked.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
using System.Resources;

namespace TypeSelection
{
	public class MainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Full path of the history executable. It stays null until
		/// CheckFileRevisionHistoryInstallation finds the file, and Set writes it into every
		/// command it creates.
		/// </summary>
		static string m_fileRevisionHistoryEx = null;
		private const string GdsRevisionEntry = "Gds Revisions";
		/// <summary>
		/// Extensions holds a reference to an ArrayList, so the copy boxed into the check list and
		/// the copy kept in LoadFileTypes' lookup share one list. Extensions added later therefore
		/// show up for the listed item.
		/// </summary>
		private struct FileTypeInfo 
		{
			public ArrayList Extensions;
			public string FileType;
			public FileTypeInfo(string fType)
			{
				Extensions = new ArrayList();
				FileType = fType;
			}
			/// <summary>
			/// The check list shows and sorts items by this text, so each entry appears under its
			/// registry type name.
			/// </summary>
			public override string ToString()
			{
				return FileType;
			}
		}
		private System.Windows.Forms.ListBox ExtensionsList;
		private System.Windows.Forms.CheckedListBox FileTypeList;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Label NumFileTypesFound;
		private System.Windows.Forms.Label NumFileExtensions;
		private System.Windows.Forms.ToolTip toolTip;
		private System.Windows.Forms.LinkLabel HelpLink;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			LoadFileTypes();
			FileTypeList.ItemCheck += new ItemCheckEventHandler(FileTypeList_ItemCheck);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.ExtensionsList = new System.Windows.Forms.ListBox();
			this.FileTypeList = new System.Windows.Forms.CheckedListBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.NumFileTypesFound = new System.Windows.Forms.Label();
			this.NumFileExtensions = new System.Windows.Forms.Label();
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			this.HelpLink = new System.Windows.Forms.LinkLabel();
			this.SuspendLayout();
			// 
			// ExtensionsList
			// 
			this.ExtensionsList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.ExtensionsList.Location = new System.Drawing.Point(320, 56);
			this.ExtensionsList.Name = "ExtensionsList";
			this.ExtensionsList.Size = new System.Drawing.Size(288, 121);
			this.ExtensionsList.TabIndex = 2;
			this.toolTip.SetToolTip(this.ExtensionsList, "Extensions associate with selected file type");
			// 
			// FileTypeList
			// 
			this.FileTypeList.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left)));
			this.FileTypeList.Location = new System.Drawing.Point(16, 56);
			this.FileTypeList.Name = "FileTypeList";
			this.FileTypeList.Size = new System.Drawing.Size(280, 124);
			this.FileTypeList.Sorted = true;
			this.FileTypeList.TabIndex = 3;
			this.toolTip.SetToolTip(this.FileTypeList, "Enable/Disable Gds Revision History for this file Type");
			this.FileTypeList.SelectedIndexChanged += new System.EventHandler(this.FileTypeList_SelectedIndexChanged);
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left)));
			this.groupBox1.Location = new System.Drawing.Point(8, 32);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(296, 160);
			this.groupBox1.TabIndex = 4;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "File Types";
			// 
			// groupBox2
			// 
			this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox2.Location = new System.Drawing.Point(312, 32);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(304, 160);
			this.groupBox2.TabIndex = 5;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "File Extensions";
			// 
			// NumFileTypesFound
			// 
			this.NumFileTypesFound.Location = new System.Drawing.Point(8, 8);
			this.NumFileTypesFound.Name = "NumFileTypesFound";
			this.NumFileTypesFound.Size = new System.Drawing.Size(288, 16);
			this.NumFileTypesFound.TabIndex = 6;
			// 
			// NumFileExtensions
			// 
			this.NumFileExtensions.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.NumFileExtensions.Location = new System.Drawing.Point(312, 8);
			this.NumFileExtensions.Name = "NumFileExtensions";
			this.NumFileExtensions.Size = new System.Drawing.Size(304, 16);
			this.NumFileExtensions.TabIndex = 7;
			// 
			// HelpLink
			// 
			this.HelpLink.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.HelpLink.Location = new System.Drawing.Point(584, 200);
			this.HelpLink.Name = "HelpLink";
			this.HelpLink.Size = new System.Drawing.Size(32, 16);
			this.HelpLink.TabIndex = 8;
			this.HelpLink.TabStop = true;
			this.HelpLink.Text = "Help";
			this.HelpLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.HelpLink_LinkClicked);
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(624, 214);
			this.Controls.Add(this.HelpLink);
			this.Controls.Add(this.NumFileExtensions);
			this.Controls.Add(this.NumFileTypesFound);
			this.Controls.Add(this.FileTypeList);
			this.Controls.Add(this.ExtensionsList);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.groupBox2);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "MainForm";
			this.Text = "Gds Revision History Setup";
			this.ResumeLayout(false);

		}
		[STAThread]
		static void Main() 
		{
			MainForm  form = new MainForm();

			// The search runs on the upper-cased command line, so "clear registry" in any letter
			// case selects clearing mode. The form is built first in both branches because
			// ClearRegistry reads its check states.
			if(Environment.CommandLine.ToUpper().IndexOf("CLEAR REGISTRY") == -1)
			{
				if(CheckFileRevisionHistoryInstallation())
				{
					Application.Run(form);
				}
				else
				{
					MessageBox.Show("Gds File Revision History not installed properly. Uninstall current version and install new one", "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
			else
			{
				ClearRegistry(form.FileTypeList);
			}
		}
		private void LoadFileTypes()
		{
			RegistryKey root             = Registry.ClassesRoot;
			string[] rKeys               = root.GetSubKeyNames();
			SortedList fileTypes         = new SortedList();
			
			foreach(string key in rKeys)
			{
				if(key.StartsWith("."))
				{
					RegistryKey extKey   = root.OpenSubKey(key);
					// The extension key's default value names its file type; extensions without
					// one are skipped.
					string pType         = (string)extKey.GetValue(null, null);
					string cType         = (string)extKey.GetValue("Content Type", null);
					
					extKey.Close();

					if(pType != null)
					{
						// The SortedList maps each type name to its FileTypeInfo, so several
						// extensions of one type add a single list item. For example, ".htm" and
						// ".html" naming the same type give one entry with two extensions.
						if(!fileTypes.Contains(pType))
						{
							bool enabled     = IsHistoryEnabled(pType);
							FileTypeInfo inf = new FileTypeInfo(pType);
							FileTypeList.Items.Add(inf, enabled);
							fileTypes.Add(pType, inf);
						}
						FileTypeInfo info    = (FileTypeInfo)fileTypes[pType];
						string ext           = key;
						// For example, ".txt" with Content Type "text/plain" is stored as ".txt",
						// a tab, then "[text/plain]". With no content type, or an empty one, only
						// ".txt" is stored.
						if(cType != null && cType != "")
							ext             += "\t[" + cType + "]";
						info.Extensions.Add(ext);
					}
				}
			}
			NumFileTypesFound.Text = fileTypes.Count.ToString() + " File Types found";
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}
		/// <summary>
		/// A type counts as enabled only when the classes-root path type\shell\Gds Revisions
		/// exists. A missing type key or shell key gives false.
		/// </summary>
		private bool IsHistoryEnabled(string fType)
		{
			bool result = false;
			RegistryKey	classesRoot	= Registry.ClassesRoot;

			RegistryKey typeKey = classesRoot.OpenSubKey(fType);
			if(typeKey != null)
			{
				RegistryKey shell = typeKey.OpenSubKey("shell");
				if(shell != null)
				{
					RegistryKey verb = shell.OpenSubKey(GdsRevisionEntry);
					result = verb != null;
					if(result)
						verb.Close();
					shell.Close();
				}
				typeKey.Close();
			}	
			return result;
		}
		/// <summary>
		/// Succeeds only when the machine key, its ApplicationDir value and the executable on disk
		/// all exist. The directory is joined with no separator added, so "C:\Tools\" yields
		/// "C:\Tools\GDSFileRevisionHistory.exe".
		/// </summary>
		private static bool CheckFileRevisionHistoryInstallation()
		{
			RegistryKey	key	        = Registry.LocalMachine.OpenSubKey(Resource.GdsRevisionHistoryKey);
			if(key == null)
				return false;
			string dir = (string)key.GetValue("ApplicationDir", null);
			key.Close();
			if(dir == null)
				return false;

			string file = dir + "GDSFileRevisionHistory.exe";
			if(!System.IO.File.Exists(file))
				return false;

			m_fileRevisionHistoryEx = file;
			return true;
		}
		/// <summary>
		/// Opens, or creates when missing, shell, then the verb, then its command key, and writes
		/// the command line as the command key's default value. It returns false with no message
		/// when the type key is missing. When a registry call throws, it shows the error and
		/// returns false, which lets FileTypeList_ItemCheck keep the old check.
		/// </summary>
		private bool Set(string fType)
		{
			bool result = false;
			RegistryKey	classesRoot	        = Registry.ClassesRoot;

			RegistryKey typeKey = classesRoot.OpenSubKey(fType, true);
			try
			{
				if(typeKey != null)
				{
					RegistryKey shell = typeKey.OpenSubKey("shell", true);
					if(shell == null)
						shell = typeKey.CreateSubKey("shell");
					RegistryKey verb = shell.OpenSubKey(GdsRevisionEntry ,true);
					if(verb == null)
						verb = shell.CreateSubKey(GdsRevisionEntry);
					RegistryKey command = verb.OpenSubKey("command", true);
					if(command == null)
						command = verb.CreateSubKey("command");
					// %L makes Explorer pass the selected file's long path to the executable, whose
					// path is quoted: the history program reads the file after the closing quote.
					string cmdLine = "\"" + m_fileRevisionHistoryEx + "\" %L";
					command.SetValue(null, cmdLine);
					command.Close();
					verb.Close();
					shell.Close();
					typeKey.Close();
					result = true;
				}	
			}
			catch(Exception e) 
			{
				MessageBox.Show("Operation Aborted : " + e.Message , "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				result = false;
			}
			return result;
		}
		/// <summary>
		/// Deletes the whole verb subtree, command key included. It returns false silently when the
		/// type key is missing, and true when the type has no shell key. It is static so
		/// ClearRegistry can call it.
		/// </summary>
		private static bool UnSet(string fType)
		{
			bool result = false;
			RegistryKey	classesRoot = Registry.ClassesRoot;

			RegistryKey typeKey = classesRoot.OpenSubKey(fType);
			try
			{
				if(typeKey != null)
				{
					RegistryKey shell = typeKey.OpenSubKey("shell", true);
					if(shell != null)
					{
						shell.DeleteSubKeyTree(GdsRevisionEntry);
						shell.Close();
					}
					typeKey.Close();
					result = true;
				}	
			}
			catch(Exception e) 
			{
				MessageBox.Show("Operation Aborted : " + e.Message , "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				result = false;
			}
			return result;
		}

		private void FileTypeList_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			UpdateExtensions((FileTypeInfo)FileTypeList.SelectedItem);
		}
		/// <summary>
		/// For example, a type with three extensions fills the list with three lines and shows "3
		/// Extensions associated to txtfile".
		/// </summary>
		private void UpdateExtensions(FileTypeInfo fInfo)
		{
			ExtensionsList.Items.Clear();
			string[] extensions = (string[])fInfo.Extensions.ToArray(typeof(string));
			ExtensionsList.Items.AddRange(extensions);
			NumFileExtensions.Text = extensions.Length.ToString() + " Extensions associated to " + fInfo.FileType;
		}

		/// <summary>
		/// A new value of Indeterminate calls neither Set nor UnSet, and is kept.
		/// </summary>
		private void FileTypeList_ItemCheck(object sender, System.Windows.Forms.ItemCheckEventArgs e)
		{
			bool setOk = true;
			if(e.NewValue == CheckState.Checked)
				setOk = Set(((FileTypeInfo)FileTypeList.Items[e.Index]).FileType);
			if(e.NewValue == CheckState.Unchecked)
				setOk = UnSet(((FileTypeInfo)FileTypeList.Items[e.Index]).FileType);
			
			// The list applies e.NewValue once the handler returns, so a failed write keeps the old check.
			if(!setOk)
				e.NewValue = e.CurrentValue;
		}

		private void HelpLink_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			Process.Start(Resource.HelpLink);
		}

		/// <summary>
		/// These check states are the ones LoadFileTypes read from the registry, so only types that
		/// already carry the verb are touched. An UnSet failure shows its message and the loop goes
		/// on.
		/// </summary>
		private static void ClearRegistry(CheckedListBox list)
		{
			for(int i= 0; i< list.Items.Count; i++)
			{
				if(list.GetItemChecked(i))
					UnSet(((FileTypeInfo)(list.Items[i])).FileType);
			}
		}
	}
}
