/*
 * Shows the revision history of the file named on the command line. At load, the form reads the
 * path after the quoted executable name, hands it to GDSFileRevision, and lists the returned
 * revisions. Picking a revision opens its link. Two links start the setup program or the help
 * page. A wait picture covers the whole client area until the lookup returns, and a registry dump
 * of extension bindings is logged first when LogLevel is above zero.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;

namespace GDSFileRevisionHistory
{
	/// <summary>
	/// Every child control is created and laid out in InitializeComponent, and the form drives one
	/// lookup from MainForm_Load.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ListBox RevisionList;
		private System.Windows.Forms.Label InfoLabel;
		private System.Windows.Forms.Label InfoRevisionNum;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.ToolTip toolTip;
		private System.Windows.Forms.LinkLabel HelpLabel;
		private System.Windows.Forms.PictureBox WaitPic;
		private System.Windows.Forms.LinkLabel SettingsLabel;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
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


		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.RevisionList = new System.Windows.Forms.ListBox();
			this.InfoLabel = new System.Windows.Forms.Label();
			this.InfoRevisionNum = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			this.WaitPic = new System.Windows.Forms.PictureBox();
			this.HelpLabel = new System.Windows.Forms.LinkLabel();
			this.SettingsLabel = new System.Windows.Forms.LinkLabel();
			this.SuspendLayout();
			// 
			// RevisionList
			// 
			this.RevisionList.BackColor = System.Drawing.SystemColors.Control;
			this.RevisionList.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.RevisionList.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.RevisionList.ForeColor = System.Drawing.SystemColors.ActiveCaption;
			this.RevisionList.Location = new System.Drawing.Point(16, 40);
			this.RevisionList.Name = "RevisionList";
			this.RevisionList.Size = new System.Drawing.Size(136, 156);
			this.RevisionList.TabIndex = 0;
			this.toolTip.SetToolTip(this.RevisionList, "Click to Open a Revision");
			this.RevisionList.SelectedIndexChanged += new System.EventHandler(this.RevisionList_SelectedIndexChanged);
			// 
			// InfoLabel
			// 
			this.InfoLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.InfoLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.InfoLabel.Location = new System.Drawing.Point(0, 64);
			this.InfoLabel.Name = "InfoLabel";
			this.InfoLabel.Size = new System.Drawing.Size(160, 48);
			this.InfoLabel.TabIndex = 1;
			this.InfoLabel.Text = "No Previous Revision Found";
			this.InfoLabel.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
			this.InfoLabel.Visible = false;
			// 
			// InfoRevisionNum
			// 
			this.InfoRevisionNum.Location = new System.Drawing.Point(8, 8);
			this.InfoRevisionNum.Name = "InfoRevisionNum";
			this.InfoRevisionNum.Size = new System.Drawing.Size(176, 16);
			this.InfoRevisionNum.TabIndex = 2;
			// 
			// groupBox1
			// 
			this.groupBox1.Location = new System.Drawing.Point(8, 24);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(152, 184);
			this.groupBox1.TabIndex = 3;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Revisions";
			// 
			// WaitPic
			// 
			this.WaitPic.BackColor = System.Drawing.Color.White;
			this.WaitPic.Image = ((System.Drawing.Image)(resources.GetObject("WaitPic.Image")));
			this.WaitPic.Location = new System.Drawing.Point(0, 0);
			this.WaitPic.Name = "WaitPic";
			this.WaitPic.Size = new System.Drawing.Size(160, 224);
			this.WaitPic.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			this.WaitPic.TabIndex = 5;
			this.WaitPic.TabStop = false;
			this.toolTip.SetToolTip(this.WaitPic, "Please wait ...");
			// 
			// HelpLabel
			// 
			this.HelpLabel.Location = new System.Drawing.Point(128, 208);
			this.HelpLabel.Name = "HelpLabel";
			this.HelpLabel.Size = new System.Drawing.Size(32, 16);
			this.HelpLabel.TabIndex = 4;
			this.HelpLabel.TabStop = true;
			this.HelpLabel.Text = "Help";
			this.HelpLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.HelpLabel_LinkClicked);
			// 
			// SettingsLabel
			// 
			this.SettingsLabel.Location = new System.Drawing.Point(72, 208);
			this.SettingsLabel.Name = "SettingsLabel";
			this.SettingsLabel.Size = new System.Drawing.Size(56, 16);
			this.SettingsLabel.TabIndex = 6;
			this.SettingsLabel.TabStop = true;
			this.SettingsLabel.Text = "Settings..";
			this.SettingsLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.SettingsLabel_LinkClicked);
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(162, 224);
			this.Controls.Add(this.WaitPic);
			this.Controls.Add(this.HelpLabel);
			this.Controls.Add(this.InfoRevisionNum);
			this.Controls.Add(this.InfoLabel);
			this.Controls.Add(this.RevisionList);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.SettingsLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "MainForm";
			this.Text = "Revision History";
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new MainForm());
		}

		private void MainForm_Load(object sender, System.EventArgs e)
		{
			// Shown and repainted first so the wait picture is visible while the queries block the
			// UI thread.
			Show();
			Refresh();

			LogFileTypes();
			try 
			{
				// Splits on quotes, so index 2 is the text after a quoted executable path; an
				// unquoted command line throws and lands in the catch.
				string file = Environment.CommandLine.Split(@"""".ToCharArray())[2];
				// For a command line such as "C:\app\GDSFileRevisionHistory.exe" C:\docs\a.txt,
				// the split gives " C:\docs\a.txt" with a leading space, and the title becomes
				// "a.txt".
				this.Text = Path.GetFileName(file);

				GDSFileRevision gdsRev = new GDSFileRevision();
				// File is assigned before Revisions is read, and every later branch depends on
				// what Revisions returns.
				gdsRev.File = file;
				WaitPic.Visible = false;
				// Null means no history link was found; an empty array means a link was found but
				// no rows were parsed.
				if (gdsRev.Revisions != null)
				{
					if (gdsRev.Revisions.Length > 0)
					{
						// The list box shows each revision object through its ToString, and the
						// selection handler later casts these same items back.
						RevisionList.Items.AddRange(gdsRev.Revisions);
						InfoRevisionNum.Text = gdsRev.Revisions.Length.ToString() + " Revisions Found";
						Log.LogInfoH("Found " + gdsRev.Revisions.Length.ToString() + "revisions !");
					}
					else
					{
						Log.LogInfoH("WARNING Found link but not revisions !");
					}
				}
				else
				{
					// With no history, the bold "No Previous Revision Found" label takes the place
					// of the count and the revision group.
					InfoLabel.Visible = true;
					InfoRevisionNum.Visible =false;
					groupBox1.Visible = false;
				}
			}

			catch (Exception ex)
			{
				Log.LogInfoH("Major Problem " + ex.Message);
				InfoLabel.Visible = true;
				InfoRevisionNum.Visible =false;
				groupBox1.Visible = false;
			}
		}

		private void RevisionList_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// SelectedItem becomes null when the selection is cleared, and any change, including
			// keyboard moves, opens a browser.
			GDSFileRevision.FileRevision fr = (GDSFileRevision.FileRevision) RevisionList.SelectedItem;
			Process.Start(fr.Link); 
		}

		private void SettingsLabel_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			string dir = System.IO.Path.GetDirectoryName(Application.ExecutablePath); 
			// The setup program is expected in the same folder as this executable, whatever the
			// working directory is.
			string setup = dir + @"\GDSFileRevisionHistorySetup.exe";
			if (File.Exists(setup))
			{
				Process.Start(setup);
				return;
			}
			MessageBox.Show("Error : Application not installed properly","Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
			
		}

		private void HelpLabel_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
				Process.Start(Resource.HelpLink);
		}

		private void LogFileTypes()
		{
			// =================================
			// Log extension to file type
			// =================================
			if (Resource.LogLevel > 0)
			{
				// This fixed set of extensions is only probed for the log and does not limit which
				// files can be shown.
				string[] extensions = {".txt",".html",".htm",".csv",".xls",".doc",".ppt",".pps"};
				foreach (string ext in extensions)
				{
					Log.LogInfoM("File Type bind to " + ext + " is [" + FileType(ext) + "]");
				}
			}
		}

		/// <summary>
		/// Returns the registry class name bound to the extension, only for logging.
		/// </summary>
		private  string FileType(string extension)
		{
			string fileType = "Key Not Defined";
			// The default value of the extension key names its class, so a missing key logs "Key
			// Not Defined" and a key without a default logs "Value Not Defined".
			RegistryKey regKey = Registry.ClassesRoot.OpenSubKey(extension);
			if (regKey != null)
			{
				fileType = (string) regKey.GetValue("","Value Not Defined");
			}
			return fileType;
		}
	}
}
