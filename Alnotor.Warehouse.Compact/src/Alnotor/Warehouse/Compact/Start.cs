/*
 * Starts the application. Main holds a named mutex so that a second process exits at once.
 * ProgramStart stores the arguments in MultiUserManager and in AppDomain data, loads the default
 * configuration and starts NightWatch when configured. It then either runs Main2 directly or hands
 * control to MultiUserManager.ControlMainCycle, which receives Main2 through reflection. Main2
 * initialises localised strings, refuses to start in a terminal-server session when a matching
 * process already runs, reads an /id argument and runs BaseForm as the message loop. Afterwards
 * the main domain saves configuration and stops NightWatch, and devices and connections are
 * disposed.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using Alnotor.Warehouse;
using Alnotor.Infrastructure.Gui;
using Alnotor.CompactForms;
using Alnotor.Warehouse.Compact;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using MessageBox = System.Windows.Forms.MessageBox;

namespace Alnotor.Warehouse.Compact
{
	public class Start
	{
		/// <summary>
		/// Name of the system-wide mutex that Main uses to allow only one running copy.
		/// </summary>
		private const string MUTEX_MOBILESMARTS = "2195ACBD-E4F2-4EC0-8E0C-F8ACADB9B9D9";

		public static string[] Arguments = null;


		#region stuff

		/// <summary>
		/// Remote Desktop Services imports used by CheckRDPCopies to find the user who owns another
		/// session.
		/// </summary>
		[DllImport("wtsapi32.dll")]
		static extern IntPtr WTSOpenServer
						(
							[MarshalAs(UnmanagedType.LPStr)] String pServerName
						);

		[DllImport("wtsapi32.dll")]
		static extern void WTSCloseServer(IntPtr hServer);

		[DllImport("wtsapi32.dll")]
		static extern void WTSFreeMemory(IntPtr pMemory);

		[DllImport("Wtsapi32.dll")]
		static extern bool WTSQuerySessionInformation
							(
							  System.IntPtr hServer,
							  int sessionId,
							  WTS_INFO_CLASS wtsInfoClass,
							  out System.IntPtr ppBuffer,
							  out uint pBytesReturned
							);

		/// <summary>
		/// Member order must match the native WTS_INFO_CLASS values, because the integer is passed
		/// straight to WTSQuerySessionInformation; reordering the members changes what is queried.
		/// </summary>
		public enum WTS_INFO_CLASS
		{
			WTSInitialProgram,
			WTSApplicationName,
			WTSWorkingDirectory,
			WTSOEMId,
			WTSSessionId,
			WTSUserName,
			WTSWinStationName,
			WTSDomainName,
			WTSConnectState,
			WTSClientBuildNumber,
			WTSClientName,
			WTSClientDirectory,
			WTSClientProductId,
			WTSClientHardwareId,
			WTSClientAddress,
			WTSClientDisplay,
			WTSClientProtocolType,
		}
		#endregion

		public static void ProgramStart(string[] applicationArgs)
		{
			MultiUserManager.Args = applicationArgs;
			AppDomain.CurrentDomain.SetData("MainDomain", AppDomain.CurrentDomain);
			AppDomain.CurrentDomain.SetData("Args", applicationArgs);
			AppDomain.CurrentDomain.SetData("FirstUserLogin", true);
			
			Type type = typeof(Start);
			// Main2 is private, so it is found with NonPublic flags and handed to
			// MultiUserManager.
			var mi = type.GetMethod("Main2", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.InvokeMethod);
			if (mi != null)
			{
				MultiUserManager.Main2Method = mi;
			}
			// NightWatchStart reads MainApp.Configuration, so the configuration has to be loaded
			// first.
			MainApp.LoadDefaultConfig();

			NightWatchStart();


			if (MainApp.AllowMultiLoginInternal == false)
			{

				Main2(applicationArgs);
			}
			else
			{
				MultiUserManager.ControlMainCycle(applicationArgs);
			}
		}


		private static void NightWatchStart()
		{
			if (MainApp.Configuration != null)
			{
				// A missing, empty, non-numeric, zero or negative nightwatchinterval leaves
				// NightWatch off. For example, "abc" fails TryParse and leaves 0.
				int nwinterval = 0;
				var nwintervalCfg = MainApp.Configuration.AppSettings["nightwatchinterval"];
				if (!String.IsNullOrEmpty(nwintervalCfg))
				{
					int.TryParse(nwintervalCfg, out nwinterval);
				}
				if (nwinterval > 0)
				{
					NightWatch.Start(nwinterval);
				}
			}
		}

		[STAThread]
		[LoaderOptimizationAttribute(LoaderOptimization.MultiDomainHost)]
		public static void Main(string[] args)
		{
			bool createdNew;

			// createdNew is false when the mutex already existed, meaning another copy holds
			// it.
			var instanceMutex = new System.Threading.Mutex(false, MUTEX_MOBILESMARTS, out createdNew);
			// A second copy exits without any message.
			if (!createdNew)
			{
				return;
			}
			try
			{
				ProgramStart(args);
			}
			finally
			{
				// Because the mutex is closed only after ProgramStart returns, it stays held for
				// the whole run.
				instanceMutex.Close();
			}
		}


		[STAThread]
		private static void Main2(string[] args)
		{
			string startupPath = Application.StartupPath;

			// LR must be initialised before CheckRDPCopies, which shows localised messages.
			LR.Initialize(Path.Combine(startupPath, "lang.txt"));


			if (CheckRDPCopies() == false)
			{
				return;
			}
			Arguments = args;

			Version platformVer = Environment.Version;
			if (platformVer.Major < 2 && platformVer.Minor < 0)
			{
				System.Windows.Forms.MessageBox.Show(LR.Get("Не установлен .NET Compact Framework 2.0 SP2."));
				return;
			}

			// Accepts /id in any letter case, followed by a value with surrounding quotes and
			// spaces stripped; for example, /id "A1" gives A1. A trailing /id with no value ends
			// the scan, and a later /id overrides an earlier one.
			for (int ia = 0; ia < args.Length; ia++)
			{
				if (!String.IsNullOrEmpty(args[ia]))
				{
					String argLower = args[ia].ToLower();

					if (argLower == "/id")
					{
						if (ia == args.Length - 1)
						{
							break;
						}
						MainApp.ArgumentsAppInstanceId = args[ia + 1].Trim('\"', '\'', ' ');
					}
				}
			}
			// After a user change, a non-empty domain id from MultiUserManager overrides the /id
			// argument.
			if (MultiUserManager.ChangedUser)
			{
				string domAppId = MultiUserManager.DomainAppId;
				if (!String.IsNullOrEmpty(domAppId))
				{
					MainApp.ArgumentsAppInstanceId = domAppId;
				}
			}

			try
			{
				AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
				
				BaseForm mform = new BaseForm();


				Application.Run(mform);


			}
			finally
			{
				Cursor.Current = Cursors.Default;
				// Only the main AppDomain saves configuration and stops NightWatch, so other
				// domains ending does not do this.
				if (MultiUserManager.MainDomain.Id == AppDomain.CurrentDomain.Id)
				{
					MainApp.Configuration.SaveDocument();
					NightWatch.Stop();
				}
				DisposeAll();
			}
		}

		private static bool CheckRDPCopies()
		{
			if (SystemInformation.TerminalServerSession == false)
			{
				return true;
			}
			// In a terminal-server session, any other process whose name or window title matches,
			// ignoring case, blocks startup, and its session's user is named when it can be read.
			Process[] allProcesses = Process.GetProcesses();
			// It only keeps this process from matching itself.
			int currentProcessId = Process.GetCurrentProcess().Id;
			foreach (var p in allProcesses)
			{
				if (p.Id != currentProcessId)
				{
					if (p.ProcessName.ToLower() == "mobilesmarts" ||
						p.MainWindowTitle.ToLower() == "mobile smarts pc")
					{
						string runningUserName = "";
						// Any failure while reading the user name is swallowed, which leaves the
						// name empty so the generic message is shown.
						try
						{
							System.IntPtr hServer = OpenServer("");
							if (hServer != IntPtr.Zero)
							{
								IntPtr ptrSessionUserName = IntPtr.Zero;
								uint sessionUserNameLength = 0;
								WTSQuerySessionInformation(hServer, p.SessionId, Start.WTS_INFO_CLASS.WTSUserName, out ptrSessionUserName, out sessionUserNameLength);
								runningUserName = Marshal.PtrToStringAnsi(ptrSessionUserName);
								WTSFreeMemory(ptrSessionUserName);
							}
							CloseServer(hServer);
						}
						catch { }
						if (String.IsNullOrEmpty(runningUserName))
						{
							MessageBox.Show(LR.Get("Клиент Mobile SMARTS для ПК уже запущен под другим пользователем удаленного рабочего стола! Запуск нескольких копий приложения в таком случае невозможен!"), "", MessageBoxButtons.OK, MessageBoxIcon.Error);
						}
						else
						{
							MessageBox.Show(string.Format(LR.Get("Клиент Mobile SMARTS для ПК уже запущен под пользователем {0} в другой сессии! Запуск нескольких копий приложения в таком случае невозможен!"), runningUserName), "", MessageBoxButtons.OK, MessageBoxIcon.Error);

						}
						return false;
					}
				}

			}
			return true;
		}

		public static System.IntPtr OpenServer(string Name)
		{
			return WTSOpenServer(Name);
		}


		public static void CloseServer(System.IntPtr ServerHandle)
		{
			WTSCloseServer(ServerHandle);
		}


		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Log.Write(string.Format(LR.Get("Необработанная ошибка ({0})"), e.ExceptionObject.GetType().FullName), e.ExceptionObject as Exception);
			if (e.IsTerminating)
			{
				Log.Write(LR.Get("Приложение остановлено."));
			}
			else
			{
				ActionsApplication currApp = ActionsApplication.Current;
				if (currApp != null)
				{
					if (currApp.Working)
					{
						// The stop runs on its own thread registered with NightWatch, so the
						// handler returns without waiting for it.
						Thread thrStopApp = new Thread(
							() =>
							{
								currApp.Stop(new ActionEventArgs("", ApplicationState.Startup));
							});
						NightWatch.AddThreadRef(thrStopApp);
						thrStopApp.Start();
					}
				}
			}

		}


		/// <summary>
		/// Each step has its own try, so a failure disposing devices still lets the connection
		/// manager be disposed.
		/// </summary>
		private static void DisposeAll()
		{
			try
			{
				Alnotor.Warehouse.CommonDevice.DisposeAll();
			}
			catch { }
			try
			{
				ConnectionManager.Dispose();
			}
			catch { }
		}


	}
}
