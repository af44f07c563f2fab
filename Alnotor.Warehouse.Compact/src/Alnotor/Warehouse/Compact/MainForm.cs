/*
 * Builds the menu in the constructor and fills the list with the environment's operations whose
 * name matches a loaded document description. The chosen operation is stored under
 * Session["editedDocument"] before ActionForm is shown. The buttons either close the form with a
 * session flag set, or, for a user change, hand over to the owner form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Alnotor.CompactForms;

namespace Alnotor.Warehouse.Compact
{
	/// <summary>
	/// Main menu: who works in which warehouse, the instance's operations of the user's document
	/// types, and the buttons to change the user, change the database (Session["ChangeApp"]) or
	/// exit (Session["EndApp"]).
	/// Choosing an operation runs it in ActionForm.
	/// </summary>
	public class MainForm : Form
	{
		private readonly System.Windows.Forms.Label userLabel;
		private readonly ListBox operationsList;
		/// <summary>
		/// Kept in the same order as operationsList.Items, so a selected index maps straight to its
		/// Operation; add to both or neither.
		/// </summary>
		private readonly List<Operation> operations = new List<Operation>();

		public MainForm()
		{
			Font = new Font("Tahoma", 9F);
			BackColor = SystemColors.Window;

			userLabel = new System.Windows.Forms.Label();
			userLabel.Dock = DockStyle.Top;
			userLabel.Height = 40;
			userLabel.Font = new Font("Tahoma", 9F, FontStyle.Bold);
			userLabel.TextAlign = ContentAlignment.MiddleLeft;

			operationsList = new ListBox();
			operationsList.Dock = DockStyle.Fill;
			operationsList.IntegralHeight = false;
			operationsList.DoubleClick += delegate { RunSelected(); };
			operationsList.KeyDown += delegate(object sender, KeyEventArgs e)
			{
				if (e.KeyCode == Keys.Enter)
				{
					// Marked handled so Enter only runs the operation.
					e.Handled = true;
					RunSelected();
				}
			};

			Button changeUserButton = NewButton(LR.Get("Сменить пользователя"));
			changeUserButton.Click += delegate
			{
				// Without multi-login the form closes with no session flag set, unlike the
				// database change and exit buttons.
				if (MainApp.AllowMultiLogin)
					((BaseForm)FormStack.OwnerForm).ShowChangeUserUI();
				else
					Close();
			};
			Button changeAppButton = NewButton(LR.Get("Сменить базу"));
			changeAppButton.Click += delegate
			{
				FormStack.Session["ChangeApp"] = true;
				Close();
			};
			Button exitButton = NewButton(LR.Get("Выход"));
			exitButton.Click += delegate
			{
				FormStack.Session["EndApp"] = true;
				Close();
			};

			// The list is added first so that, docked Fill, it takes the space left after the
			// others. WinForms docks controls in reverse order of adding, so the exit button ends
			// up lowest.
			Controls.Add(operationsList);
			Controls.Add(userLabel);
			Controls.Add(changeUserButton);
			Controls.Add(changeAppButton);
			Controls.Add(exitButton);
			ActiveControl = operationsList;

			foreach (Operation operation in Environment.Operations)
			{
				// The user's document types (BaseForm.PreloadDocs): his group's, else the configuration's.
				if (!DocumentStorage.Descriptions.Exists(t => t.Name == operation.Name))
					continue;
				operations.Add(operation);
				operationsList.Items.Add(operation.Name);
			}
			// With no matching operations SelectedIndex stays -1, which RunSelected checks before
			// indexing.
			if (operations.Count > 0)
				operationsList.SelectedIndex = 0;
			FillUserLabelContent();
		}

		internal static Button NewButton(string text)
		{
			Button button = new Button();
			button.Text = text;
			button.Dock = DockStyle.Bottom;
			button.Height = 28;
			return button;
		}

		/// <summary>
		/// Shows the current user's name and warehouse.
		/// </summary>
		public void FillUserLabelContent()
		{
			// With no user the first line is empty; a warehouse adds a second line, as in
			// "Name\r\nStore".
			string text = MainApp.CurrentUser == null ? "" : MainApp.CurrentUser.Name;
			if (MainApp.CurrentWarehouseWithNull != null)
				text += "\r\n" + MainApp.CurrentWarehouseWithNull.Name;
			userLabel.Text = text;
		}

		private void RunSelected()
		{
			if (operationsList.SelectedIndex < 0)
				return;
			Operation operation = operations[operationsList.SelectedIndex];
			// Cleared so the operation starts with no parent activity.
			operation.ParentActivity = null;
			FormStack.Session["editedDocument"] = operation;
			FormStack.Show(typeof(ActionForm));
		}
	}
}
