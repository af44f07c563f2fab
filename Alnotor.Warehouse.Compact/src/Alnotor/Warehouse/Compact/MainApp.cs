using System;
using System.IO;
using System.Windows.Forms;
using Alnotor.CompactForms;
using Alnotor.Compact.Core;
using Alnotor.Infrastructure;
using Special.Configuration;

namespace Alnotor.Warehouse.Compact
{
	/// <summary>
	/// State of the running client: its settings (the program's .config file), the opened
	/// instance and its storage, the logged-in user and the chosen warehouse.
	/// </summary>
	public static class MainApp
	{
		private static Warehouse currentWarehouse;
		private static UserGroupCollection groups = new UserGroupCollection();

		public static ConfigurationFile Configuration { get; private set; }

		/// <summary>
		/// Several users may work one after another in one running program ("allowMultiLogin").
		/// </summary>
		public static bool AllowMultiLoginInternal
		{
			get { return Configuration != null && Configuration.AppSettings.GetBoolean("allowMultiLogin", false); }
		}

		/// <summary>
		/// Multi-login is on and the program runs its sessions through MultiUserManager.
		/// </summary>
		public static bool AllowMultiLogin
		{
			get { return AllowMultiLoginInternal && MultiUserManager.Main2Method != null; }
		}

		/// <summary>
		/// The instance id given by "/id" on the command line.
		/// </summary>
		public static string ArgumentsAppInstanceId { get; set; }

		public static AppInstanceInfo CurrentApp { get; set; }

		public static User CurrentUser { get; set; }

		/// <summary>
		/// The group of the current user; null when the user has none.
		/// </summary>
		public static UserGroup CurrentGroup
		{
			get
			{
				if (CurrentUser == null || string.IsNullOrEmpty(CurrentUser.GroupId))
					return null;
				return groups.FindById(CurrentUser.GroupId);
			}
		}

		public static Warehouse CurrentWarehouse
		{
			get { return currentWarehouse; }
			set { currentWarehouse = value; }
		}

		/// <summary>
		/// The chosen warehouse, null while none is chosen.
		/// </summary>
		public static Warehouse CurrentWarehouseWithNull
		{
			get { return currentWarehouse; }
		}

		/// <summary>
		/// The storage of the opened instance.
		/// </summary>
		public static StorageConnector DataStorage { get; private set; }

		public static Debugger Debugger { get; private set; }

		/// <summary>
		/// Debug run: the "debugDocument" setting names a document that gives the user.
		/// </summary>
		public static bool IsDebug
		{
			get { return Debugger != null; }
		}

		/// <summary>
		/// Address of the update service the updater is started with.
		/// </summary>
		public static string UpdateServiceUrl
		{
			get { return Configuration == null ? "" : Configuration.AppSettings["updateServiceUrl"]; }
		}

		/// <summary>
		/// Loads the program's settings from its .config file.
		/// </summary>
		public static void LoadDefaultConfig()
		{
			Configuration = new ConfigurationFile(Application.ExecutablePath + ".config");
		}

		/// <summary>
		/// Applies the settings to the screens. False, with the reason in
		/// Session["errorMessage"], when the client cannot start.
		/// </summary>
		public static bool StartupInitialize()
		{
			try
			{
				if (Configuration == null)
					LoadDefaultConfig();
				FormOptions.Kiosk = Configuration.AppSettings.GetBoolean("kiosk", false);
				FormControl.NoMenuMode = Configuration.AppSettings.GetBoolean("nomenu", false);
				string debugDocument = Configuration.AppSettings["debugDocument"];
				Debugger = string.IsNullOrEmpty(debugDocument) ? null : new Debugger(Path.Combine(Application.StartupPath, debugDocument));
				return true;
			}
			catch (Exception e)
			{
				Log.Write("MainApp.StartupInitialize", e);
				FormStack.Session["errorMessage"] = e.Message;
				return false;
			}
		}

		/// <summary>
		/// The instance's information as registered now (name, folder may have changed); the
		/// given one when the instance is no longer registered.
		/// </summary>
		public static AppInstanceInfo RefreshAppInfo(AppInstanceInfo info, bool online)
		{
			AppInstanceInfo fresh = AppInstanceInfoWinHelper.SearchApplicationInfoById(info.Id);
			return fresh ?? info;
		}

		/// <summary>
		/// Opens the instance's storage and loads its users, user groups and operations. False,
		/// with the reason in Session["errorMessage"] and the instance in Session["selectedApp"]
		/// (for ShowErrorForm's retry), when it cannot be opened.
		/// </summary>
		public static bool SelectApp(AppInstanceInfo info)
		{
			DisposeAll();
			try
			{
				StorageConnector storage = new StorageConnector();
				storage.SelectCurrentApp(info.Id);
				Environment.Users = storage.GetUsers();
				groups = storage.GetUserGroups() ?? new UserGroupCollection();
				// The configuration's operations, and one for each document type that has none of its name.
				Environment environment = storage.GetEnvironment();
				OperationCollection operations = environment.OperationList ?? new OperationCollection();
				foreach (DocumentType type in environment.DocumentTypes)
				{
					if (operations.FindByName(type.Name) == null)
						operations.Add(new Operation { Name = type.Name });
				}
				Environment.Operations = operations;
				Environment.OnStartHandler = operations.FindByName(environment.OnStartHandlerName);
				Environment.OnExitHandler = operations.FindByName(environment.OnExitHandlerName);
				DataStorage = storage;
				CurrentApp = info;
				return true;
			}
			catch (Exception e)
			{
				Log.Write("MainApp.SelectApp", e);
				FormStack.Session["errorMessage"] = string.Format(LR.Get("Не удалось открыть базу \"{0}\": {1}"), info.Name, e.Message);
				FormStack.Session["selectedApp"] = info;
				return false;
			}
		}

		/// <summary>
		/// Forgets the opened instance, its data and the logged-in user.
		/// </summary>
		public static void DisposeAll()
		{
			DataStorage = null;
			CurrentUser = null;
			currentWarehouse = null;
			groups = new UserGroupCollection();
			Environment.Users = null;
			Environment.Operations = null;
			Environment.OnStartHandler = null;
			Environment.OnExitHandler = null;
		}
	}
}
