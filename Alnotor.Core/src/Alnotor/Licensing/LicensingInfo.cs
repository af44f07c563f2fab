using System;
using System.Collections.Generic;
using System.Linq;

namespace Alnotor.Licensing
{
	/// <summary>
	/// The data of one licence file (see LicenseManager.GetLicensingInfo), read as the file stands.
	/// BrokenFile tells that its signature did not pass LicenseManager.VerifyLicense.
	/// </summary>
	public class LicensingInfo
	{
		List<DeviceLicensingInfo> devices = new List<DeviceLicensingInfo>();

		public string Uid { get; set; }
		public string FilePath { get; set; }
		/// <summary>Product name the licence is for.</summary>
		public string Application { get; set; }
		/// <summary>Product id the licence is for; empty for a licence of no particular product.</summary>
		public string AppId { get; set; }
		/// <summary>The licence text as read from the file.</summary>
		public string LicenseData { get; set; }
		public bool BrokenFile { get; set; }

		internal List<DeviceLicensingInfo> Devices { get { return devices; } }

		public IEnumerable<DeviceLicensingInfo> GetSupportedDevices()
		{
			return devices;
		}

		/// <summary>
		/// The licence of this terminal (ids compare case-insensitively), or null. A file whose
		/// signature fails licenses no terminal.
		/// </summary>
		public DeviceLicensingInfo GetDevice(string deviceId)
		{
			if (BrokenFile) return null;
			return devices.FirstOrDefault(d => string.Compare(d.DeviceId, deviceId, true) == 0);
		}

		public bool IsCompatibleByAppId(string appId)
		{
			return string.IsNullOrEmpty(AppId) || string.Compare(AppId, appId, true) == 0;
		}

		public override string ToString()
		{
			return string.Format("Лицензия {0} ({1}) для терминалов: {2}{3}", Uid, Application,
				string.Join(", ", devices.Select(d => d.DeviceId).ToArray()),
				BrokenFile ? ". Подпись файла не подтверждена" : "");
		}
	}
}
