/*
 * Gives the form two buttons. One loads a settings file and shows its pair count and start
 * position. The other converts an old scan file into a new image file. Each handler copies the
 * chosen file names into ANSI strings in unmanaged memory for Module1 and frees them after the
 * call. Every conversion reuses the one CSaft block that the form allocates.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZenlaLio
{
	internal unsafe class Form1 : Form
	{
		private Button buttonSettings;
		private Button buttonConvert;
		private Label labelSettings;

		/// <summary>
		/// The one CSaft that every conversion runs on.
		/// </summary>
		private CSaft* saft = (CSaft*)Module1.NewArray((uint)sizeof(CSaft));

		public Form1()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			buttonSettings = new Button();
			buttonConvert = new Button();
			labelSettings = new Label();
			SuspendLayout();
			// 
			// buttonSettings
			// 
			buttonSettings.Location = new System.Drawing.Point(12, 12);
			buttonSettings.Name = "buttonSettings";
			buttonSettings.Size = new System.Drawing.Size(100, 23);
			buttonSettings.TabIndex = 0;
			buttonSettings.Text = "Settings...";
			buttonSettings.Click += new EventHandler(buttonSettings_Click);
			// 
			// buttonConvert
			// 
			buttonConvert.Location = new System.Drawing.Point(12, 41);
			buttonConvert.Name = "buttonConvert";
			buttonConvert.Size = new System.Drawing.Size(100, 23);
			buttonConvert.TabIndex = 1;
			buttonConvert.Text = "Convert...";
			buttonConvert.Click += new EventHandler(buttonConvert_Click);
			// 
			// labelSettings
			// 
			labelSettings.AutoSize = true;
			labelSettings.Location = new System.Drawing.Point(12, 70);
			labelSettings.Name = "labelSettings";
			labelSettings.TabIndex = 2;
			// 
			// Form1
			// 
			AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new System.Drawing.Size(284, 261);
			Controls.Add(buttonSettings);
			Controls.Add(buttonConvert);
			Controls.Add(labelSettings);
			Name = "Form1";
			Text = "Form1";
			ResumeLayout(false);
			PerformLayout();
		}

		private void buttonSettings_Click(object sender, EventArgs e)
		{
			using (var dialog = new OpenFileDialog())
			{
				if (dialog.ShowDialog(this) != DialogResult.OK)
				{
					return;
				}

				CConfig config = default;
				var szPath = Marshal.StringToHGlobalAnsi(dialog.FileName);
				if (Module1.LoadConfig(&config, (sbyte*)szPath))
				{
					labelSettings.Text = "Pairs: " + Module1.GetPairCount(&config) + ", start position: " + Module1.GetStartPosition(&config);
				}

				Marshal.FreeHGlobal(szPath);
				Module1.DestroyConfig(&config);
			}
		}

		private void buttonConvert_Click(object sender, EventArgs e)
		{
			using (var dialogOld = new OpenFileDialog())
			using (var dialogNew = new SaveFileDialog())
			{
				// The save dialog opens only after the open dialog returns OK, because || stops at
				// the first failed test.
				if (dialogOld.ShowDialog(this) != DialogResult.OK || dialogNew.ShowDialog(this) != DialogResult.OK)
				{
					return;
				}

				var szPathOld = Marshal.StringToHGlobalAnsi(dialogOld.FileName);
				var szPathNew = Marshal.StringToHGlobalAnsi(dialogNew.FileName);
				Module1.ConvertFile(saft, (sbyte*)szPathOld, (sbyte*)szPathNew);
				Marshal.FreeHGlobal(szPathOld);
				Marshal.FreeHGlobal(szPathNew);
			}
		}
	}
}
