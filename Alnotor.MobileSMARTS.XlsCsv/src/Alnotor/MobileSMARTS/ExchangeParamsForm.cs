/*
 * A modal dialog built entirely in code. It lets the user pick the exchange file format, the
 * outgoing and incoming folders, a CSV check line and four exchange flags. Each public property
 * reads or writes its control directly and no separate copy is kept, so values can be set before
 * the dialog is shown and read after it closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Alnotor.MobileSMARTS
{
	/// <summary>
	/// Форма параметров обмена: формат файлов, папки обмена, контрольная строка и флаги обмена.
	/// </summary>
	public class ExchangeParamsForm : Form
	{
		/// <summary>
		/// formats and formatNames are parallel arrays: entry i of the combo box list stands for
		/// formats[i], so both arrays must keep the same order and length.
		/// </summary>
		private static readonly ExchangeFormat[] formats = { ExchangeFormat.Xlsx, ExchangeFormat.Xls, ExchangeFormat.Csv, ExchangeFormat.CsvComma, ExchangeFormat.Xml };
		private static readonly string[] formatNames = { "Excel 2007 (*.xlsx)", "Excel 97-2003 (*.xls)", "CSV, разделитель ';' (*.csv)", "CSV, разделитель ',' (*.csv)", "XML (*.xml)" };

		private ComboBox formatComboBox;
		private TextBox toTerminalTextBox;
		private TextBox fromTerminalTextBox;
		private TextBox checkLineTextBox;
		private CheckBox notDeleteCheckBox;
		private CheckBox notReadFirstStringCheckBox;
		private CheckBox overwriteProductsCheckBox;
		private CheckBox overwriteCellsCheckBox;
		private Button okButton;
		private Button cancelButton;

		public ExchangeParamsForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Rows are laid out top to bottom from y, 48 pixels per labelled field (label at y,
		/// control at y + 18), then four check boxes 22 pixels apart. The buttons sit at the fixed
		/// height 296 in the 330-pixel client area. The format list starts on its first entry,
		/// xlsx.
		/// </summary>
		private void InitializeComponent()
		{
			Text = "Параметры обмена";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(460, 330);

			int y = 12;
			AddLabel("Формат файлов обмена:", y);
			formatComboBox = new ComboBox();
			formatComboBox.Name = "formatComboBox";
			formatComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
			formatComboBox.Items.AddRange(formatNames);
			formatComboBox.SelectedIndex = 0;
			formatComboBox.SetBounds(12, y + 18, 436, 21);
			Controls.Add(formatComboBox);

			y += 48;
			AddLabel("Папка с файлами для выгрузки (На терминал):", y);
			toTerminalTextBox = AddFolderBox("toTerminalTextBox", y + 18);

			y += 48;
			AddLabel("Папка для загружаемых документов (С терминала):", y);
			fromTerminalTextBox = AddFolderBox("fromTerminalTextBox", y + 18);

			y += 48;
			AddLabel("Контрольная строка CSV:", y);
			checkLineTextBox = new TextBox();
			checkLineTextBox.Name = "checkLineTextBox";
			checkLineTextBox.SetBounds(12, y + 18, 436, 20);
			Controls.Add(checkLineTextBox);

			y += 48;
			notDeleteCheckBox = AddCheckBox("notDeleteCheckBox", "Не удалять загруженные документы", y);
			notReadFirstStringCheckBox = AddCheckBox("notReadFirstStringCheckBox", "Не считывать первую строку (заголовок)", y + 22);
			overwriteProductsCheckBox = AddCheckBox("overwriteProductsCheckBox", "Перезаписывать существующие товары", y + 44);
			overwriteCellsCheckBox = AddCheckBox("overwriteCellsCheckBox", "Перезаписывать существующие ячейки", y + 66);

			okButton = new Button();
			okButton.Name = "okButton";
			okButton.Text = "OK";
			okButton.DialogResult = DialogResult.OK;
			okButton.SetBounds(292, 296, 75, 23);
			Controls.Add(okButton);

			cancelButton = new Button();
			cancelButton.Name = "cancelButton";
			cancelButton.Text = "Отмена";
			cancelButton.DialogResult = DialogResult.Cancel;
			cancelButton.SetBounds(373, 296, 75, 23);
			Controls.Add(cancelButton);

			AcceptButton = okButton;
			CancelButton = cancelButton;
		}

		private void AddLabel(string text, int y)
		{
			Label label = new Label();
			label.Text = text;
			label.AutoSize = true;
			label.Location = new Point(12, y);
			Controls.Add(label);
		}

		/// <summary>
		/// Adds the text box and a "..." button to its right. The button opens a folder browser
		/// seeded with the current text and writes the choice back only on OK. The delegate
		/// captures textBox, so each button serves its own field.
		/// </summary>
		private TextBox AddFolderBox(string name, int y)
		{
			TextBox textBox = new TextBox();
			textBox.Name = name;
			textBox.SetBounds(12, y, 400, 20);
			Controls.Add(textBox);

			Button browse = new Button();
			browse.Text = "...";
			browse.SetBounds(418, y - 1, 30, 22);
			browse.Click += delegate
			{
				using (FolderBrowserDialog dialog = new FolderBrowserDialog())
				{
					dialog.SelectedPath = textBox.Text;
					if (dialog.ShowDialog(this) == DialogResult.OK)
						textBox.Text = dialog.SelectedPath;
				}
			};
			Controls.Add(browse);
			return textBox;
		}

		private CheckBox AddCheckBox(string name, string text, int y)
		{
			CheckBox checkBox = new CheckBox();
			checkBox.Name = name;
			checkBox.Text = text;
			checkBox.SetBounds(12, y, 436, 20);
			Controls.Add(checkBox);
			return checkBox;
		}

		/// <summary>
		/// Формат файлов обмена.
		/// </summary>
		public ExchangeFormat CurrentFormat
		{
			// SelectedIndex stays at 0 or above, because the list starts at index 0, is a
			// drop-down list, and the setter clamps to 0; that keeps the array lookup in range.
			get { return formats[formatComboBox.SelectedIndex]; }
			// A value missing from formats gives IndexOf -1, which Max turns into 0, so an unknown
			// format selects xlsx.
			set { formatComboBox.SelectedIndex = System.Math.Max(0, Array.IndexOf(formats, value)); }
		}

		/// <summary>
		/// Папка с файлами для выгрузки (На терминал).
		/// </summary>
		public string ToTerminalPath
		{
			get { return toTerminalTextBox.Text; }
			set { toTerminalTextBox.Text = value; }
		}

		/// <summary>
		/// Папка для загружаемых документов (С терминала).
		/// </summary>
		public string FromTerminalPath
		{
			get { return fromTerminalTextBox.Text; }
			set { fromTerminalTextBox.Text = value; }
		}

		/// <summary>
		/// Контрольная строка CSV.
		/// </summary>
		public string CheckLine
		{
			get { return checkLineTextBox.Text; }
			set { checkLineTextBox.Text = value; }
		}

		public bool NotDeleteCompletedDocuments
		{
			get { return notDeleteCheckBox.Checked; }
			set { notDeleteCheckBox.Checked = value; }
		}

		public bool NotReadFirstString
		{
			get { return notReadFirstStringCheckBox.Checked; }
			set { notReadFirstStringCheckBox.Checked = value; }
		}

		public bool OverwriteExistingProducts
		{
			get { return overwriteProductsCheckBox.Checked; }
			set { overwriteProductsCheckBox.Checked = value; }
		}

		public bool OverwriteExistingCells
		{
			get { return overwriteCellsCheckBox.Checked; }
			set { overwriteCellsCheckBox.Checked = value; }
		}
	}
}
