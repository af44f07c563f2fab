// Stand-in for the client's action engine screen, which is not rebuilt: it runs no action, it
// shows the operation and its actions until "Готово" (see ActionsApplication).
using System;
using System.Drawing;
using System.Windows.Forms;
using Alnotor.CompactForms;

namespace Alnotor.Warehouse.Compact
{
	/// <summary>
	/// Runs the operation in Session["editedDocument"] as the current actions application.
	/// An operation without interactive actions ends at once; otherwise the screen shows the
	/// operation and its actions until the user ends it.
	/// </summary>
	public class ActionForm : Form
	{
		private readonly ActionsApplication application;

		public ActionForm()
		{
			Font = new Font("Tahoma", 9F);
			BackColor = SystemColors.Window;

			Operation operation = FormStack.Session["editedDocument"] as Operation;
			application = new ActionsApplication(operation);

			System.Windows.Forms.Label titleLabel = new System.Windows.Forms.Label();
			titleLabel.Dock = DockStyle.Top;
			titleLabel.Height = 40;
			titleLabel.Font = new Font("Tahoma", 10F, FontStyle.Bold);
			titleLabel.TextAlign = ContentAlignment.MiddleCenter;
			titleLabel.Text = operation == null ? "" : operation.Name;

			ListBox actionsList = new ListBox();
			actionsList.Dock = DockStyle.Fill;
			actionsList.IntegralHeight = false;
			if (operation != null && operation.Actions != null)
			{
				foreach (Action action in operation.Actions)
					actionsList.Items.Add(action.Name);
			}

			Button doneButton = MainForm.NewButton(LR.Get("Готово"));
			doneButton.Click += delegate { Close(); };

			Controls.Add(actionsList);
			Controls.Add(titleLabel);
			Controls.Add(doneButton);
			AcceptButton = doneButton;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			application.Start();
			bool interactive = false;
			if (application.Operation != null && application.Operation.Actions != null)
			{
				foreach (Action action in application.Operation.Actions)
				{
					if (action.Interactive)
					{
						interactive = true;
						break;
					}
				}
			}
			if (!interactive)
				BeginInvoke((MethodInvoker)Close);
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			if (application.Working)
				application.Stop(new ActionEventArgs("", ApplicationState.Stopped));
			base.OnFormClosed(e);
		}
	}
}
