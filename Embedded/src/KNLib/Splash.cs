/*
 * Shows a borderless, centred 290×190 splash form with the embedded splash bitmap as its
 * background, kept off the taskbar.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Embedded;

namespace KNLib
{
	public sealed class Splash : Form
	{
		public Splash()
		{
			this.InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			SuspendLayout();
			AutoScaleDimensions = new SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			BackgroundImage = AppResources.splash;
			ClientSize = new Size(290, 190);
			ControlBox = false;
			FormBorderStyle = FormBorderStyle.None;
			Name = StringTable.Get(34);
			ShowIcon = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;
			Text = StringTable.Get(34);
			ResumeLayout(false);
		}

		private IContainer components;
	}
}
