using System;
using System.Reflection;

namespace Alnotor.Warehouse.Compact
{
	/// <summary>
	/// Several users working one after another in one running program (the "allowMultiLogin"
	/// setting). Each user session is a run of Start.Main2 in its own application domain; the
	/// data the sessions share (arguments, who is logged in, in which instance) is kept as data
	/// of the main domain.
	/// </summary>
	public static class MultiUserManager
	{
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
		/// Set when a session ended to let another user log in.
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
		/// Asks the previous session's window to hide itself now that this one is shown.
		/// </summary>
		public static void SendHideCommand()
		{
			MainDomain.SetData("HideDomainId", AppDomain.CurrentDomain.Id);
		}

		/// <summary>
		/// Runs user sessions, each in a new application domain, until the program is closed
		/// or a session ends without a change of user.
		/// </summary>
		public static void ControlMainCycle(string[] args)
		{
			AppDomain mainDomain = AppDomain.CurrentDomain;
			int session = 0;
			while (!CloseAllDomains)
			{
				ChangedUser = false;
				AppDomain domain = AppDomain.CreateDomain("MobileSMARTS user " + (++session), null, mainDomain.SetupInformation);
				try
				{
					domain.SetData("MainDomain", mainDomain);
					domain.SetData("Args", args);
					SessionRunner runner = (SessionRunner)domain.CreateInstanceAndUnwrap(typeof(SessionRunner).Assembly.FullName, typeof(SessionRunner).FullName);
					runner.Run(Main2Method.DeclaringType.AssemblyQualifiedName, Main2Method.Name, args);
				}
				finally
				{
					AppDomain.Unload(domain);
				}
				mainDomain.SetData("FirstUserLogin", false);
				if (!ChangedUser)
					break;
			}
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
				method.Invoke(null, new object[] { args });
			}
		}
	}
}
