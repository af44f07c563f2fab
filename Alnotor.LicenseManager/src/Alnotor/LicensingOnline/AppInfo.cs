using System.Xml.Serialization;

namespace Alnotor.LicensingOnline
{
	/// <summary>A product a partner (OEM) activation key can be spent on, as the licence service lists it.</summary>
	[XmlType(Namespace = "http://alnotor.ru/LicensingOnline")]
	public class AppInfo
	{
		public string ID { get; set; }
		public string DisplayName { get; set; }
	}
}
