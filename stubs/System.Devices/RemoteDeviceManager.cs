// Stand-in for System.Devices.RemoteDeviceManager (RAPI, the desktop side of ActiveSync).
// A terminal is "connected" when the environment variable ALNOTOR_RAPI_DEVICE names an existing
// folder: that folder is the terminal's file system, and its registry is kept in the file
// <folder>.registry.xml beside it. With the variable unset no terminal is connected.
using System;
using System.IO;

namespace System.Devices
{
	public class RemoteDeviceManager : IDisposable
	{
		public const string DeviceFolderVariable = "ALNOTOR_RAPI_DEVICE";

		public RemoteDeviceManager()
		{
			Devices = new RemoteDeviceCollection();
		}

		public RemoteDeviceCollection Devices { get; private set; }

		/// <summary>Calls a function of a DLL on the first connected terminal.</summary>
		public void Invoke(string dllPath, string functionName, byte[] input, out IntPtr result)
		{
			RemoteDevice device = Devices.FirstConnectedDevice;
			if (device == null)
				throw new InvalidOperationException("No terminal is connected.");
			device.Invoke(dllPath, functionName);
			result = IntPtr.Zero;
		}

		public void Dispose()
		{
		}
	}

	public class RemoteDeviceCollection
	{
		/// <summary>The terminal named by ALNOTOR_RAPI_DEVICE, or null when none is connected.</summary>
		public RemoteDevice FirstConnectedDevice
		{
			get
			{
				string folder = Environment.GetEnvironmentVariable(RemoteDeviceManager.DeviceFolderVariable);
				if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
					return null;
				return new RemoteDevice(folder);
			}
		}
	}
}
