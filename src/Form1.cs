using System.Windows.Forms;

namespace ZenlaLio
{
	internal class Form1 : Form
	{
		public Form1()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			SuspendLayout();
			// 
			// Form1
			// 
			AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new System.Drawing.Size(284, 261);
			Name = "Form1";
			Text = "Form1";
			ResumeLayout(false);
		}
	}
}
