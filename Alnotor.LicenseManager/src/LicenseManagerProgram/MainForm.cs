/*
 * Shows the storage's terminals and their licence state in a grid. LoadViews reads every licence
 * file of the instance and matches its device entries, ignoring case, against the terminals the
 * connector lists. RefreshList rebuilds that list, binds it, sorts it by DeviceId and updates the
 * detail label. The form relies on Program.Start having set CurrentInstance and Connector before
 * it is created, as Main does. The licence and file buttons refresh the grid after their dialogs
 * close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Alnotor.Licensing;
using Alnotor.Licensing.LM;
using Alnotor.Warehouse;
using Log = Alnotor.Log;
using LicenseManager = Alnotor.Licensing.LicenseManager;

namespace LicenseManagerProgram
{
	/// <summary>
	/// Главное окно: терминалы базы и их лицензии
	/// </summary>
	public partial class MainForm : Form
	{
		SortableLVList views;

		public MainForm()
		{
			InitializeComponent();
			Text = "Менеджер лицензий - " + Program.CurrentInstance.Name;
			RefreshList();
		}

		/// <summary>
		/// One row per terminal of the storage: built from the licence files of the instance that
		/// list it, or from the terminal's own record when none does.
		/// </summary>
		public static List<LicensingView> LoadViews()
		{
			var entries = new List<DeviceLicensingInfo>();
			var folders = Program.CurrentInstance.Folders;
			foreach (string file in LicenseManager.GetLicenseFiles(folders.PlatformLicenseDir, folders.LicenseFolder))
			{
				// A licence file that fails to load is logged and skipped, so one bad file leaves
				// the other rows intact.
				try
				{
					entries.AddRange(LicenseManager.GetLicensingInfo(file).GetSupportedDevices());
				}
				catch (Exception ex)
				{
					Log.Write(string.Format("Ошибка загрузки файла лицензии '{0}'", file), ex);
				}
			}

			var result = new List<LicensingView>();
			foreach (DeviceInfo device in Program.Connector.GetDevices())
			{
				var own = entries.Where(d => string.Compare(d.DeviceId, device.DeviceId, true) == 0).ToList();
				if (own.Count == 0)
				{
					result.Add(new LicensingView(device));
					continue;
				}
				// The row shows and asks for the stored code, whatever the licence file's spelling.
				own.ForEach(d => d.DeviceId = device.DeviceId);
				// The first matching entry builds the row and the rest join its Devices. For
				// example, three entries for one terminal give one row holding the first entry
				// plus two more in Devices.
				var view = new LicensingView(own[0]);
				view.Devices.AddRange(own.Skip(1));
				result.Add(view);
			}
			return result;
		}

		void RefreshList()
		{
			// A new list is bound on each refresh, so the sort by DeviceId is applied again here.
			views = new SortableLVList(LoadViews());
			grid.DataSource = views;
			((IBindingList)views).ApplySort(TypeDescriptor.GetProperties(typeof(LicensingView))["DeviceId"], ListSortDirection.Ascending);
			ShowDetail();
		}

		LicensingView Selected
		{
			get { return grid.CurrentRow == null ? null : grid.CurrentRow.DataBoundItem as LicensingView; }
		}

		void ShowDetail()
		{
			var view = Selected;
			lDetail.Text = view == null ? "" : view.DetailStatusString;
		}

		private void grid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
		{
			if (e.Value is DateTime)
			{
				var date = (DateTime)e.Value;
				// MaxValue shows as "бессрочно" (no end date) and MinValue as a blank cell.
				e.Value = date == DateTime.MaxValue ? "бессрочно" : date == DateTime.MinValue ? "" : date.ToString("dd.MM.yyyy");
				e.FormattingApplied = true;
			}
			if (e.Value is bool)
			{
				e.Value = (bool)e.Value ? "да" : "";
				e.FormattingApplied = true;
			}
			// Every cell of a row takes the same colour: green when the terminal is licensed, red
			// otherwise.
			var view = grid.Rows[e.RowIndex].DataBoundItem as LicensingView;
			if (view != null)
				e.CellStyle.ForeColor = view.Licensed ? Color.DarkGreen : Color.DarkRed;
		}

		private void bGetLicense_Click(object sender, EventArgs e)
		{
			// Only unlicensed terminals are offered. An empty TerminalId afterwards means none was
			// picked, and nothing is refreshed.
			var withoutLicense = views.Where(v => !v.Licensed).Select(v => new License { terminalId = v.DeviceId, isLicensed = false }).ToList();
			var select = new terminalWithoutLicense(withoutLicense);
			select.ShowDialog(this);
			if (string.IsNullOrEmpty(select.TerminalId))
				return;

			var form = new GetLicense(select.TerminalId);
			form.ShowDialog(this);
			// Messages appear only when the dialog set Flag and produced at least one.
			if (form.Flag && form.Messages.Count > 0)
				MessageBox.Show(string.Join("\r\n", form.Messages.ToArray()), "Получение лицензии", MessageBoxButtons.OK, MessageBoxIcon.Information);
			RefreshList();
		}

		private void bAddFile_Click(object sender, EventArgs e)
		{
			string[] result = FileManager.AddNewLicenseFile();
			// A null result returns at once, without a message or a refresh.
			if (result == null)
				return;
			MessageBox.Show(string.Join("\r\n", result), "Установка файла лицензии", MessageBoxButtons.OK, MessageBoxIcon.Information);
			RefreshList();
		}

		private void bHelp_Click(object sender, EventArgs e)
		{
			new helpInformation().ShowDialog(this);
		}

		private void miCopy_Click(object sender, EventArgs e)
		{
			var view = Selected;
			if (view != null)
				Clipboard.SetText(view.FullInfoForCopy);
		}

		private void grid_CurrentCellChanged(object sender, EventArgs e)
		{
			ShowDetail();
		}
	}
}
