/*
 * Modal message window for the compact screens. Show picks the result values and standard Russian
 * captions for the button set, replaces captions with the caller's texts by position, stacks one
 * full-width button per result and sizes the window to the number of buttons. The chosen button's
 * DialogResult is what Show returns.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Alnotor.CompactForms
{
	/// <summary>
	/// Modal message over the compact screens, with the button texts the caller gives.
	/// </summary>
	public static class MessageBox
	{
		public static DialogResult Show(string text)
		{
			// Uses an empty caption and a single OK button, which is also the default button.
			return Show(text, "", MessageBoxButtons.OK, null, MessageBoxDefaultButton.Button1);
		}

		/// <summary>
		/// Shows the message with the buttons of the given set; buttonTexts, when given, replace
		/// the standard captions in the same order.
		/// </summary>
		public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, string[] buttonTexts, MessageBoxDefaultButton defaultButton)
		{
			DialogResult[] results;
			string[] texts;
			switch (buttons)
			{
				case MessageBoxButtons.OKCancel: results = new[] { DialogResult.OK, DialogResult.Cancel }; texts = new[] { "OK", "Отмена" }; break;
				case MessageBoxButtons.YesNo: results = new[] { DialogResult.Yes, DialogResult.No }; texts = new[] { "Да", "Нет" }; break;
				case MessageBoxButtons.YesNoCancel: results = new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel }; texts = new[] { "Да", "Нет", "Отмена" }; break;
				case MessageBoxButtons.RetryCancel: results = new[] { DialogResult.Retry, DialogResult.Cancel }; texts = new[] { "Повтор", "Отмена" }; break;
				case MessageBoxButtons.AbortRetryIgnore: results = new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore }; texts = new[] { "Прервать", "Повтор", "Пропустить" }; break;
				// MessageBoxButtons.OK and any other value fall back to one OK button.
				default: results = new[] { DialogResult.OK }; texts = new[] { "OK" }; break;
			}

			using (Form dialog = new Form())
			{
				dialog.Text = caption;
				dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
				dialog.StartPosition = FormStartPosition.CenterScreen;
				dialog.MinimizeBox = false;
				dialog.MaximizeBox = false;
				dialog.ShowInTaskbar = false;
				dialog.TopMost = true;
				dialog.ClientSize = new Size(230, 150);

				FlowLayoutPanel panel = new FlowLayoutPanel();
				panel.Dock = DockStyle.Bottom;
				panel.FlowDirection = FlowDirection.TopDown;
				panel.AutoSize = true;

				System.Windows.Forms.Label label = new System.Windows.Forms.Label();
				label.Dock = DockStyle.Fill;
				label.Padding = new Padding(4);
				label.Text = text;
				label.TextAlign = ContentAlignment.MiddleCenter;

				for (int i = 0; i < results.Length; i++)
				{
					Button button = new Button();
					button.Width = 220;
					// A short buttonTexts array leaves the later buttons with standard captions,
					// and extra entries are ignored.
					button.Text = (buttonTexts != null && i < buttonTexts.Length) ? buttonTexts[i] : texts[i];
					button.DialogResult = results[i];
					panel.Controls.Add(button);
					// MessageBoxDefaultButton values step by 0x100 (Button1 = 0, Button2 = 0x100,
					// Button3 = 0x200), so Button2 marks the second button; a default past the
					// last button sets no AcceptButton.
					if ((int)defaultButton == i * 0x100)
						dialog.AcceptButton = button;
				}
				dialog.Controls.Add(label);
				dialog.Controls.Add(panel);
				// Height grows 30 per button, e.g. YesNoCancel gives 90 + 3 * 30 = 180.
				dialog.ClientSize = new Size(230, 90 + panel.Controls.Count * 30);

				// The using block disposes the dialog after it closes, and the result of the
				// pressed button is returned.
				return dialog.ShowDialog(FormStack.OwnerForm);
			}
		}
	}
}
