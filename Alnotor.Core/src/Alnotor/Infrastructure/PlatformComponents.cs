using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Alnotor.Infrastructure
{
	/// <summary>
	/// The programs of the platform, which sit together in the platform folder (the folder of
	/// Alnotor.Core.dll). Each is started for an instance with "/id &lt;Id&gt;"; a Run method answers
	/// false when the program is not there or does not start.
	/// </summary>
	public static class PlatformComponents
	{
		internal const string DesktopExe = "Alnotor.MobileSMARTS.Desktop.exe";
		internal const string WinClientExe = "Alnotor.Warehouse.Compact.exe";
		internal const string ClientInstallerExe = "Alnotor.PocketSetup.exe";
		internal const string LicenseManagerExe = "Alnotor.LicenseManager.exe";
		internal const string XlsCsvExe = "Alnotor.MobileSMARTS.XlsCsv.exe";

		const string ConnectorProgId = "AddIn.Cl.TerminalConnector";
		const string OneCConnectorProgId = "V82.COMConnector";
		const string NotInstalled = "не установлен";

		/// <summary>The full path of a program of the platform folder, or null when it is not there.</summary>
		internal static string GetExePath(string exeName)
		{
			string path = Path.Combine(FolderInfo.GetPlatformInstallDir(), exeName);
			return File.Exists(path) ? path : null;
		}

		/// <summary>The control panel (desktop utility) of the instance.</summary>
		public static bool RunDesktopUtility(AppInstance instance)
		{
			return Run(DesktopExe, instance);
		}

		/// <summary>The PC client.</summary>
		public static bool RunWinClient(AppInstance instance)
		{
			return Run(WinClientExe, instance);
		}

		/// <summary>The installer of the client on a terminal.</summary>
		public static bool RunClientInstaller(AppInstance instance)
		{
			return Run(ClientInstallerExe, instance);
		}

		public static bool RunLicenseManager(AppInstance instance)
		{
			return Run(LicenseManagerExe, instance);
		}

		public static bool RunXlsCsvUtility(AppInstance instance)
		{
			return Run(XlsCsvExe, instance);
		}

		static bool Run(string exeName, AppInstance instance)
		{
			string path = GetExePath(exeName);
			if (path == null)
				return false;
			string arguments = instance == null ? "" : string.Format("/id \"{0}\"", instance.Id);
			try
			{
				var start = new ProcessStartInfo();
				start.WorkingDirectory = Path.GetDirectoryName(path);
				start.UseShellExecute = false;
				if (IsWindows)
				{
					start.FileName = path;
					start.Arguments = arguments;
				}
				else
				{
					start.FileName = "mono";
					start.Arguments = "\"" + path + "\" " + arguments;
				}
				Process.Start(start);
				return true;
			}
			catch (Exception ex)
			{
				Log.Write(string.Format("Не удалось запустить '{0}'.", path), ex);
				return false;
			}
		}

		static bool IsWindows
		{
			get { return System.Environment.OSVersion.Platform == PlatformID.Win32NT; }
		}

		/// <summary>Whether the Mobile SMARTS server is in the platform folder.</summary>
		public static bool IsServerInstalled
		{
			get { return File.Exists(FolderInfo.GetPlatformServerExe()); }
		}

		/// <summary>The version of the platform as installed: that of its core library.</summary>
		public static string GetMsiPlatformVersion()
		{
			return typeof(PlatformComponents).Assembly.GetName().Version.ToString();
		}

		public static string GetInfrastuctureComponentVersion()
		{
			return typeof(PlatformComponents).Assembly.GetName().Version.ToString();
		}

		/// <summary>The terminal connector COM component.</summary>
		public static string GetConnectorComponentVersion()
		{
			return GetComComponentVersion(ConnectorProgId);
		}

		/// <summary>The 1C:Enterprise COM connector.</summary>
		public static string GetOneCComponentVersion()
		{
			return GetComComponentVersion(OneCConnectorProgId);
		}

		/// <summary>The file version of the registered COM component of that ProgID, or "не установлен".</summary>
		public static string GetComComponentVersion(string progId)
		{
			try
			{
				string clsid;
				using (var key = Registry.ClassesRoot.OpenSubKey(progId + "\\CLSID"))
				{
					if (key == null)
						return NotInstalled;
					clsid = key.GetValue("") as string;
				}
				if (string.IsNullOrEmpty(clsid))
					return NotInstalled;
				foreach (string server in new[] { "InprocServer32", "LocalServer32" })
				{
					using (var key = Registry.ClassesRoot.OpenSubKey("CLSID\\" + clsid + "\\" + server))
					{
						if (key == null)
							continue;
						string file = key.GetValue("CodeBase") as string ?? key.GetValue("") as string;
						if (string.IsNullOrEmpty(file))
							continue;
						if (file.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
							file = new Uri(file).LocalPath;
						file = file.Trim('"');
						if (File.Exists(file))
							return GetFileVersion(file);
					}
				}
			}
			catch (Exception ex)
			{
				Log.Write(string.Format("Не удалось определить версию COM-компонента '{0}'.", progId), ex);
			}
			return NotInstalled;
		}

		static string GetFileVersion(string file)
		{
			var info = FileVersionInfo.GetVersionInfo(file);
			return info.FileVersion ?? "";
		}
	}
}
