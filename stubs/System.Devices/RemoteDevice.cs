// Stand-in for System.Devices.RemoteDevice (RAPI: one Windows CE terminal over ActiveSync).
// The terminal's file system is a local folder: the device path "\Program Files\X" is the folder's
// "Program Files/X", names matched without regard to case as on the terminal. Its registry is kept
// in the XML file <folder>.registry.xml. Processes started and DLL calls made on the terminal are
// written, one line each, to <folder>.processes.log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace System.Devices
{
	public partial class RemoteDevice : IDisposable
	{
		private readonly string root;

		public RemoteDevice(string folder)
		{
			root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
		}

		internal string RegistryFile { get { return root + ".registry.xml"; } }

		internal string ProcessLogFile { get { return root + ".processes.log"; } }

		/// <summary>Local path of a device path; each existing part is found without regard to case.</summary>
		private string GetLocalPath(string devicePath)
		{
			string result = root;
			foreach (string part in (devicePath ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string next = Path.Combine(result, part);
				if (!File.Exists(next) && !Directory.Exists(next) && Directory.Exists(result))
				{
					string match = Directory.GetFileSystemEntries(result)
						.FirstOrDefault(e => string.Equals(Path.GetFileName(e), part, StringComparison.OrdinalIgnoreCase));
					if (match != null)
						next = match;
				}
				result = next;
			}
			return result;
		}

		/// <summary>True for an existing file or folder, as CeGetFileAttributes answers.</summary>
		public bool DeviceFileExists(string devicePath)
		{
			string local = GetLocalPath(devicePath);
			return File.Exists(local) || Directory.Exists(local);
		}

		public void CopyFileToDevice(string localFile, string devicePath, bool overwrite)
		{
			File.Copy(localFile, GetLocalPath(devicePath), overwrite);
		}

		public void CopyFileFromDevice(string devicePath, string localFile, bool overwrite)
		{
			File.Copy(GetLocalPath(devicePath), localFile, overwrite);
		}

		/// <summary>Copies one file to another place on the terminal.</summary>
		public void CopyFile(string existingDevicePath, string newDevicePath, bool overwrite)
		{
			File.Copy(GetLocalPath(existingDevicePath), GetLocalPath(newDevicePath), overwrite);
		}

		/// <summary>Creates one folder; its parent must exist.</summary>
		public void CreateDirectory(string devicePath)
		{
			string local = GetLocalPath(devicePath);
			if (!Directory.Exists(Path.GetDirectoryName(local)))
				throw new DirectoryNotFoundException(devicePath);
			Directory.CreateDirectory(local);
		}

		public void DeleteFile(string devicePath)
		{
			string local = GetLocalPath(devicePath);
			if (!File.Exists(local))
				throw new FileNotFoundException(devicePath);
			File.Delete(local);
		}

		/// <summary>Names (without folder) of the files and folders in a device folder that match the pattern.</summary>
		public string[] GetFiles(string deviceFolder, string pattern)
		{
			string local = GetLocalPath(deviceFolder);
			if (!Directory.Exists(local))
				return new string[0];
			return Directory.GetFileSystemEntries(local, pattern).Select(Path.GetFileName).ToArray();
		}

		public FileAttributes GetFileAttributes(string devicePath)
		{
			return File.GetAttributes(GetLocalPath(devicePath));
		}

		public void SetFileAttributes(string devicePath, FileAttributes attributes)
		{
			File.SetAttributes(GetLocalPath(devicePath), attributes);
		}

		public ulong GetFileSize(string devicePath)
		{
			return (ulong)new FileInfo(GetLocalPath(devicePath)).Length;
		}

		/// <summary>The time (UTC) a file was last written.</summary>
		public DateTime GetLastWriteTime(string devicePath)
		{
			return File.GetLastWriteTimeUtc(GetLocalPath(devicePath));
		}

		/// <summary>Starts a program on the terminal: the program file must exist there.</summary>
		public void CreateProcess(string applicationName, string commandLine, ProcessCreationFlags flags, bool waitForExit, string currentDirectory)
		{
			if (!File.Exists(GetLocalPath(applicationName)))
				throw new FileNotFoundException(applicationName);
			File.AppendAllText(ProcessLogFile, string.Format("start {0} {1}\n", applicationName, commandLine));
		}

		/// <summary>The programs (.exe paths) running on the terminal: those started on it (they never exit here).</summary>
		public string[] GetProcesses()
		{
			if (!File.Exists(ProcessLogFile))
				return new string[0];
			return File.ReadAllLines(ProcessLogFile).Where(l => l.StartsWith("start "))
				.Select(l => l.Substring(6, l.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) + 4 - 6)).Distinct().ToArray();
		}

		/// <summary>Calls a function of a DLL on the terminal: the DLL must exist there.</summary>
		public void Invoke(string dllPath, string functionName)
		{
			if (!File.Exists(GetLocalPath(dllPath)))
				throw new FileNotFoundException(dllPath);
			File.AppendAllText(ProcessLogFile, string.Format("invoke {0} {1}\n", dllPath, functionName));
		}

		public DeviceRegistryKey DeviceRegistryClassesRoot { get { return new DeviceRegistryKey(this, "HKEY_CLASSES_ROOT"); } }

		public DeviceRegistryKey DeviceRegistryCurrentUser { get { return new DeviceRegistryKey(this, "HKEY_CURRENT_USER"); } }

		public DeviceRegistryKey DeviceRegistryLocalMachine { get { return new DeviceRegistryKey(this, "HKEY_LOCAL_MACHINE"); } }

		public DeviceRegistryKey DeviceRegistryUsers { get { return new DeviceRegistryKey(this, "HKEY_USERS"); } }

		public void Dispose()
		{
		}
	}
}
