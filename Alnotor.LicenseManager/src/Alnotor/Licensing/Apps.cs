using System.Linq;

namespace Alnotor.Licensing
{
	/// <summary>
	/// The platform's products that licences name (AppDescription.xml's AppId and AppName).
	/// </summary>
	public static class Apps
	{
		public class App
		{
			public App(string id, string name)
			{
				Id = id;
				Name = name;
			}

			public string Id { get; private set; }
			public string Name { get; private set; }
		}

		public static readonly App Driver1C = new App("Driver1C", "1С Драйвер ТСД");
		public static readonly App Driver1CWiFi = new App("Driver1CWiFi", "1С Драйвер ТСД Wi-Fi");
		public static readonly App Driver1CWiFiProf = new App("Driver1CWiFiProf", "1С Драйвер ТСД Wi-Fi ПРОФ");

		static readonly App[] all = { Driver1C, Driver1CWiFi, Driver1CWiFiProf };

		/// <summary>The product with this id (case-insensitive), or null.</summary>
		public static App FindById(string id)
		{
			return all.FirstOrDefault(a => string.Compare(a.Id, id, true) == 0);
		}
	}
}
