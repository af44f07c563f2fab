using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using Alnotor.Connectivity;
using Alnotor.Infrastructure;
using Alnotor.Warehouse;

namespace Alnotor.MobileSMARTS.Desktop
{
	/// <summary>
	/// The state of the 1C connection of the instance: the base the 1C processing registered in
	/// the instance settings (its connection string, configuration and platform versions), the
	/// login for it, and the online (intermediate base) connector the server events call.
	/// </summary>
	public class OneCConnectionInfoObject : INotifyPropertyChanged
	{
		public const string ConStringKey = "ПодключеннаяБазаСтрокаСоединения";
		public const string ConfNameKey = "ПодключеннаяБазаИмяКонфигурации";
		public const string ConfVersionKey = "ПодключеннаяБазаВерсияКонфигурации";
		public const string OneCVersionKey = "ПодключеннаяБазаВерсия1С";
		public const string LoginKey = "ПользовательОсновнойБД";
		public const string PasswordKey = "ПарольПользователяОсновнойБД";
		public const string ProcessingFileKey = "OneCProcessingFileName";
		public const string ProcessingFolderName = "Обработки 1С";

		public OneCConnectionInfoObject(AppInstanceSettings settings)
		{
			AppSettings = settings;
		}

		public AppInstanceSettings AppSettings { get; set; }

		bool initialized;
		public bool Initialized { get { return initialized; } }
		public bool NotInitialized { get { return !initialized; } }

		public string ConnectedBaseConString { get; private set; }
		public string ConnectedBaseConfName { get; private set; }
		public string ConnectedBaseVer { get; private set; }
		public string ConnectedBase1CVer { get; private set; }
		public string Login { get; private set; }
		public string Password { get; private set; }
		public IConnector Connector { get; private set; }

		public Version ConnectedBaseVersion { get { return ParseVersion(ConnectedBaseVer); } }
		public Version ConnectedBase1CVersion { get { return ParseVersion(ConnectedBase1CVer); } }

		public bool Is1CBaseConnected { get { return !string.IsNullOrEmpty(ConnectedBaseConString); } }
		public bool Is1CBaseNotConnected { get { return !Is1CBaseConnected; } }

		/// <summary>
		/// The intermediate base is called by the server's events, so it needs the server mode.
		/// </summary>
		public bool AdditionBaseConnectionAvaible { get { return AppSettings != null && AppSettings.ServerMode; } }
		public bool IsAdditionBaseConnected { get { return Connector != null && Connector.Enabled; } }

		public string Connection1CInfo
		{
			get
			{
				if (Is1CBaseNotConnected)
					return "";
				StringBuilder sb = new StringBuilder();
				sb.AppendFormat("Конфигурация: {0} {1}", ConnectedBaseConfName, ConnectedBaseVer).AppendLine();
				sb.AppendFormat("Версия 1С: {0}", ConnectedBase1CVer).AppendLine();
				sb.AppendFormat("Папка/Адрес базы: {0}", ConnectedBaseConString).AppendLine();
				return sb.ToString();
			}
		}

		/// <summary>
		/// Reads the state from AppSettings and the instance's server events.
		/// </summary>
		public void Initialize()
		{
			var settings = AppSettings;
			ConnectedBaseConString = GetString(settings, ConStringKey);
			ConnectedBaseConfName = GetString(settings, ConfNameKey);
			ConnectedBaseVer = GetString(settings, ConfVersionKey);
			ConnectedBase1CVer = GetString(settings, OneCVersionKey);
			Login = GetString(settings, LoginKey);
			Password = GetString(settings, PasswordKey);
			Connector = null;
			try
			{
				if (App.Instance != null)
				{
					StorageConnector storage = new StorageConnector();
					storage.SelectCurrentApp(App.Instance.Id);
					ServerEvents serverEvents = storage.GetServerEvents();
					// ProductNotFound is "connectorId:method".
					if (serverEvents != null && !string.IsNullOrEmpty(serverEvents.ProductNotFound) && serverEvents.ProductNotFound.IndexOf(":") > 0)
						Connector = serverEvents.ConnectivityManager.Connectors.FindById(serverEvents.ProductNotFound.Substring(0, serverEvents.ProductNotFound.IndexOf(":")));
				}
			}
			catch (Exception ex)
			{
				Log.Write("Получение онлайн подключения 1С", ex);
			}
			initialized = true;
			OnPropertyChanged("");
		}

		/// <summary>
		/// Shows the state as not initialized, then reads it on a background thread.
		/// </summary>
		public void InitializeAsync()
		{
			initialized = false;
			OnPropertyChanged("");
			new Thread(Initialize) { IsBackground = true }.Start();
		}

		/// <summary>
		/// The main processing to run in the base: with fromSettings the one chosen for the
		/// instance (OneCProcessingFileName), else the first installed processing whose version
		/// label, e.g. "(8.2, 8.3)", names the base's platform; "" when there is none.
		/// </summary>
		public static string GetProcessingFilePath(OneCBase oneCBase, bool fromSettings)
		{
			string folder = Path.Combine(App.Instance.Folder, ProcessingFolderName);
			if (fromSettings)
			{
				string name = GetString(App.AppSettings, ProcessingFileKey);
				if (!string.IsNullOrEmpty(name))
					return Path.Combine(folder, name);
			}
			foreach (OneCConfiguration config in OneCConfiguration.GetOneCConfigurations(App.Instance))
			{
				if (!string.IsNullOrEmpty(config.MainFilePath) && FitsBase(config.MainFilePath, oneCBase))
					return Path.Combine(folder, config.MainFilePath);
			}
			return "";
		}

		static bool FitsBase(string processingPath, OneCBase oneCBase)
		{
			if (oneCBase == null || string.IsNullOrEmpty(oneCBase.OneCVersion))
				return true;
			string name = processingPath.Substring(processingPath.LastIndexOf('\\') + 1);
			int end = name.IndexOf(')');
			if (!name.StartsWith("(") || end < 0)
				return true;
			string label = name.Substring(1, end - 1);
			foreach (string version in oneCBase.OneCVersion.Split('/'))
			{
				string[] parts = version.Trim().Split('.');
				if (parts.Length >= 2 && label.Contains(parts[0] + "." + parts[1]))
					return true;
			}
			return false;
		}

		static string GetString(AppInstanceSettings settings, string key)
		{
			if (settings == null)
				return "";
			return Convert.ToString(settings.TryGetValue(key, ""));
		}

		static Version ParseVersion(string text)
		{
			Version version;
			if (!string.IsNullOrEmpty(text) && Version.TryParse(text.Trim(), out version))
				return version;
			return new Version(0, 0);
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string name = "")
		{
			var handler = PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(name));
		}
	}
}
