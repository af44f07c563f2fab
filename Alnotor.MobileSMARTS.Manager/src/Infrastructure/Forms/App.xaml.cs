/*
 * Parses the command line into a case-insensitive name/value table that decides the startup mode,
 * keeps a single running copy when started without arguments, and installs process-wide hooks.
 * OnStartup works in a fixed order: the mutex check, log setup, argument parsing into the static
 * StartupInfo, then base.OnStartup, so anything reacting to the Startup event sees parsed
 * parameters. Two class handlers make every TextBox select its text on focus and move focus on
 * Enter. A fallback assembly resolver looks next to this assembly first, then in a Connectivity
 * folder under the platform install directory.
 */
namespace Alnotor.Infrastructure.Forms
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.IO;
    using System.Media;
    using System.Linq;
    using System.Diagnostics;
    using System.Reflection;
    using System.Threading;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        #region ManagerStartupType 
        public enum ManagerStartupType
        {
            /// <summary> Здесь есть 3 случая - 1) стартуем без параметров (просто запустили exe) 2) стартуем с параметром, переданным через аргумент командной строки 3)  (перезапустили программу из трея)
            /// Логика интуитивно понятна - есть параметр - обрабатываем - нет параметра отображаем список инстансов * </summary>
            Common,

            /// <summary> Создать приложение по переданному шаблону (Это может быть как стартап из файловой асоциации, так и "создать приложение" из меню MobileSMARTS) </summary>
            NewAppByTemplate,

            /// <summary> Спец. режим, когда нашим менеджером обновляем базы данных приложений. Грузим настройки и базу напрямую из файлов, не для проивзодственного использования! </summary>
            UpdateDBByTemplate
        }

        /// <summary>
        /// Holds the parsed startup parameters; every property reads the table through
        /// GetParameter, so a missing name reads as an empty string rather than null.
        /// </summary>
        public class ManagerStartupInfo
        {
            #region Command line parameters handling

            private const string PARAM_NAME_ACTION = "action";
            private const string PARAM_NAME_TEMPLATE_PATH = "tmplpath";
            private const string PARAM_NAME_NEWAPPMODE = "newappmode";
            private const string PARAM_INSTANCE_ID = "instanceid";
        	private const string PARAM_NAME_SILENTINSTALLTEMPLATE = "SilentInstallTemplate";
            private const string NEWAPPMODE_REMOTE_SERVER = "RemoteServer";

            /// <summary>
            /// Names match regardless of case, so "TmplPath=..." and "tmplpath=..." set the same
            /// entry, and a repeated name keeps the value set last.
            /// </summary>
            private Dictionary<string, string> _parameters = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

            public ManagerStartupType StartupType
            {
                get
                {
                    // An empty or unknown action makes Enum.Parse throw, which falls through to
                    // Common; matching ignores case, so "newappbytemplate" selects
                    // NewAppByTemplate.
                    string sActionValue = GetParameter(PARAM_NAME_ACTION);
                    try
                    {
                        object enumObj = Enum.Parse(typeof(ManagerStartupType), sActionValue, true);
                        if (enumObj == null)
                        {
                            return ManagerStartupType.Common;
                        }
                        return (ManagerStartupType)enumObj;
                    }
                    catch
                    {
                    }
                    return ManagerStartupType.Common;
                }
            }

            public string TemplatePath
            {
                get
                {
                    return GetParameter(PARAM_NAME_TEMPLATE_PATH);
                }
            }

            public bool HasNewAppMode
            {
                get { return !String.IsNullOrEmpty(GetParameter(PARAM_NAME_NEWAPPMODE)); }
            }

            public string InstanceId
            {
                get
                {
                    return GetParameter(PARAM_INSTANCE_ID);
                }
            }

            public AppInstanceMode NewAppMode
            {
                get
                {
                    string value = GetParameter(PARAM_NAME_NEWAPPMODE);
                    if (string.IsNullOrEmpty(value))
                        return AppInstanceMode.Server;
                    // "RemoteServer" maps to client-server mode here, and NewAppIsRemoteServer
                    // reports it separately.
                    if (String.Compare(NEWAPPMODE_REMOTE_SERVER, value, true) == 0)
                        return AppInstanceMode.Server;
                    // Unlike StartupType this parse is case-sensitive, so a value that differs
                    // from a member name only in case ends up as Server through the catch.
                    try
                    {
                        object enumObj = Enum.Parse(typeof(AppInstanceMode), value);
                        if (enumObj == null)
                            return AppInstanceMode.Server;
                        return (AppInstanceMode)enumObj;
                    }
                    catch
                    {
                        return AppInstanceMode.Server;
                    }
                }
            }
            
            /// <summary>
            /// Only the presence of the name counts: a bare "SilentInstallTemplate" argument,
            /// stored with an empty value, makes this true.
            /// </summary>
            public bool IsSilentInstallTemplate
        	{
        		get { return _parameters.ContainsKey(PARAM_NAME_SILENTINSTALLTEMPLATE); }
        	}

            public bool NewAppIsRemoteServer
            {
                get
                {
                    string value = GetParameter(PARAM_NAME_NEWAPPMODE);
                    if (string.IsNullOrEmpty(value))
                        return false;
                    if (String.Compare(NEWAPPMODE_REMOTE_SERVER, value, true) == 0)
                        return true;
                    return false;
                }
            }

            /// <summary>
            /// TryGetValue leaves retValue null when the name is absent, hence the explicit empty
            /// return; stored values are trimmed here on read rather than when set.
            /// </summary>
            public string GetParameter(string paramName, bool trimSpaces = true)
            {
                string retValue = "";
                if (_parameters.TryGetValue(paramName, out retValue) == false)
                {
                    return "";
                }
                return retValue.Trim();
            }

            public void SetParameter(string paramName, string paramValue)
            {
                _parameters[paramName] = paramValue;
            }

            /// <summary>
            /// Clearing first makes each call replace earlier parameters instead of merging with
            /// them.
            /// </summary>
            public void InitByArguments(string[] args)
            {
                _parameters.Clear();
                if (args == null)
                    return;
                if (args.Length <= 0)
                    return;
                string sFirstArg = args[0];
                int firstArgIndex = 0;

                // The file must exist and the extension comparison is case-sensitive. For args
                // {"C:\t\a.mstmpl", "instanceid=5"} the first sets action to NewAppByTemplate and
                // tmplpath to that path, then parsing starts at index 1 and adds instanceid=5; a
                // later "action=..." argument would overwrite the action set here.
                if (File.Exists(sFirstArg) && Path.GetExtension(sFirstArg) == ".mstmpl")
                {
                    SetParameter(PARAM_NAME_ACTION, ManagerStartupType.NewAppByTemplate.ToString());
                    SetParameter(PARAM_NAME_TEMPLATE_PATH, sFirstArg);

                    firstArgIndex = 1;
                }

                for (int argIndex = firstArgIndex; argIndex < args.Length; argIndex++)
                {
                    _processCommandLineArg(args[argIndex]);
                }
            }
            /// <summary>
            /// For "db=type=Access&amp;file=c.mdb" the split gives four pieces, and pieces 1 to 3
            /// are joined back with '=' into "type=Access&amp;file=c.mdb"; "flag" alone becomes
            /// flag with an empty value.
            /// </summary>
            private void _processCommandLineArg(string arg)
            {
                char[] trimChars = new char[] { '=' };
                // An argument without '=' becomes a name with an empty value, as does "name=".
                var nameValArr = arg.Split(trimChars);
                if (nameValArr == null || nameValArr.Length < 1)
                    return;
                string value = "";
                if (nameValArr.Length > 2)
                {
                    //пришлось заниматься удлинением так как базы имеют специфический формат тайп=микрософтАксесс&файл=c:\alfa.mdb
                    //поэтому такой кусок кода
                    value = string.Join("=", nameValArr, 1, nameValArr.Length - 1);
                }
                else if (nameValArr.Length == 2)
                {
                    value = nameValArr[1];
                }
                // Only the name is trimmed here; spaces around the value are removed later by
                // GetParameter.
                SetParameter(nameValArr[0].Trim(), value);
            }
            #endregion
        }
        #endregion

        /// <summary>
        /// Shared by the whole process and filled once by OnStartup; StartupInfo exposes this same
        /// object.
        /// </summary>
        private static ManagerStartupInfo _startupInfo = new ManagerStartupInfo();

        /// <summary>
        /// Kept in a static field so the named mutex stays referenced, and owned, while the process
        /// runs.
        /// </summary>
        private static Mutex mutex = null;

        public static ManagerStartupInfo StartupInfo
        {
            get { return _startupInfo; }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            #region check application instantiation and if so, just show it 
            bool createdNew;
            // Only an argument-free launch is limited to one copy; a launch with a template or
            // parameters always continues in its own process.
            if (e.Args == null || e.Args.Count() == 0)
            {
                // Any failure while creating the mutex is ignored and startup continues as if this
                // were the only copy.
                try
                {
                    // createdNew is false when another process already owns this name; this copy
                    // then broadcasts the registered WM_SHOWME message to all top-level windows
                    // and shuts down before any further startup work.
                    mutex = new Mutex(true, "{6823BC38-1D0A-4819-B722-B5407EC312AC}", out createdNew);
                    if (!createdNew)
                    {
                        NativeMethods.PostMessage(
                            (IntPtr)NativeMethods.HWND_BROADCAST,
                            NativeMethods.WM_SHOWME,
                            IntPtr.Zero,
                            IntPtr.Zero);
                        Application.Current.Shutdown(0);
                        return;
                    }
                }
                catch
                {
                    //ignore
                }
            }
            string sMStratupModeLogPath = FolderInfo.GetLogFilePath(FolderInfo.LevelType.User, FolderInfo.LogFunction.Application, "");
            Log.Initialize(sMStratupModeLogPath, false);
            _startupInfo.InitByArguments(e.Args);
            #endregion
            // base.OnStartup raises the Startup event, so it runs only after StartupInfo has been
            // filled.
            base.OnStartup(e);

            // Class handlers apply to every TextBox in the application, including ones created
            // later.
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.KeyDownEvent, new RoutedEventHandler(this.TextBox_KeyDown));
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.GotFocusEvent, new RoutedEventHandler(this.TextBox_GotFocus));
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            // Selecting everything on focus lets typing replace the whole value; class
            // registration on TextBox makes sender a TextBox here.
            textBox.SelectAll();
        }

        /// <summary>
        /// Enter acts like Tab for single-line text boxes, moving focus to the next control.
        /// </summary>
        private void TextBox_KeyDown(object sender, RoutedEventArgs e)
        {
            if (!(e is KeyEventArgs))
                return;
            KeyEventArgs eArgs = e as KeyEventArgs;
            if (eArgs.Key == Key.Return)
            {
                UIElement ue = e.OriginalSource as UIElement;
                TextBox tb = ue as TextBox;
                if (tb == null)
                    return;

                if (ue is System.Windows.Controls.DataGrid)//нажали Enter на гриде - значит не обрабатываем
                    return;
                // A text box with a DataGrid above it, as found by FindParent, is left alone so
                // the grid gets Enter.
                if (ue is FrameworkElement && (ue as FrameworkElement).FindParent<System.Windows.Controls.DataGrid>() != null)
                    return;
                // Text boxes that accept Return, or that wrap text with a visible vertical scroll
                // bar, count as multi-line and keep Enter.
                if (tb.AcceptsReturn || (tb.VerticalScrollBarVisibility == ScrollBarVisibility.Visible && tb.TextWrapping == TextWrapping.Wrap))
                    return;

                (sender as TextBox).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// Принудительно открываем указанную страницу в браузере по-умолчанию
        /// </summary>
        /// <param name="url"></param>
        public static void OpenPage(string url, string args = "")
        {
            try
            {
                ProcessStartInfo pi = null;
                // Paths ending in "exe" start directly with args; args is not used for anything
                // else.
                if (url.EndsWith("exe")) //запускается напрямую, не в браузере
                {
                    pi = new ProcessStartInfo(url, args);
                }
                else
                {
                    // For example C:\a b\x.pdf becomes "\"C:\a b\x.pdf\"", so explorer receives a
                    // path with spaces as one argument.
                    if (!url.StartsWith("http")) //явно не указан протокол - добавим - если просто передать путь к файлу, то explorer "откроет" его в менеджере
                    {
                        url = "\"" + url + "\"";
                    }

                    pi = new ProcessStartInfo("explorer.exe", url);
                }
                // Any failure to start is swallowed, and nothing is reported to the caller.
                Process.Start(pi);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called when a load in the domain fails; any exception from the lookup becomes null,
        /// which tells the runtime this handler could not supply the assembly.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                return ResolveAssembly(new AssemblyName(args.Name));
            }
            catch
            {
                return null;
            }
        }

        private static Assembly ResolveAssembly(AssemblyName assemblyName)
        {
            // CodeBase is a URI; GetDirectoryName turns it into a path beginning with file:\, and
            // removing that prefix leaves a local folder.
            var folder = Path.GetDirectoryName(typeof(App).Assembly.CodeBase);
            if (folder.StartsWith(@"file:\"))
                folder = folder.Substring(@"file:\".Length);
            // Only the simple name is used, so the version and culture of the request are not
            // checked.
            folder = Path.Combine(folder, assemblyName.Name + ".dll");
            Assembly ret = null;
            if (File.Exists(folder))
                ret =  Assembly.LoadFile(folder);
            else
            {
                // This second location is tried only when the first has no file; a
                // FileNotFoundException here is rethrown with a message naming the first
                // location's file and folder, which CurrentDomain_AssemblyResolve then turns into
                // null.
                try
                {
                    string connectivityDir = Path.Combine(FolderInfo.GetPlatformInstallDir(), "Connectivity");
                    string assemblyPath = Path.Combine(connectivityDir, assemblyName.Name + ".dll");
                    if (File.Exists(assemblyPath))
                        ret = Assembly.LoadFile(assemblyPath);
                }
                catch (FileNotFoundException)
                {
                    throw new Exception(String.Format("Не найден файл '{0}' в папке '{1}'.  Проверьте состав установки драйвера, возможно его придется переустановить.", Path.GetFileName(folder), Path.GetDirectoryName(folder)));
                }
                
            }
            // Null when neither location has the file.
            return ret;
        }

        internal class NativeMethods
        {
            public const int HWND_BROADCAST = 0xffff;

            [DllImport("user32")]
            public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

            [DllImport("user32")]
            public static extern int RegisterWindowMessage(string message);

            /// <summary>
            /// RegisterWindowMessage returns the same id in every process that registers the same
            /// string, so the message broadcast by a second copy has a number the first copy can
            /// also obtain.
            /// </summary>
            public static readonly int WM_SHOWME = RegisterWindowMessage("WM_SHOWME");
        }
    }
}
