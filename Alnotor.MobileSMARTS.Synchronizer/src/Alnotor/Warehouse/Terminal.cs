/*
 * Gives the synchronizer access to a Windows CE device over RAPI. Connect takes the first
 * connected device from a RemoteDeviceManager, and all other instance members then call that
 * device for registry, process and file work. Connect must therefore come before any other
 * instance call, since they all read the device field it sets. Dispose releases the device and the
 * manager, and Connect can be called again afterwards. CanConnect only probes and keeps nothing
 * open.
 */
using System;
using System.Devices;
using System.IO;
using System.Linq;

namespace Alnotor.Warehouse
{
	/// <summary>
	/// A Windows CE terminal connected over RAPI (ActiveSync / Windows Mobile Device Center): the
	/// first connected device of System.Devices' RemoteDeviceManager.
	/// </summary>
	public class Terminal : ITerminal
	{
		/// <summary>
		/// Path under HKEY_LOCAL_MACHINE on the device from which GetDeviceId reads DeviceId.
		/// </summary>
		const string AppRegistryKey = @"SOFTWARE\Apps\Alnotor MobileSMARTS";

		RemoteDeviceManager manager;
		RemoteDevice device;

		/// <summary>A terminal is connected over RAPI.</summary>
		public static bool CanConnect()
		{
			using (var manager = new RemoteDeviceManager())
			{
				RemoteDevice device = manager.Devices.FirstConnectedDevice;
				if (device == null)
					return false;
				// The probed device is disposed at once, because only its presence matters; the
				// manager is disposed by the using block.
				device.Dispose();
				return true;
			}
		}

		public void Connect()
		{
			// Releases any device and manager from an earlier connection first, so calling Connect
			// twice does not leave the first pair open. When no device is found, the new manager
			// stays in its field until Dispose.
			Dispose();
			manager = new RemoteDeviceManager();
			device = manager.Devices.FirstConnectedDevice;
			if (device == null)
				throw new IOException("Терминал не подключен.");
		}

		/// <summary>The id Mobile SMARTS keeps in the terminal's registry; "" when it is not there.</summary>
		public string GetDeviceId()
		{
			object key = OpenRegistryLMSubKey(AppRegistryKey);
			if (key == null)
				return "";
			// A missing value and a value that is not a string both yield an empty string, as does
			// a missing key.
			return GetRegistryKeyValue(key, "DeviceId", "") as string ?? "";
		}

		/// <summary>A key under HKEY_LOCAL_MACHINE of the terminal's registry, or null.</summary>
		public object OpenRegistryLMSubKey(string name)
		{
			// The key is handed out as object and is meant to be passed back only to
			// GetRegistryKeyValue, which casts it to DeviceRegistryKey.
			return device.DeviceRegistryLocalMachine.OpenSubKey(name);
		}

		public object GetRegistryKeyValue(object key, string name, object defaultValue)
		{
			return ((RemoteDevice.DeviceRegistryKey)key).GetValue(name, defaultValue);
		}

		public ProcessInfo[] GetProcessInfo()
		{
			// Only the file name of each process path is kept, splitting on both slash kinds:
			// "\Windows\app.exe" becomes "app.exe".
			return device.GetProcesses()
				.Select(p => new ProcessInfo { ExeFile = p.Split('\\', '/').Last() })
				.ToArray();
		}

		public void RunProcess(string fileName, string arguments)
		{
			device.CreateProcess(fileName, arguments, ProcessCreationFlags.None, false, null);
		}

		public string[] EnumFiles(string folder, string pattern)
		{
			// Each name returned by GetFiles is joined to folder, and one attribute query per
			// entry then keeps only non-directories; EnumDirectories builds the same list and
			// keeps the other half.
			return device.GetFiles(folder, pattern)
				.Select(name => Path.Combine(folder, name))
				.Where(path => !IsDirectory(path))
				.ToArray();
		}

		public string[] EnumDirectories(string folder, string pattern)
		{
			return device.GetFiles(folder, pattern)
				.Select(name => Path.Combine(folder, name))
				.Where(IsDirectory)
				.ToArray();
		}

		public bool DeviceFileExists(string path)
		{
			return device.DeviceFileExists(path);
		}

		public bool DeviceDirectoryExists(string path)
		{
			// Existence is checked first, so IsDirectory is only asked about a path that exists.
			return device.DeviceFileExists(path) && IsDirectory(path);
		}

		public void CreateDeviceDirectory(string path)
		{
			device.CreateDirectory(path);
		}

		public void CopyFileToDevice(string localFile, string deviceFile, bool overwrite)
		{
			device.CopyFileToDevice(localFile, deviceFile, overwrite);
		}

		public void CopyFileFromDevice(string localFile, string deviceFile, bool overwrite)
		{
			// This method takes the local path first, but the device call takes the device path
			// first, hence the swapped order here.
			device.CopyFileFromDevice(deviceFile, localFile, overwrite);
		}

		public long GetDeviceFileSize(string path)
		{
			return (long)device.GetFileSize(path);
		}

		public DateTime GetLastWriteTime(string path)
		{
			return device.GetLastWriteTime(path);
		}

		public void DeleteDeviceFile(string path)
		{
			device.DeleteFile(path);
		}

		public void Dispose()
		{
			if (device != null)
				device.Dispose();
			if (manager != null)
				manager.Dispose();
			// Fields are cleared so that a second Dispose, or the Dispose inside Connect, does not
			// dispose the same objects again.
			device = null;
			manager = null;
		}

		bool IsDirectory(string path)
		{
			return (device.GetFileAttributes(path) & FileAttributes.Directory) != 0;
		}
	}
}
