using System;
using System.IO;

namespace Alnotor.Infrastructure
{
	/// <summary>
	/// Where the platform keeps its parts. The install folder is the folder of Alnotor.Core.dll
	/// (bin/), where every program of the platform sits. The data folder (the list of registered
	/// instances, the platform logs, the default folder of new instances) is named by the
	/// environment variable ALNOTOR_DATA_DIR, else it is Alnotor/MobileSMARTS in the user's
	/// application-data folder.
	/// </summary>
	public static class FolderInfo
	{
		public const string DataDirVariable = "ALNOTOR_DATA_DIR";

		public enum LevelType
		{
			/// <summary>The current user's log folder.</summary>
			User,
			/// <summary>The platform's log folder.</summary>
			Platform,
			/// <summary>The log folder of the instance in use.</summary>
			Session,
			/// <summary>The platform's common log, shared by every user.</summary>
			All
		}

		public enum LogFunction
		{
			Application,
			MasterServer,
			XlsCsv
		}

		/// <summary>The folder Alnotor.Core.dll was loaded from (its code base, not a shadow copy).</summary>
		public static string GetPlatformInstallDir()
		{
			return Path.GetDirectoryName(new Uri(typeof(FolderInfo).Assembly.CodeBase).LocalPath);
		}

		public static string GetPlatformDataDir()
		{
			string dir = System.Environment.GetEnvironmentVariable(DataDirVariable);
			if (string.IsNullOrEmpty(dir))
				dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), Path.Combine("Alnotor", "MobileSMARTS"));
			return dir;
		}

		public static string GetPlatformServerAdminExe()
		{
			return Path.Combine(GetPlatformInstallDir(), "Alnotor.MobileSMARTS.ServerAdmin.exe");
		}

		/// <summary>The Mobile SMARTS server (the manager service) of the platform, in the bin/ of its site ManagerService.</summary>
		public static string GetPlatformServerExe()
		{
			return Path.Combine(Path.Combine(Path.Combine(GetPlatformInstallDir(), "ManagerService"), "bin"), "Alnotor.MobileSMARTS.ManagerService.dll");
		}

		public static string GetPlatformDataServiceDir()
		{
			return Path.Combine(GetPlatformInstallDir(), "DataService");
		}

		public static string GetPlatformPrintServiceDir()
		{
			return Path.Combine(GetPlatformInstallDir(), "PrintService");
		}

		public static string GetPlatformInfrastructureDir()
		{
			return Path.Combine(GetPlatformInstallDir(), "Infrastructure");
		}

		/// <summary>
		/// The log file of a function at a level: the file is &lt;function&gt;[-&lt;suffix&gt;].log in
		/// the level's Logs folder (for Session the instance's folder; without an instance the
		/// platform's).
		/// </summary>
		public static string GetLogFilePath(LevelType level, LogFunction function, string suffix = "", AppInstance instance = null)
		{
			string dir;
			switch (level)
			{
				case LevelType.User:
					dir = Path.Combine(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), Path.Combine("Alnotor", "MobileSMARTS")), "Logs");
					if (!string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable(DataDirVariable)))
						dir = Path.Combine(Path.Combine(GetPlatformDataDir(), "Logs"), "User");
					break;
				case LevelType.Session:
					if (instance != null && !string.IsNullOrEmpty(instance.Folder))
						dir = Path.Combine(instance.Folder, "Logs");
					else
						dir = Path.Combine(GetPlatformDataDir(), "Logs");
					break;
				default:
					dir = Path.Combine(GetPlatformDataDir(), "Logs");
					break;
			}
			string name = function.ToString();
			if (!string.IsNullOrEmpty(suffix))
				name += "-" + suffix.CleanForFileName();
			return Path.Combine(dir, name + ".log");
		}
	}
}
