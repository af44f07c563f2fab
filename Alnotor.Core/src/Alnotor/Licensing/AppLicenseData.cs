using System.Collections.Generic;

namespace Alnotor.Licensing
{
	/// <summary>
	/// The product a device licence is for (element &lt;App&gt;): its id, its name and the accounting
	/// systems allowed.
	/// </summary>
	public class AppLicenseData
	{
		public string Id { get; set; }
		public string NameValue { get; set; }
		public List<LicenseExternalSystem> ExternalSystems { get; set; }
	}
}
