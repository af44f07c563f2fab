using System;
using System.Collections.Generic;

namespace Alnotor.Licensing
{
	/// <summary>
	/// One terminal listed in a licence file (element &lt;Device&gt;). A missing date means no limit
	/// (DateTime.MaxValue).
	/// </summary>
	public class DeviceLicensingInfo
	{
		Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

		public string DeviceId { get; set; }
		public LicensingInfo ParentLicense { get; set; }
		public AppLicenseData AppLicenseData { get; set; }
		public DateTime EndDate { get; set; }
		public DateTime SupportUntilDate { get; set; }
		public bool Banned { get; set; }

		internal Dictionary<string, string> Fields { get { return fields; } }

		/// <summary>
		/// An option of the licence (rdpEnabled, rfidEnabled, autoExchange, ...); absent or not a
		/// boolean counts as false.
		/// </summary>
		public bool GetBoolField(string name)
		{
			string value;
			bool result;
			if (!fields.TryGetValue(name, out value)) return false;
			return bool.TryParse(value, out result) && result;
		}
	}
}
