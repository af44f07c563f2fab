/*
 * A dialog that lists instances. OnLoad fills the list when the form is shown. Choosing through
 * OK, Enter or a double-click stores the selected instance and closes with DialogResult.OK. Cancel
 * or Escape closes without Choose, so SelectedAppInstance stays null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Alnotor.Infrastructure
{
	/// <summary>
	/// Lets the user choose one of the registered instances (or of InstancesForShowing when set);
	/// OK with a choice gives SelectedAppInstance.
	/// </summary>
	public class AppSelectForm : Form
	{
		readonly ListBox list;
		readonly Button okButton;
		readonly Button cancelButton;

		public AppSelectForm()
		{
			Text = "Выбор базы Mobile SMARTS";
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(420, 300);
			MinimizeBox = false;
			MaximizeBox = false;
			ShowInTaskbar = true;

			var label = new Label();
			label.Text = "Выберите базу данных:";
			label.Dock = DockStyle.Top;
			label.Height = 24;
			label.Padding = new Padding(6, 6, 6, 0);

			list = new ListBox();
			list.Dock = DockStyle.Fill;
			list.IntegralHeight = false;
			// OK is enabled only while an item is selected. The handler uses okButton, which is
			// assigned further down, before any selection can happen.
			list.SelectedIndexChanged += (s, e) => okButton.Enabled = list.SelectedItem != null;
			list.DoubleClick += (s, e) => { if (list.SelectedItem != null) Choose(); };

			var buttons = new FlowLayoutPanel();
			buttons.Dock = DockStyle.Bottom;
			buttons.FlowDirection = FlowDirection.RightToLeft;
			buttons.Height = 36;
			buttons.Padding = new Padding(4);

			cancelButton = new Button();
			cancelButton.Text = "Отмена";
			cancelButton.DialogResult = DialogResult.Cancel;

			okButton = new Button();
			okButton.Text = "OK";
			okButton.Enabled = false;
			okButton.Click += (s, e) => Choose();

			// With right-to-left flow, the button added first (Cancel) sits at the right edge and
			// OK sits to its left.
			buttons.Controls.Add(cancelButton);
			buttons.Controls.Add(okButton);

			// The control added last is docked first. The label and the buttons take the top and
			// the bottom, and the list fills what remains.
			Controls.Add(list);
			Controls.Add(label);
			Controls.Add(buttons);
			AcceptButton = okButton;
			CancelButton = cancelButton;
		}

		/// <summary>The instances offered; when null, every registered instance.</summary>
		public AppInstanceCollection InstancesForShowing { get; set; }

		public AppInstance SelectedAppInstance { get; private set; }

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			var instances = InstancesForShowing ?? new AppsManager().GetAppInstances(true);
			list.Items.Clear();
			foreach (var instance in instances)
				list.Items.Add(instance);
			// Selecting the first item also enables OK through SelectedIndexChanged.
			if (list.Items.Count > 0)
				list.SelectedIndex = 0;
		}

		void Choose()
		{
			SelectedAppInstance = list.SelectedItem as AppInstance;
			DialogResult = DialogResult.OK;
			Close();
		}
	}
}
