using System;
using System.IO;
using System.Xml.Serialization;

namespace Alnotor.Infrastructure
{
	/// <summary>
	/// A registered instance (database) of the platform: a folder holding AppDescription.xml
	/// (what application it is) and settings.xml (how it is reached), listed by AppsManager.
	/// </summary>
	[XmlRoot("AppInstance")]
	public class AppInstance
	{
		AppInstanceSettings cacheSettings;
		AppInstanceFolders folders;

		public string Id { get; set; }

		public string AppId { get; set; }

		public string AppName { get; set; }

		public string Name { get; set; }

		public string Comment { get; set; }

		public string Folder { get; set; }

		[XmlIgnore]
		public AppInstanceFolders Folders
		{
			get
			{
				if (folders == null)
					folders = new AppInstanceFolders(this);
				return folders;
			}
		}

		/// <summary>The settings as last read or saved (read on first use).</summary>
		[XmlIgnore]
		public AppInstanceSettings CacheSettings
		{
			get
			{
				if (cacheSettings == null)
					GetSettings();
				return cacheSettings;
			}
		}

		string SettingsPath
		{
			get { return Path.Combine(Folder, AppInstanceSettings.FileName); }
		}

		/// <summary>Reads settings.xml of the instance folder afresh; a folder without one is a local database (as 001 takes such a folder).</summary>
		public AppInstanceSettings GetSettings()
		{
			if (File.Exists(SettingsPath))
				cacheSettings = AppInstanceSettings.LoadSettings(SettingsPath);
			else
				cacheSettings = AppInstanceSettings.CreateNewForLocalDB(null);
			return cacheSettings;
		}

		public void SaveSettings(AppInstanceSettings settings)
		{
			settings.Save(SettingsPath);
			cacheSettings = settings;
		}

		public AppDescription GetAppDescription()
		{
			return AppDescription.LoadFromFolder(Folder);
		}

		/// <summary>A client of the instance's data server (its address from the settings).</summary>
		public DataStorageService GetDataStorage()
		{
			var storage = new DataStorageService();
			storage.Url = CacheSettings.GetDataServerAddress();
			return storage;
		}

		public AppInstance Clone()
		{
			var clone = (AppInstance)MemberwiseClone();
			clone.folders = null;
			return clone;
		}

		/// <summary>What a terminal or a client is told about the instance; with description, its AppDescription too.</summary>
		public AppInstanceInfo CreateAppInstanceInfo(bool withDescription)
		{
			var settings = CacheSettings;
			var info = new AppInstanceInfo();
			info.Id = Id;
			info.Name = Name;
			info.Comment = Comment;
			info.AppId = AppId;
			info.AppName = AppName;
			info.AppComment = "";
			info.AppMode = settings.Mode;
			info.AppInstance = this;
			if (settings.ServerMode)
			{
				Uri uri;
				if (!string.IsNullOrEmpty(settings.MSServerAddress) && Uri.TryCreate(settings.MSServerAddress, UriKind.Absolute, out uri))
					info.MSServerIp = uri.DnsSafeHost;
				if (settings.HasServerSettings && settings.ServerSettings.DataService != null && settings.ServerSettings.DataService.Enabled)
				{
					info.IsDataServerEnabled = true;
					info.DataServerUrl = settings.GetDataServerAddress();
					info.DataServerPort = settings.ServerSettings.DataService.Port;
				}
			}
			if (withDescription)
			{
				try
				{
					info.AppDescription = GetAppDescription();
				}
				catch (Exception ex)
				{
					Log.Write(string.Format("Не удалось загрузить описание базы '{0}'.", Name), ex);
				}
			}
			return info;
		}

		static readonly XmlSerializer serializer = new XmlSerializer(typeof(AppInstance));

		/// <summary>The instance as XML (as AppsManager lists it).</summary>
		public string Serialize()
		{
			using (var writer = new StringWriter())
			{
				serializer.Serialize(writer, this);
				return writer.ToString();
			}
		}

		/// <summary>
		/// A new instance of the template's application: a fresh id, a unique name, a folder in the
		/// platform's default bases folder; settings are the template's defaults.
		/// </summary>
		public static AppInstance CreateFromTemplate(AppsManager manager, AppDescriptionTemplateReference template, out AppInstanceSettings settings)
		{
			var description = template.AppDescription;
			var instance = new AppInstance();
			instance.Id = Guid.NewGuid().ToString();
			instance.AppId = description.AppId;
			instance.AppName = description.AppName;
			instance.Name = manager.GenerateUniqueAppInstanceName(description.AppName);
			string folder = Path.Combine(instance.Folders.PlatformDefaultBasesDir, instance.Name.CleanForFileName());
			if (Directory.Exists(folder))
				folder = Path.Combine(instance.Folders.PlatformDefaultBasesDir, instance.Id);
			instance.Folder = folder;
			settings = template.DefaultSettings;
			return instance;
		}

		/// <summary>Joins an existing database folder to the template it was made from; false when the template's rules refuse it.</summary>
		public static bool InstallByFolder(AppInstance instance, AppInstanceSettings settings, AppDescriptionTemplateReference template)
		{
			return template.CheckInstall(instance, settings);
		}

		/// <summary>Joins a remote connection to the template of its application; false when the template's rules refuse it.</summary>
		public static bool InstallByRemoteConnection(AppInstance instance, AppInstanceSettings settings, AppDescriptionTemplateReference template)
		{
			return template.CheckInstall(instance, settings);
		}

		/// <summary>Gives the instance its own copy of the platform's data service (in its folder).</summary>
		public void BindDataServiceToDBFolder()
		{
			CopyDirectory(FolderInfo.GetPlatformDataServiceDir(), Folders.DataServicePath);
		}

		public void UnbindDataServiceFromDBFolder()
		{
			if (Directory.Exists(Folders.DataServicePath))
				Directory.Delete(Folders.DataServicePath, true);
		}

		public void BindPrintServiceToDBFolder()
		{
			CopyDirectory(FolderInfo.GetPlatformPrintServiceDir(), Folders.PrintServicePath);
		}

		public void UnbindPrintServiceFromDBFolder()
		{
			if (Directory.Exists(Folders.PrintServicePath))
				Directory.Delete(Folders.PrintServicePath, true);
		}

		static void CopyDirectory(string from, string to)
		{
			if (!Directory.Exists(from))
				throw new DirectoryNotFoundException(string.Format("Не найдена папка '{0}'.", from));
			Directory.CreateDirectory(to);
			foreach (string file in Directory.GetFiles(from))
				File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
			foreach (string dir in Directory.GetDirectories(from))
				CopyDirectory(dir, Path.Combine(to, Path.GetFileName(dir)));
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
