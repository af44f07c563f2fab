using System;
using System.IO;

namespace Alnotor.Infrastructure
{
	/// <summary>The folders and files of an instance, all under its folder unless named otherwise.</summary>
	public class AppInstanceFolders
	{
		readonly AppInstance instance;

		public AppInstanceFolders(AppInstance instance)
		{
			this.instance = instance;
		}

		string Folder
		{
			get { return instance.Folder ?? ""; }
		}

		/// <summary>The instance's data: documents, products, tables and the environment.</summary>
		public string MainDataFolder
		{
			get { return Folder; }
		}

		public string MainConnectionFolder
		{
			get { return Path.Combine(Folder, "Connections"); }
		}

		/// <summary>The folder of the Excel/CSV utility's files for this instance.</summary>
		public string XlsCsvFolder
		{
			get { return Path.Combine(Folder, "XlsCsv"); }
		}

		/// <summary>The platform's licence folder shared by every instance.</summary>
		public string PlatformLicenseDir
		{
			get { return Path.Combine(FolderInfo.GetPlatformDataDir(), "Licenses"); }
		}

		/// <summary>The instance's own licence folder.</summary>
		public string LicenseFolder
		{
			get { return Path.Combine(Folder, "Licenses"); }
		}

		public string BackupPath
		{
			get { return Path.Combine(Folder, "Backup"); }
		}

		public string CustomSettingsDefaultsPath
		{
			get { return Path.Combine(Folder, AppInstanceSettings.CustomDefaultsFileName); }
		}

		/// <summary>The instance's own copy of the data service (see AppInstance.BindDataServiceToDBFolder).</summary>
		public string DataServicePath
		{
			get { return Path.Combine(Folder, "DataService"); }
		}

		public string PrintServicePath
		{
			get { return Path.Combine(Folder, "PrintService"); }
		}

		public bool IsDataServiceInCurrentFolder
		{
			get { return Directory.Exists(DataServicePath); }
		}

		public bool IsPrintServiceInCurrentFolder
		{
			get { return Directory.Exists(PrintServicePath); }
		}

		/// <summary>The control panel (desktop utility) of the platform, or null when it is not installed.</summary>
		public string FavoriteControlPanelExePath
		{
			get { return PlatformComponents.GetExePath(PlatformComponents.DesktopExe); }
		}

		/// <summary>The client installer of the platform, or null when it is not installed.</summary>
		public string FavoriteClientInstallExePath
		{
			get { return PlatformComponents.GetExePath(PlatformComponents.ClientInstallerExe); }
		}

		/// <summary>The folder new databases are made in by default.</summary>
		public string PlatformDefaultBasesDir
		{
			get { return Path.Combine(FolderInfo.GetPlatformDataDir(), "Bases"); }
		}
	}
}
