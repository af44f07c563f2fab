using System;
using System.IO;
using System.Xml.Serialization;

namespace Alnotor.Infrastructure
{
	/// <summary>
	/// What an instance folder holds: the application (configuration) it is, read from the
	/// folder's AppDescription.xml.
	/// </summary>
	[XmlRoot("AppDescription")]
	public class AppDescription
	{
		public const string FileName = "AppDescription.xml";

		public string AppId { get; set; }

		public string AppName { get; set; }

		[XmlIgnore]
		public Version AppVersion { get; set; }

		[XmlElement("AppVersion")]
		public string AppVersionText
		{
			get { return AppVersion == null ? null : AppVersion.ToString(); }
			set { AppVersion = string.IsNullOrEmpty(value) ? null : new Version(value); }
		}

		/// <summary>The file (relative to the instance folder) the instance opens as its main module.</summary>
		public string MainModule { get; set; }

		public bool OnlineCallsSupported { get; set; }

		public string AppVersionsLink { get; set; }

		public string AboutLicLink { get; set; }

		public string AppSupportLink { get; set; }

		public string AppLink { get; set; }

		public string GetDisplayString()
		{
			if (AppVersion == null)
				return AppName;
			return string.Format("{0}, версия {1}", AppName, AppVersion);
		}

		public override string ToString()
		{
			return GetDisplayString();
		}

		static readonly XmlSerializer serializer = new XmlSerializer(typeof(AppDescription));

		public static AppDescription LoadFromFolder(string folder)
		{
			using (var stream = File.OpenRead(Path.Combine(folder, FileName)))
				return LoadFromStream(stream);
		}

		public static AppDescription LoadFromStream(Stream stream)
		{
			return (AppDescription)serializer.Deserialize(stream);
		}

		/// <summary>Writes into folder the AppDescription.xml of an instance of a Mobile SMARTS server (for a remote connection).</summary>
		public static void SaveFromServer(string folder, string serverAddress, string serverAppInstanceId)
		{
			var service = ManagerService.CreateManagerService(serverAddress);
			byte[] content = service.GetServerAppDescriptionFileById(serverAppInstanceId);
			if (content == null)
				throw new FileNotFoundException(string.Format("Сервер '{0}' не дал описания базы '{1}'.", serverAddress, serverAppInstanceId));
			Directory.CreateDirectory(folder);
			File.WriteAllBytes(Path.Combine(folder, FileName), content);
		}
	}
}
