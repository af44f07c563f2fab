using System;

namespace Alnotor.Licensing
{
	/// <summary>
	/// No valid licence lists the terminal: the program works in demo mode until one is installed.
	/// </summary>
	public class MissingDeviceIdException : Exception
	{
		public MissingDeviceIdException(string deviceId)
			: base(string.Format("Лицензия для терминала '{0}' не обнаружена.", deviceId))
		{
			DeviceId = deviceId;
		}

		public string DeviceId { get; private set; }
	}
}
