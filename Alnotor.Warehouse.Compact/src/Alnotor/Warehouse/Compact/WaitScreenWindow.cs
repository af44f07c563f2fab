using System;
using System.Drawing;
using System.Windows.Forms;

namespace Alnotor.Warehouse.Compact
{
	/// <summary>
	/// Screen shown while the program waits for the next user; a key or a click closes it and
	/// the login is asked.
	/// </summary>
	public class WaitScreenWindow : Form
	{
		public WaitScreenWindow()
		{
			Font = new Font("Tahoma", 10F, FontStyle.Bold);
			BackColor = SystemColors.Window;
			KeyPreview = true;

			System.Windows.Forms.Label label = new System.Windows.Forms.Label();
			label.Dock = DockStyle.Fill;
			label.TextAlign = ContentAlignment.MiddleCenter;
			label.Text = LR.Get("Нажмите любую клавишу для входа");
			label.Click += delegate { Close(); };
			Controls.Add(label);
			KeyDown += delegate { Close(); };
		}
	}
}
