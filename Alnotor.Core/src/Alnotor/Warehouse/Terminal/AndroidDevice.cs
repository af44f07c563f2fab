using System;
using System.IO;

namespace Alnotor.Warehouse
{
	/// <summary>
	/// An Android terminal. Stand-in for the USB link to the device: an Android terminal is connected
	/// when the environment variable ALNOTOR_ANDROID_DEVICE names an existing folder, which holds the
	/// terminal's file system; with the variable unset none is connected.
	/// </summary>
	public class AndroidDevice
	{
		public const string DeviceFolderVariable = "ALNOTOR_ANDROID_DEVICE";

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
	}
}
