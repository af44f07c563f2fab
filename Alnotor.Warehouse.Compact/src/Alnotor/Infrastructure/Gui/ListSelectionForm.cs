using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Alnotor.Infrastructure.Gui
{
	/// <summary>
	/// A screen that asks the user to choose one item of a list: a title, the list, and the
	/// "Выбрать" and "Назад" buttons. Enter or a double click chooses the highlighted item.
	/// </summary>
	public class ListSelectionForm : Form
	{
		private readonly System.Windows.Forms.Label titleLabel;
		private readonly ListBox listBox;
		private readonly Button selectButton;
		private readonly Button cancelButton;
		private readonly List<object> items = new List<object>();

		public ListSelectionForm()
		{
			Font = new Font("Tahoma", 9F);
			BackColor = SystemColors.Window;

			titleLabel = new System.Windows.Forms.Label();
			titleLabel.Dock = DockStyle.Top;
			titleLabel.Height = 40;
			titleLabel.Font = new Font("Tahoma", 10F, FontStyle.Bold);
			titleLabel.TextAlign = ContentAlignment.MiddleCenter;

			listBox = new ListBox();
			listBox.Dock = DockStyle.Fill;
			listBox.IntegralHeight = false;
			listBox.DoubleClick += delegate { Choose(); };

			selectButton = new Button();
			selectButton.Text = LR.Get("Выбрать");
			selectButton.Dock = DockStyle.Bottom;
			selectButton.Height = 30;
			selectButton.Click += delegate { Choose(); };

			cancelButton = new Button();
			cancelButton.Text = LR.Get("Назад");
			cancelButton.Dock = DockStyle.Bottom;
			cancelButton.Height = 30;
			cancelButton.Click += delegate { OnCancelled(); Close(); };

			Controls.Add(listBox);
			Controls.Add(titleLabel);
			Controls.Add(selectButton);
			Controls.Add(cancelButton);
			AcceptButton = selectButton;
			CancelButton = cancelButton;
			ActiveControl = listBox;
		}

		public string Title
		{
			get { return titleLabel.Text; }
			set { titleLabel.Text = value; }
		}

		/// <summary>
		/// Adds an item shown under the given text.
		/// </summary>
		protected void AddItem(object item, string text)
		{
			items.Add(item);
			listBox.Items.Add(text);
			if (listBox.SelectedIndex < 0)
				listBox.SelectedIndex = 0;
		}

		private void Choose()
		{
			if (listBox.SelectedIndex < 0)
				return;
			OnSelected(items[listBox.SelectedIndex]);
			Close();
		}

		/// <summary>
		/// Called with the chosen item before the screen closes.
		/// </summary>
		protected virtual void OnSelected(object item)
		{
		}

		/// <summary>
		/// Called when the user goes back without choosing, before the screen closes.
		/// </summary>
		protected virtual void OnCancelled()
		{
		}
	}
}
