using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace Alnotor.Infrastructure
{
	/// <summary>
	/// The list of instances registered on this computer, kept in AppInstances.xml in the
	/// platform's data folder (FolderInfo.GetPlatformDataDir()).
	/// </summary>
	public class AppsManager
	{
		public const string ListFileName = "AppInstances.xml";
		public const string TemplateExtension = ".mstmpl";

		static readonly XmlSerializer listSerializer = new XmlSerializer(typeof(List<AppInstance>), new XmlRootAttribute("AppInstances"));

		AppInstanceCollection instances;

		/// <summary>The folder holding the list of instances.</summary>
		public string GetAppInstancesListPath()
		{
			return FolderInfo.GetPlatformDataDir();
		}

		string ListFile
		{
			get { return Path.Combine(GetAppInstancesListPath(), ListFileName); }
		}

		/// <summary>The registered instances; with refresh the list is read from its file again.</summary>
		public AppInstanceCollection GetAppInstances(bool refresh)
		{
			if (instances == null || refresh)
				instances = Load();
			return instances;
		}

		/// <summary>The registered instances of one application.</summary>
		public AppInstanceCollection GetAppInstances(string appId)
		{
			return new AppInstanceCollection(GetAppInstances(true).Where(i => string.Equals(i.AppId, appId, StringComparison.OrdinalIgnoreCase)));
		}

		public AppInstance FindById(string id)
		{
			return GetAppInstances(true).FindById(id);
		}

		/// <summary>Registers the instance (an instance with the same id is replaced) and saves the list.</summary>
		public void AddInstance(AppInstance instance)
		{
			var list = GetAppInstances(true);
			list.RemoveAll(i => string.Equals(i.Id, instance.Id, StringComparison.OrdinalIgnoreCase));
			list.Add(instance);
			SaveAppInstances();
		}

		/// <summary>Unregisters the instance and saves the list; its folder stays.</summary>
		public void RemoveInstance(AppInstance instance)
		{
			var list = GetAppInstances(true);
			list.RemoveAll(i => string.Equals(i.Id, instance.Id, StringComparison.OrdinalIgnoreCase));
			SaveAppInstances();
		}

		public void SaveAppInstances()
		{
			var list = GetAppInstances(false);
			Directory.CreateDirectory(GetAppInstancesListPath());
			string temp = ListFile + ".tmp";
			using (var stream = File.Create(temp))
				listSerializer.Serialize(stream, new List<AppInstance>(list));
			if (File.Exists(ListFile))
				File.Delete(ListFile);
			File.Move(temp, ListFile);
		}

		/// <summary>The name itself when no instance has it, else the name with the first free number: "name (2)", "name (3)"...</summary>
		public string GenerateUniqueAppInstanceName(string name)
		{
			var list = GetAppInstances(true);
			if (list.FindByName(name).Count == 0)
				return name;
			for (int n = 2; ; n++)
			{
				string candidate = string.Format("{0} ({1})", name, n);
				if (list.FindByName(candidate).Count == 0)
					return candidate;
			}
		}

		/// <summary>The folder of installed templates (.mstmpl) in the platform's data folder.</summary>
		public string GetTemplatesPath()
		{
			string path = Path.Combine(FolderInfo.GetPlatformDataDir(), "Templates");
			Directory.CreateDirectory(path);
			return path;
		}

		/// <summary>The installed templates; one that cannot be read is logged and left out.</summary>
		public List<AppDescriptionTemplateReference> GetAppTemplateList()
		{
			var result = new List<AppDescriptionTemplateReference>();
			foreach (string file in Directory.GetFiles(GetTemplatesPath(), "*" + TemplateExtension))
			{
				try
				{
					result.Add(new AppDescriptionTemplateReference(file));
				}
				catch (Exception ex)
				{
					Log.Write(string.Format("Не удалось загрузить шаблон '{0}'.", file), ex);
				}
			}
			return result;
		}

		AppInstanceCollection Load()
		{
			if (!File.Exists(ListFile))
				return new AppInstanceCollection();
			using (var stream = File.OpenRead(ListFile))
				return new AppInstanceCollection((List<AppInstance>)listSerializer.Deserialize(stream));
		}

		/// <summary>Writes the object as the platform's XML (Alnotor.DataCollection.Xml.XmlSerializer), as terminals and clients read it.</summary>
		public static void SaveObjectToFile(object obj, string fileName)
		{
			File.WriteAllText(fileName, SaveObjectToString(obj), new UTF8Encoding(false));
		}

		public static string SaveObjectToString(object obj)
		{
			return new Alnotor.DataCollection.Xml.XmlSerializer().Serialize(obj);
		}
	}
}
