using System;
using System.IO;
using System.Net;
using System.Xml.Serialization;
using Special.Configuration;

namespace Alnotor.Infrastructure
{
	/// <summary>
	/// Asks whether a newer platform is published. The address of the description of the newest
	/// platform (a SoftwareVersionDescription as XML; http:// or a file) is the appSettings value
	/// "platformUpdateUrl" of the running program's .config; without it there is no update.
	/// </summary>
	public class CheckUpdate
	{
		public const string UpdateUrlSetting = "platformUpdateUrl";

		/// <summary>A published version of the platform: its number, where its installer lies, what is new.</summary>
		public class SoftwareVersionDescription
		{
			public string Version { get; set; }

			public string FilePath { get; set; }

			public string Description { get; set; }
		}

		/// <summary>The newer platform, or null when the published one is not newer than the installed (or none is set).</summary>
		public static SoftwareVersionDescription IsPlatformUpdateAvaible()
		{
			string config = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
			string url = File.Exists(config) ? new ConfigurationFile(config)["appSettings"][UpdateUrlSetting] : null;
			return IsPlatformUpdateAvaible(url);
		}

		public static SoftwareVersionDescription IsPlatformUpdateAvaible(string updateUrl)
		{
			if (string.IsNullOrEmpty(updateUrl))
				return null;
			string xml;
			using (var client = new WebClient())
			{
				client.Encoding = System.Text.Encoding.UTF8;
				xml = client.DownloadString(updateUrl);
			}
			SoftwareVersionDescription published;
			using (var reader = new StringReader(xml))
				published = (SoftwareVersionDescription)new XmlSerializer(typeof(SoftwareVersionDescription)).Deserialize(reader);
			if (new Version(published.Version) <= new Version(PlatformComponents.GetMsiPlatformVersion()))
				return null;
			return published;
		}
	}
}
