using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZenlaLio
{
	internal unsafe class Form1 : Form
	{
		private Button buttonSettings;
		private Label labelSettings;

		public Form1()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			buttonSettings = new Button();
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
			// labelSettings
			// 
			labelSettings.AutoSize = true;
			labelSettings.Location = new System.Drawing.Point(12, 70);
			labelSettings.Name = "labelSettings";
			labelSettings.TabIndex = 1;
			// 
			// Form1
			// 
			AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new System.Drawing.Size(284, 261);
			Controls.Add(buttonSettings);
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
	}
}
