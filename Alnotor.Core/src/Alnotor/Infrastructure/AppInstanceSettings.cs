using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Alnotor.Common;

namespace Alnotor.Infrastructure
{
	/// <summary>
	/// The settings of an instance, kept in its folder as settings.xml: the mode, the server it
	/// uses or runs, and named values (the configuration's own settings and, apart from them, the
	/// values this computer keeps for itself). Values missing from settings.xml are taken from the
	/// custom defaults file beside it (AppInstanceFolders.CustomSettingsDefaultsPath) when there is one.
	/// </summary>
	public class AppInstanceSettings
	{
		public const string FileName = "settings.xml";
		public const string CustomDefaultsFileName = "CustomSettingsDefaults.xml";

		List<SettingsValueNode> values = new List<SettingsValueNode>();
		List<SettingsValueNode> localValues = new List<SettingsValueNode>();
		List<SettingsValueNode> defaults = new List<SettingsValueNode>();

		public AppInstanceMode Mode { get; set; }

		/// <summary>The instance works through a Mobile SMARTS server, local or remote.</summary>
		public bool ServerMode
		{
			get { return Mode == AppInstanceMode.Server || Mode == AppInstanceMode.RemoteServer; }
		}

		public bool LocalServerMode
		{
			get { return Mode == AppInstanceMode.Server; }
		}

		public bool RemoteServerMode
		{
			get { return Mode == AppInstanceMode.RemoteServer; }
		}

		public bool FolderMode
		{
			get { return Mode == AppInstanceMode.Database; }
		}

		public bool DeviceMode
		{
			get { return Mode == AppInstanceMode.Device; }
		}

		/// <summary>The servers the local Mobile SMARTS server runs for the instance; null when it runs none.</summary>
		public AppInstanceServerSettings ServerSettings { get; set; }

		public bool HasServerSettings
		{
			get { return ServerSettings != null; }
		}

		/// <summary>The address of the Mobile SMARTS server (its manager service) of a remote connection.</summary>
		public string MSServerAddress { get; set; }

		/// <summary>The id of the instance on that server.</summary>
		public string ServerAppInstanceId { get; set; }

		public string ProxyServer { get; set; }

		public int ProxyPort { get; set; }

		public string ProxyUser { get; set; }

		public string ProxyPassword { get; set; }

		public AppModeView ModeView
		{
			get { return new AppModeView(Mode); }
		}

		/// <summary>The named values: those of settings.xml, then defaults it does not override.</summary>
		public IEnumerable<SettingsValueNode> Values
		{
			get
			{
				var result = new List<SettingsValueNode>(values);
				foreach (var node in defaults)
				{
					if (Find(values, node.Name) == null)
						result.Add(node);
				}
				return result;
			}
		}

		/// <summary>The stored values become exactly nodes (what the settings editor shows).</summary>
		public void SetValues(IEnumerable<SettingsValueNode> nodes)
		{
			values.Clear();
			foreach (var node in nodes)
				Set(values, node.Name, node.Value);
		}

		public object GetValue(string key)
		{
			var node = Find(values, key) ?? Find(defaults, key);
			return node == null ? null : node.Value;
		}

		/// <summary>The value of key, or defaultValue when there is none; a stored value of another type is converted to the default's type.</summary>
		public object TryGetValue(string key, object defaultValue)
		{
			object value = GetValue(key);
			if (value == null)
				return defaultValue;
			if (defaultValue != null && value.GetType() != defaultValue.GetType())
			{
				try
				{
					return Convert.ChangeType(value, defaultValue.GetType(), CultureInfo.InvariantCulture);
				}
				catch
				{
					return defaultValue;
				}
			}
			return value;
		}

		public void SetValue(string key, object value)
		{
			Set(values, key, value);
		}

		/// <summary>A value this computer keeps for the instance (e.g. that the start wizard was done).</summary>
		public object LocalGetValue(string key)
		{
			var node = Find(localValues, key);
			return node == null ? null : node.Value;
		}

		public void LocalSetValue(string key, object value)
		{
			Set(localValues, key, value);
		}

		/// <summary>
		/// The address of the data server (DataStorage.asmx) the instance works with: on this
		/// computer at the port of ServerSettings, or for a remote connection the one its server
		/// reports for the instance.
		/// </summary>
		public string GetDataServerAddress()
		{
			if (RemoteServerMode)
			{
				var service = ManagerService.CreateManagerService(MSServerAddress);
				return AppInstanceInfo.Deserialize(service.GetServerAppInstanceById(ServerAppInstanceId)).DataServerUrl;
			}
			int port = HasServerSettings && ServerSettings.DataService != null ? ServerSettings.DataService.Port : 0;
			var ub = new UriBuilder("http", "127.0.0.1", port, "/MobileSMARTS/DataStorage.asmx");
			return ub.ToString();
		}

		public static AppInstanceSettings CreateNewForLocalDB(AppDescription description)
		{
			var settings = new AppInstanceSettings();
			settings.Mode = AppInstanceMode.Database;
			settings.ServerSettings = new AppInstanceServerSettings();
			return settings;
		}

		public static AppInstanceSettings CreateNewForRemoteConnection()
		{
			var settings = new AppInstanceSettings();
			settings.Mode = AppInstanceMode.RemoteServer;
			return settings;
		}

		public static AppInstanceSettings LoadSettings(string path)
		{
			var doc = new XmlDocument();
			doc.Load(path);
			var settings = FromXml(doc.DocumentElement);
			string defaultsPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), CustomDefaultsFileName);
			if (File.Exists(defaultsPath))
			{
				var defaultsDoc = new XmlDocument();
				defaultsDoc.Load(defaultsPath);
				settings.defaults = ReadValues(defaultsDoc.DocumentElement["Values"]);
			}
			return settings;
		}

		public void Save(string path)
		{
			string dir = Path.GetDirectoryName(Path.GetFullPath(path));
			Directory.CreateDirectory(dir);
			var doc = new XmlDocument();
			doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
			doc.AppendChild(ToXml(doc));
			doc.Save(path);
		}

		/// <summary>Writes the named values of settings into the settings.xml of folder, keeping the rest of that file.</summary>
		public static void SaveCustomSettings(AppInstanceSettings settings, string folder)
		{
			string path = Path.Combine(folder, FileName);
			AppInstanceSettings target = File.Exists(path) ? LoadSettings(path) : new AppInstanceSettings();
			target.values = settings.values.ToList();
			target.Save(path);
		}

		static SettingsValueNode Find(List<SettingsValueNode> list, string key)
		{
			return list.FirstOrDefault(n => string.Equals(n.Name, key, StringComparison.Ordinal));
		}

		static void Set(List<SettingsValueNode> list, string key, object value)
		{
			int i = list.FindIndex(n => string.Equals(n.Name, key, StringComparison.Ordinal));
			var node = new SettingsValueNode(key, value);
			if (i >= 0)
				list[i] = node;
			else
				list.Add(node);
		}

		#region XML

		XmlElement ToXml(XmlDocument doc)
		{
			var root = doc.CreateElement("AppInstanceSettings");
			AddText(root, "Mode", Mode.ToString());
			AddText(root, "MSServerAddress", MSServerAddress);
			AddText(root, "ServerAppInstanceId", ServerAppInstanceId);
			AddText(root, "ProxyServer", ProxyServer);
			AddText(root, "ProxyPort", ProxyPort.ToString(CultureInfo.InvariantCulture));
			AddText(root, "ProxyUser", ProxyUser);
			AddText(root, "ProxyPassword", ProxyPassword);
			if (ServerSettings != null)
			{
				var server = doc.CreateElement("ServerSettings");
				AddService(server, "DataService", ServerSettings.DataService);
				AddService(server, "PrintService", ServerSettings.PrintService);
				root.AppendChild(server);
			}
			root.AppendChild(WriteValues(doc, "Values", values));
			root.AppendChild(WriteValues(doc, "LocalValues", localValues));
			return root;
		}

		static AppInstanceSettings FromXml(XmlElement root)
		{
			if (root == null || root.Name != "AppInstanceSettings")
				throw new FormatException("Файл настроек не содержит элемента AppInstanceSettings.");
			var settings = new AppInstanceSettings();
			string mode = Text(root, "Mode");
			if (!string.IsNullOrEmpty(mode))
				settings.Mode = (AppInstanceMode)Enum.Parse(typeof(AppInstanceMode), mode, true);
			settings.MSServerAddress = Text(root, "MSServerAddress");
			settings.ServerAppInstanceId = Text(root, "ServerAppInstanceId");
			settings.ProxyServer = Text(root, "ProxyServer");
			int port;
			if (int.TryParse(Text(root, "ProxyPort"), NumberStyles.Integer, CultureInfo.InvariantCulture, out port))
				settings.ProxyPort = port;
			settings.ProxyUser = Text(root, "ProxyUser");
			settings.ProxyPassword = Text(root, "ProxyPassword");
			var server = root["ServerSettings"];
			if (server != null)
			{
				settings.ServerSettings = new AppInstanceServerSettings();
				settings.ServerSettings.DataService = ReadService(server["DataService"]);
				settings.ServerSettings.PrintService = ReadService(server["PrintService"]);
			}
			settings.values = ReadValues(root["Values"]);
			settings.localValues = ReadValues(root["LocalValues"]);
			return settings;
		}

		static void AddText(XmlElement parent, string name, string value)
		{
			if (value == null)
				return;
			var el = parent.OwnerDocument.CreateElement(name);
			el.InnerText = value;
			parent.AppendChild(el);
		}

		static string Text(XmlElement parent, string name)
		{
			var el = parent[name];
			return el == null ? null : el.InnerText;
		}

		static void AddService(XmlElement parent, string name, AppInstanceServerSettings.WebServiceSettings service)
		{
			if (service == null)
				return;
			var el = parent.OwnerDocument.CreateElement(name);
			el.SetAttribute("Enabled", service.Enabled ? "true" : "false");
			el.SetAttribute("Port", service.Port.ToString(CultureInfo.InvariantCulture));
			if (service.ImpersonatePassword != null)
				el.SetAttribute("ImpersonatePassword", service.ImpersonatePassword);
			parent.AppendChild(el);
		}

		static AppInstanceServerSettings.WebServiceSettings ReadService(XmlElement el)
		{
			if (el == null)
				return null;
			var service = new AppInstanceServerSettings.WebServiceSettings();
			service.Enabled = string.Equals(el.GetAttribute("Enabled"), "true", StringComparison.OrdinalIgnoreCase);
			ushort port;
			if (ushort.TryParse(el.GetAttribute("Port"), NumberStyles.Integer, CultureInfo.InvariantCulture, out port))
				service.Port = port;
			if (el.HasAttribute("ImpersonatePassword"))
				service.ImpersonatePassword = el.GetAttribute("ImpersonatePassword");
			return service;
		}

		static XmlElement WriteValues(XmlDocument doc, string name, List<SettingsValueNode> list)
		{
			var el = doc.CreateElement(name);
			foreach (var node in list)
			{
				var v = doc.CreateElement("Value");
				v.SetAttribute("Name", node.Name);
				if (node.Value != null)
				{
					v.SetAttribute("Type", Type.GetTypeCode(node.Value.GetType()).ToString());
					v.InnerText = Convert.ToString(node.Value, CultureInfo.InvariantCulture);
				}
				el.AppendChild(v);
			}
			return el;
		}

		static List<SettingsValueNode> ReadValues(XmlElement el)
		{
			var list = new List<SettingsValueNode>();
			if (el == null)
				return list;
			foreach (XmlNode n in el.ChildNodes)
			{
				var v = n as XmlElement;
				if (v == null || v.Name != "Value")
					continue;
				object value = null;
				if (v.HasAttribute("Type"))
				{
					var code = (TypeCode)Enum.Parse(typeof(TypeCode), v.GetAttribute("Type"));
					value = code == TypeCode.String ? v.InnerText : Convert.ChangeType(v.InnerText, code, CultureInfo.InvariantCulture);
				}
				Set(list, v.GetAttribute("Name"), value);
			}
			return list;
		}

		#endregion

		/// <summary>How the mode is shown to the user.</summary>
		public class AppModeView
		{
			public AppModeView(AppInstanceMode mode)
			{
				Mode = mode;
			}

			public AppInstanceMode Mode { get; private set; }

			public string Name
			{
				get
				{
					switch (Mode)
					{
						case AppInstanceMode.Server: return "Сервер Mobile SMARTS";
						case AppInstanceMode.RemoteServer: return "Подключение к удаленному серверу";
						case AppInstanceMode.Device: return "База на терминале";
						default: return "Локальная база (папка)";
					}
				}
			}

			public override string ToString()
			{
				return Name;
			}
		}
	}
}
