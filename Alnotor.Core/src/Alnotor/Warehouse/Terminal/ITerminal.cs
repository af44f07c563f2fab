using System;

namespace Alnotor.Warehouse
{
	/// <summary>
	/// A connected terminal's file system as the synchronizer sees it: a Windows CE terminal over
	/// RAPI (Terminal) or an Android terminal (AndroidDevice). Paths are the terminal's own.
	/// </summary>
	public interface ITerminal : IDisposable
	{
		void Connect();

		/// <summary>The terminal's id (the one licences name); "" when the terminal has none.</summary>
		string GetDeviceId();

		/// <summary>Full terminal paths of the files of a folder that match the pattern.</summary>
		string[] EnumFiles(string folder, string pattern);

		/// <summary>Full terminal paths of the sub folders of a folder that match the pattern.</summary>
		string[] EnumDirectories(string folder, string pattern);

		/// <summary>True for an existing file or folder.</summary>
		bool DeviceFileExists(string path);

		bool DeviceDirectoryExists(string path);

		void CreateDeviceDirectory(string path);

		void CopyFileToDevice(string localFile, string deviceFile, bool overwrite);

		void CopyFileFromDevice(string localFile, string deviceFile, bool overwrite);

		long GetDeviceFileSize(string path);

		/// <summary>The time (UTC) the file was last written.</summary>
		DateTime GetLastWriteTime(string path);

		void DeleteDeviceFile(string path);
	}
}
