/*
 * Builds a fixed-size modal "about" dialog in code. One label shows the tool's title, the version
 * of the executing assembly and a line on what it exchanges, and a single OK button closes the
 * dialog.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Alnotor.MobileSMARTS
{
	/// <summary>
	/// Окно "О программе".
	/// </summary>
	public class AboutForm : Form
	{
		public AboutForm()
		{
			Text = "О программе";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(360, 130);

			Label label = new Label();
			label.Name = "infoLabel";
			label.SetBounds(12, 12, 336, 70);
			// The version is read at run time from the executing assembly, so it follows the build
			// rather than a literal.
			label.Text = "Утилита Excel и CSV обмена" + Environment.NewLine +
				"Версия " + Assembly.GetExecutingAssembly().GetName().Version + Environment.NewLine + Environment.NewLine +
				"Обмен документами, номенклатурой, ячейками и таблицами между файлами (CSV, XLS, XLSX, XML) и базой.";
			Controls.Add(label);

			Button okButton = new Button();
			okButton.Text = "OK";
			okButton.DialogResult = DialogResult.OK;
			okButton.SetBounds(273, 95, 75, 23);
			Controls.Add(okButton);
			AcceptButton = okButton;
			// OK is both the accept and the cancel button, so Enter and Esc each close the dialog
			// with DialogResult.OK.
			CancelButton = okButton;
		}
	}
}
