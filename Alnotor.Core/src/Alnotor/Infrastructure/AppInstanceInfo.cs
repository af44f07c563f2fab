using System.Xml.Serialization;

namespace Alnotor.Infrastructure
{
	/// <summary>
	/// What a server or a terminal is told about an instance: its names, mode and the addresses of
	/// its data and print servers. Travels as XML (AppsManager.SaveObjectToString / Deserialize).
	/// </summary>
	[XmlRoot("AppInstanceInfo")]
	public class AppInstanceInfo
	{
		public string Id { get; set; }

		public string Name { get; set; }

		public string Comment { get; set; }

		public string AppId { get; set; }

		public string AppName { get; set; }

		public string AppComment { get; set; }

		public AppInstanceMode AppMode { get; set; }

		/// <summary>The host of the Mobile SMARTS server the instance is reached through.</summary>
		public string MSServerIp { get; set; }

		public bool IsDataServerActive { get; set; }

		public bool IsDataServerEnabled { get; set; }

		public string DataServerUrl { get; set; }

		public int DataServerPort { get; set; }

		public bool IsPrintServerActive { get; set; }

		public bool IsPrintServerEnabled { get; set; }

		public string PrintServerUrl { get; set; }

		public int PrintServerPort { get; set; }

		public AppDescription AppDescription { get; set; }

		/// <summary>The local instance this was made from (not sent).</summary>
		[XmlIgnore]
		public AppInstance AppInstance { get; set; }

		/// <summary>Reads what AppsManager.SaveObjectToString wrote.</summary>
		public static AppInstanceInfo Deserialize(string xml)
		{
			var serializer = new Alnotor.DataCollection.Xml.XmlSerializer();
			serializer.TypeProvider.Add(typeof(AppInstanceInfo));
			return (AppInstanceInfo)serializer.Deserialize(xml);
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
