using System;
using System.Drawing;
using System.Windows.Forms;
using Alnotor.CompactForms;

namespace Alnotor.Warehouse.Compact
{
	/// <summary>
	/// Shows why the start or the opening of a database failed (Session["errorMessage"]).
	/// "Повторить" closes it to try the same database again; "Другая база" forgets the chosen
	/// database (Session["selectedApp"]) so that the choice is asked again.
	/// </summary>
	public class ShowErrorForm : Form
	{
		public ShowErrorForm()
		{
			Font = new Font("Tahoma", 9F);
			BackColor = SystemColors.Window;

			System.Windows.Forms.Label titleLabel = new System.Windows.Forms.Label();
			titleLabel.Dock = DockStyle.Top;
			titleLabel.Height = 40;
			titleLabel.Font = new Font("Tahoma", 10F, FontStyle.Bold);
			titleLabel.ForeColor = Color.DarkRed;
			titleLabel.TextAlign = ContentAlignment.MiddleCenter;
			titleLabel.Text = LR.Get("Ошибка");

			System.Windows.Forms.Label messageLabel = new System.Windows.Forms.Label();
			messageLabel.Dock = DockStyle.Fill;
			messageLabel.TextAlign = ContentAlignment.MiddleCenter;
			messageLabel.Text = FormStack.Session["errorMessage"] as string ?? LR.Get("Ошибка запуска приложения.");

			Button retryButton = MainForm.NewButton(LR.Get("Повторить"));
			retryButton.Click += delegate { Close(); };

			Button otherButton = MainForm.NewButton(LR.Get("Другая база"));
			otherButton.Click += delegate
			{
				FormStack.Session["selectedApp"] = null;
				Close();
			};

			Controls.Add(messageLabel);
			Controls.Add(titleLabel);
			Controls.Add(retryButton);
			Controls.Add(otherButton);
			AcceptButton = retryButton;
		}
	}
}
