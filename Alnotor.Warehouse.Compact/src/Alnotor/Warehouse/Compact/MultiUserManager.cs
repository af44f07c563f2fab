using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Alnotor.CompactForms;

namespace Alnotor.Warehouse.Compact
{
	/// <summary>
	/// Several users working one after another in one running program (the "allowMultiLogin"
	/// setting). Each user session is a run of Start.Main2: the first in the main domain, each
	/// later one in its own application domain and thread; the data the sessions share
	/// (arguments, who is logged in, in which instance) is kept as data of the main domain.
	/// </summary>
	public static class MultiUserManager
	{
		private static readonly List<Thread> sessions = new List<Thread>();

		public static string[] Args;

		/// <summary>
		/// Start.Main2, which runs one user session.
		/// </summary>
		public static MethodInfo Main2Method;

		/// <summary>
		/// Set after the user's session was blocked and the login is asked again.
		/// </summary>
		public static bool AfterBlock;

		/// <summary>
		/// Set when a session domain is shown again after another user's session.
		/// </summary>
		public static bool AfterRestoreDomain;

		public static AppDomain MainDomain
		{
			get { return (AppDomain.CurrentDomain.GetData("MainDomain") as AppDomain) ?? AppDomain.CurrentDomain; }
		}

		public static bool IsFirstUserLogin
		{
			get
			{
				object value = MainDomain.GetData("FirstUserLogin");
				return value == null || (bool)value;
			}
		}

		/// <summary>
		/// Set once a user switch started another user's session (ChangeUser): a session started
		/// then opens the instance of DomainAppId.
		/// </summary>
		public static bool ChangedUser
		{
			get { return GetBool("ChangedUser"); }
			set { MainDomain.SetData("ChangedUser", value); }
		}

		/// <summary>
		/// Id of the domain whose main window was closed first (0 while none).
		/// </summary>
		public static int ClosedDomainId
		{
			get
			{
				object value = MainDomain.GetData("ClosedDomainId");
				return value == null ? 0 : (int)value;
			}
			set { MainDomain.SetData("ClosedDomainId", value); }
		}

		/// <summary>
		/// Set when the program closes: no new session is started.
		/// </summary>
		public static bool CloseAllDomains
		{
			get { return GetBool("CloseAllDomains"); }
			set { MainDomain.SetData("CloseAllDomains", value); }
		}

		public static string DomainAppId
		{
			get { return MainDomain.GetData("AppId") as string; }
		}

		public static string DomainUsername
		{
			get { return MainDomain.GetData("UserName") as string; }
		}

		public static string DomainPasswordHash
		{
			get { return MainDomain.GetData("PasswordHash") as string; }
		}

		public static string MainDomainUsername
		{
			get { return MainDomain.GetData("MainDomainUserName") as string; }
			set { MainDomain.SetData("MainDomainUserName", value); }
		}

		public static void UpdateUserInfo(string userName, string userId, string appId)
		{
			MainDomain.SetData("UserName", userName);
			MainDomain.SetData("UserId", userId);
			MainDomain.SetData("AppId", appId);
		}

		public static void SetDomainUserInfo(string userName, string passwordHash)
		{
			AppDomain.CurrentDomain.SetData("UserName", userName);
			AppDomain.CurrentDomain.SetData("PasswordHash", passwordHash);
			MainDomain.SetData("PasswordHash", passwordHash);
		}

		/// <summary>
		/// Asks the previous session's window to hide itself now that this one is shown; this
		/// session's window in turn hides when a later session sends the command, and closes
		/// when the program closes (CloseAllDomains).
		/// </summary>
		public static void SendHideCommand()
		{
			int id = AppDomain.CurrentDomain.Id;
			MainDomain.SetData("HideDomainId", id);
			Form window = FormStack.OwnerForm;
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 200;
			timer.Tick += delegate
			{
				if (CloseAllDomains)
				{
					timer.Stop();
					window.Close();
				}
				else if (window.Visible && (int)MainDomain.GetData("HideDomainId") != id)
					window.Hide();
			};
			timer.Start();
		}

		/// <summary>
		/// Starts the session of the user who logged in to this one: the new session opens this
		/// instance (DomainAppId) and logs the user in (DomainUsername, DomainPasswordHash).
		/// </summary>
		public static void ChangeUser(User user)
		{
			UpdateUserInfo(user.Name, user.Id, MainApp.CurrentApp.Id);
			MainDomain.SetData("PasswordHash", user.Password);
			ChangedUser = true;
			MainDomain.DoCallBack(StartSession);
		}

		/// <summary>
		/// Runs the first user's session here; returns when it and every session started by a
		/// user switch have ended.
		/// </summary>
		public static void ControlMainCycle(string[] args)
		{
			Main2Method.Invoke(null, new object[] { args });
			while (true)
			{
				Thread session;
				lock (sessions)
				{
					if (sessions.Count == 0)
						return;
					session = sessions[0];
					sessions.RemoveAt(0);
				}
				session.Join();
			}
		}

		/// <summary>
		/// Runs Main2 in a new application domain on a new thread (called in the main domain).
		/// </summary>
		private static void StartSession()
		{
			AppDomain mainDomain = AppDomain.CurrentDomain;
			mainDomain.SetData("FirstUserLogin", false);
			Thread session = new Thread(delegate()
			{
				AppDomain domain = AppDomain.CreateDomain("MobileSMARTS user", null, mainDomain.SetupInformation);
				try
				{
					domain.SetData("MainDomain", mainDomain);
					domain.SetData("Args", Args);
					SessionRunner runner = (SessionRunner)domain.CreateInstanceAndUnwrap(typeof(SessionRunner).Assembly.FullName, typeof(SessionRunner).FullName);
					runner.Run(Main2Method.DeclaringType.AssemblyQualifiedName, Main2Method.Name, Args);
				}
				finally
				{
					AppDomain.Unload(domain);
				}
			});
			session.SetApartmentState(ApartmentState.STA);
			lock (sessions)
			{
				sessions.Add(session);
			}
			session.Start();
		}

		private static bool GetBool(string name)
		{
			object value = MainDomain.GetData(name);
			return value != null && (bool)value;
		}

		/// <summary>
		/// Starts Main2 inside a session domain.
		/// </summary>
		public class SessionRunner : MarshalByRefObject
		{
			public void Run(string typeName, string methodName, string[] args)
			{
				Type type = Type.GetType(typeName, true);
				MethodInfo method = type.GetMethod(methodName, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
				Main2Method = method; // MainApp.AllowMultiLogin holds in the session too
				method.Invoke(null, new object[] { args });
			}
		}
	}
}
