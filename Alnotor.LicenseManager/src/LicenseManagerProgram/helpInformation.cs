/*
 * Shows a fixed-size, topmost information window whose OK button closes it.
 */
using System;
using System.Windows.Forms;

namespace LicenseManagerProgram
{
	/// <summary>
	/// Информация о программе
	/// </summary>
	public partial class helpInformation : Form
	{
		public helpInformation()
		{
			InitializeComponent();
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			this.Close();

		}
	}
}
