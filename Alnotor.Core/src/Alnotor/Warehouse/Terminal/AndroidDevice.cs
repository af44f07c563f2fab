using System;
using System.IO;
using System.Linq;

namespace Alnotor.Warehouse
{
	/// <summary>
	/// An Android terminal. Stand-in for the USB link to the device: an Android terminal is connected
	/// when the environment variable ALNOTOR_ANDROID_DEVICE names an existing folder, which holds the
	/// terminal's file system; with the variable unset none is connected. The terminal path
	/// "/sdcard/MobileSMARTS" is the folder's "sdcard/MobileSMARTS"; the terminal's id is the text of
	/// the file &lt;folder&gt;.id beside the folder.
	/// </summary>
	public class AndroidDevice : ITerminal
	{
		public const string DeviceFolderVariable = "ALNOTOR_ANDROID_DEVICE";

		/// <summary>Where Mobile SMARTS keeps its folder on the terminal, in the order looked for.</summary>
		static readonly string[] MobileSMARTSPaths = { "/sdcard/MobileSMARTS", "/MobileSMARTS" };

		string root;

		/// <summary>The folder holding the connected terminal's file system, or null when none is connected.</summary>
		public static string DeviceFolder
		{
			get
			{
				string folder = System.Environment.GetEnvironmentVariable(DeviceFolderVariable);
				if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
					return null;
				return folder;
			}
		}

		public static bool IsAndroidDeviceConnected()
		{
			return DeviceFolder != null;
		}

		/// <summary>An Android terminal is connected and Mobile SMARTS is installed on it.</summary>
		public static bool DeviceWithMobileSMARTSConnected()
		{
			if (!IsAndroidDeviceConnected())
				return false;
			var device = new AndroidDevice();
			device.Connect();
			return device.GetMobileSMARTSPath() != null;
		}

		public void Connect()
		{
			root = DeviceFolder;
			if (root == null)
				throw new IOException("Android-устройство не подключено.");
		}

		/// <summary>The terminal path of the Mobile SMARTS folder, or null when it is not installed.</summary>
		public string GetMobileSMARTSPath()
		{
			return MobileSMARTSPaths.FirstOrDefault(p => Directory.Exists(LocalPath(p)));
		}

		public string GetDeviceId()
		{
			string idFile = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + ".id";
			return File.Exists(idFile) ? File.ReadAllText(idFile).Trim() : "";
		}

		public string[] EnumFiles(string folder, string pattern)
		{
			string local = LocalPath(folder);
			if (!Directory.Exists(local))
				return new string[0];
			return Directory.GetFiles(local, pattern).Select(f => Path.Combine(folder, Path.GetFileName(f))).ToArray();
		}

		public string[] EnumDirectories(string folder, string pattern)
		{
			string local = LocalPath(folder);
			if (!Directory.Exists(local))
				return new string[0];
			return Directory.GetDirectories(local, pattern).Select(f => Path.Combine(folder, Path.GetFileName(f))).ToArray();
		}

		public bool DeviceFileExists(string path)
		{
			string local = LocalPath(path);
			return File.Exists(local) || Directory.Exists(local);
		}

		public bool DeviceDirectoryExists(string path)
		{
			return Directory.Exists(LocalPath(path));
		}

		public void CreateDeviceDirectory(string path)
		{
			Directory.CreateDirectory(LocalPath(path));
		}

		public void CopyFileToDevice(string localFile, string deviceFile, bool overwrite)
		{
			File.Copy(localFile, LocalPath(deviceFile), overwrite);
		}

		public void CopyFileFromDevice(string localFile, string deviceFile, bool overwrite)
		{
			File.Copy(LocalPath(deviceFile), localFile, overwrite);
		}

		public long GetDeviceFileSize(string path)
		{
			return new FileInfo(LocalPath(path)).Length;
		}

		public DateTime GetLastWriteTime(string path)
		{
			return File.GetLastWriteTimeUtc(LocalPath(path));
		}

		public void DeleteDeviceFile(string path)
		{
			File.Delete(LocalPath(path));
		}

		public void Dispose()
		{
			root = null;
		}

		string LocalPath(string devicePath)
		{
			string result = root;
			foreach (string part in (devicePath ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
				result = Path.Combine(result, part);
			return result;
		}
	}
}
