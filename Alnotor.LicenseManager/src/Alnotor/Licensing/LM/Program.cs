using System;
using System.Windows.Forms;
using Alnotor.Infrastructure;
using Alnotor.Warehouse;

namespace Alnotor.Licensing.LM
{
	/// <summary>
	/// Start of the licence manager: "/id &lt;instance id&gt;" names the instance (other programs start
	/// it so, see PlatformComponents.RunLicenseManager).
	/// </summary>
	public static class Program
	{
		/// <summary>The instance whose terminals and licences are managed.</summary>
		public static AppInstance CurrentInstance { get; set; }

		/// <summary>The instance's storage; licences are installed into it.</summary>
		public static StorageConnector Connector { get; set; }

		/// <summary>The code of the terminal connected now ("" when none); it heads the list.</summary>
		public static string CurrentDeviceCode { get; set; }

		[STAThread]
		public static void Main(string[] args)
		{
			string id = null;
			for (int i = 0; i < args.Length - 1; i++)
			{
				if (args[i].ToLower() == "/id")
					id = args[i + 1].Trim('\"', '\'', ' ');
			}

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			CurrentInstance = SearchAppInstance(id);
			if (CurrentInstance == null)
			{
				MessageBox.Show("База данных не найдена.", "Менеджер лицензий", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			Start();
			Application.Run(new LicenseManagerProgram.MainForm());
		}

		/// <summary>
		/// Opens the storage of CurrentInstance and reads the code of the connected terminal.
		/// </summary>
		public static void Start()
		{
			LicensingView.instance = CurrentInstance;
			Connector = new StorageConnector();
			Connector.SelectCurrentApp(CurrentInstance.Id);
			try
			{
				CurrentDeviceCode = Connector.GetConnectedDeviceId();
			}
			catch (Exception)
			{
				CurrentDeviceCode = "";
			}
		}

		/// <summary>
		/// The instance given by /id; without /id the only one registered; else the user picks one.
		/// </summary>
		static AppInstance SearchAppInstance(string id)
		{
			try
			{
				AppsManager am = new AppsManager();
				AppInstanceCollection instances = am.GetAppInstances(true);
				if (!string.IsNullOrEmpty(id))
					return instances.FindById(id);
				if (instances.Count == 1)
					return instances[0];
				AppSelectForm asForm = new AppSelectForm();
				if (asForm.ShowDialog() == DialogResult.OK)
					return asForm.SelectedAppInstance;
				return null;
			}
			catch (Exception ex)
			{
				Log.Write(ex);
				return null;
			}
		}
	}
}
