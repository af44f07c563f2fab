/*
 * Shows a borderless splash window with a logo, a wait message and the version of the assembly
 * that holds MainApp. The constructor chooses the logo and records itself in the static current
 * field. SetLogo uses that field to swap the logo later from another thread through Invoke, and
 * KillMe closes the form and clears the field. TryGetCustomLogo loads PNG files from disk, and
 * both the constructor and SetLogo fall back to LR images when no file is found. The static
 * screenWidth decides between the -large and plain file names.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Alnotor.Warehouse;
using System.Reflection;
using Alnotor.CompactForms;
using Alnotor.Infrastructure;
using System.IO;
using System.Threading;
using Alnotor.Compact.Core;
using Label = System.Windows.Forms.Label;

namespace Alnotor.Warehouse.Compact
{
	public class Splash : Form
	{
		private System.ComponentModel.IContainer components = null;
		private PictureBox logoBox;

		private static int screenWidth;
		Label versionlabel;
		Label label4;
		Label label3;
		private static Splash current;

		public Splash()
		{
			this.InitializeComponent();
			current = this;
			this.Text = "MobileSMARTS";
			try
			{
				// Fixed at 300, so every later check against 292 tries the -large names first.
				screenWidth = 300;
				StartPosition = FormStartPosition.CenterScreen;
				string logoFolder = Path.GetDirectoryName(Application.ExecutablePath);

				// Lookup order is the executable's folder, then the platform infrastructure
				// folder, then the LR resource image.
				Image logo = TryGetCustomLogo("logotype", logoFolder);
				if (logo == null)
				{
					logo = TryGetCustomLogo("logotype", FolderInfo.GetPlatformInfrastructureDir());
				}
				if (logo == null)
				{
					if (screenWidth > 292)
					{
						logo = LR.GetImage("logotype-large.png");
					}
					else
					{
						logo = LR.GetImage("logotype.png");
					}
				}

				if (logo != null)
				{
					logoBox.Image = logo;
				}


			}
			catch
			{
				// Any exception while choosing a logo falls back to the plain resource image.
				logoBox.Image = LR.GetImage("logotype.png");
			}

			try
			{
				// Takes the logo's top-left pixel as the form background so the two blend. If
				// there is no image or it is not a Bitmap, the exception is swallowed and the
				// designer colour stays.
				this.BackColor = (logoBox.Image as Bitmap).GetPixel(0, 0);
			}
			catch
			{
			}

			label3.Text = LR.Get("подождите");

			Type mainAppType = typeof(MainApp);
			string versionInfo = String.Empty;
			// A revision above 999 shows only the revision, so 2.6.0.1234 becomes "r. 1234".
			// Otherwise the full four-part version is shown, for example 2.6.0.12.
			if (mainAppType.Assembly.GetName().Version.Revision > 999)
			{
				versionInfo = "r. " + mainAppType.Assembly.GetName().Version.Revision.ToString();
			}
			else
			{
				versionInfo = mainAppType.Assembly.GetName().Version.ToString();
			}
			versionlabel.Text = versionInfo;
		}

		protected override void OnLoad(EventArgs e)
		{
			FormBorderStyle = FormBorderStyle.None;
			if (MainApp.Configuration != null &&
				MainApp.Configuration.AppSettings.GetBoolean("kiosk", false) == true)
			{
				WindowState = FormWindowState.Maximized;
				TopMost = true;
			}
			else
			{
				WindowState = FormWindowState.Normal;
				TopMost = false;
			}
			// Height is also taken from the working-area width, so the window is a square one
			// third of the screen width on each side.
			this.Width = Screen.PrimaryScreen.WorkingArea.Width / 3;
			this.Height = Screen.PrimaryScreen.WorkingArea.Width / 3;
			StartPosition = FormStartPosition.CenterScreen;

			base.OnLoad(e);
		}

		public Splash(Form f)
			: this()
		{
		}

		public void KillMe(object o, EventArgs e)
		{
			Close();
			// Clearing current makes later SetLogo calls return at once instead of touching the
			// closed form.
			current = null;
		}

		private static Image TryGetCustomLogo(string name, string logoFolder)
		{
			Image logoCustom = null;
			if (!string.IsNullOrEmpty(name)
				&& !string.IsNullOrEmpty(logoFolder)
				&& Directory.Exists(logoFolder))
			{
				// With screenWidth at 300 this first tries name-large.png and then falls back to
				// name.png in the same folder.
				string logoPostfix = screenWidth > 292 ? "-large.png" : ".png";
				string logoFileName = name + logoPostfix;
				try
				{
					string pathLogo = Path.Combine(logoFolder, logoFileName);
					if (File.Exists(pathLogo))
					{
						logoCustom = new Bitmap(pathLogo);
					}

					//на слаком разрешении мы ожидаем только просто название
					if (logoCustom == null && screenWidth > 292)
					{
						string logoFileName2 = name + ".png";
						pathLogo = Path.Combine(logoFolder, logoFileName2);
						if (File.Exists(pathLogo))
						{
							logoCustom = new Bitmap(pathLogo);
						}
					}
				}
				catch { }
			}
			return logoCustom;
		}

		/// <summary>
		/// The image is loaded on the caller's thread, and only the swap runs on the form's thread
		/// through Invoke; the old image is disposed after the swap. The name is upper-cased before
		/// the comparison below, and all errors are swallowed.
		/// </summary>
		public static void SetLogo(string name, string logoFolder)
		{
			if (current == null)
			{
				return;
			}
			try
			{
				name = name.ToUpper();
				if (name == "44005805-2DCA-45A7-9C34-0A07FDB3FE12" ||
					name == "6D0E08AE-4A95-4D1F-974E-A39BD727D446")
				{
					name = "store15";
				}

				Image logo = TryGetCustomLogo(name, logoFolder);
				if (logo == null)
				{
					if (screenWidth > 292)
					{
						logo = LR.GetImage(name + "-large.png");
					}
					else
					{
						logo = LR.GetImage(name + ".png");
					}
				}

				if (logo != null)
				{
					current.Invoke((ThreadStart)(() =>
					{
						Image previous = current.logoBox.Image;
						current.logoBox.Image = logo;
						if (previous != null)
							previous.Dispose();

					}));
				}

			}
			catch { }
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.logoBox = new System.Windows.Forms.PictureBox();
			this.versionlabel = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// logoBox
			// 
			this.logoBox.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
            | AnchorStyles.Left) 
            | AnchorStyles.Right)));
			this.logoBox.Location = new System.Drawing.Point(3, 3);
			this.logoBox.Name = "logoBox";
			this.logoBox.Size = new System.Drawing.Size(634, 433);
			this.logoBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;

			this.versionlabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this.versionlabel.Font = new System.Drawing.Font("Tahoma", 7.5F, System.Drawing.FontStyle.Bold);
			this.versionlabel.Location = new System.Drawing.Point(3, 459);
			this.versionlabel.Name = "versionlabel";
			this.versionlabel.Size = new System.Drawing.Size(64, 20);
			this.versionlabel.Text = "2.6.00001";

			this.label4.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.label4.Font = new System.Drawing.Font("Tahoma", 7.5F, System.Drawing.FontStyle.Bold);
			this.label4.Location = new System.Drawing.Point(73, 459);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(564, 20);
			this.label4.Text = "© 2005-2016, Alnotor Soft";
			this.label4.TextAlign = System.Drawing.ContentAlignment.TopRight;

			this.label3.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.label3.Font = new System.Drawing.Font("Tahoma", 9.0F, System.Drawing.FontStyle.Bold);
			this.label3.ForeColor = System.Drawing.Color.DarkRed;
			this.label3.Location = new System.Drawing.Point(3, 439);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(634, 20);
			this.label3.Text = LR.Get("подождите");
			this.label3.TextAlign = System.Drawing.ContentAlignment.TopCenter;

			// 
			// Splash
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.BackColor = System.Drawing.SystemColors.Window;
			this.ClientSize = new System.Drawing.Size(640, 480);
			this.ControlBox = false;
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.versionlabel);
			this.Controls.Add(this.logoBox);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MinimizeBox = false;
			this.Name = "Splash";
			this.Text = "Splash";
			this.TopMost = false;
			this.WindowState = System.Windows.Forms.FormWindowState.Normal;
			this.ResumeLayout(false);
		}
	}
}
