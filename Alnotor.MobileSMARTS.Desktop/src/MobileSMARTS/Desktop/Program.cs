/*
 * Acts as the static hub of the WPF desktop client. Main reads an optional /id argument, resolves
 * the application instance through Instance, and only then creates and runs the App. Most other
 * members are lazily cached values derived from Instance: description, settings, resources, users,
 * groups and environment. They yield nothing until Instance resolves, and a failed load leaves the
 * cache null so the next read tries again. OnStartup may show a start wizard before the main
 * window and installs handlers for every TextBox. RefreshData and Refresh drop caches, and
 * CommonData keeps a second, independent environment cache.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alnotor.Warehouse;
using Alnotor.Infrastructure;
using System.Windows.Threading;

namespace Alnotor.MobileSMARTS.Desktop
{
    public class App : Application
    {
        #region User Interface

        /// <summary>
        /// Set by Main from the /id argument before Instance is first read; SearchAppInstance
        /// prefers the instance with this id.
        /// </summary>
        public static string ArgumentsAppInstanceId { get; set; }

        /// <summary>
        /// Resolved on first read via SearchAppInstance. A null result is not cached, so each later
        /// read searches again and may show the selection dialog again. The setter replaces the
        /// instance but leaves caches such as AppSettings and AppDescription that were built from
        /// the old one.
        /// </summary>
        public static AppInstance Instance
        {
            get
            {
                if (instance == null)
                    instance = SearchAppInstance();

                return instance;
            }
            set
            {
                instance = value;
            }
        }

        private static AppInstance instance = null;

        /// <summary>
        /// Order of choice: the instance matching ArgumentsAppInstanceId; otherwise, when no id was
        /// given and exactly one instance exists, that one; otherwise the instance whose folder
        /// matches the executable's directory; otherwise the user picks in AppSelectForm, and
        /// cancelling gives null. An id that matches nothing skips the single-instance rule and
        /// goes straight to the folder match. Any exception is logged and yields null.
        /// </summary>
        private static AppInstance SearchAppInstance()
        {
            try
            {
                AppsManager apm = new AppsManager();
                AppInstanceCollection instances = apm.GetAppInstances(true);
                if (!string.IsNullOrEmpty(ArgumentsAppInstanceId))
                {
                    AppInstance iByID = instances.FindById(ArgumentsAppInstanceId);
                    if (iByID != null)
                        return iByID;
                }
                else if (instances.Count == 1) //если нет параметров запуска, а баз только одна, то выбираем её.
                    return instances[0];
                // Fetches the instance list again rather than reusing instances.
                AppInstance i = apm.GetAppInstances(true).FindByFolder(App.BaseDirectory, true);
                if (i != null)
                    return i;
                else
                {
                    AppSelectForm asForm = new AppSelectForm();
                    if (asForm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        return asForm.SelectedAppInstance;
                    else
                        return null;
                }
            }
            catch (Exception ex)
            {
                Log.Write("Поиск базы Mobile SMARTS", ex);
                return null;
            }
        }


        public static string BaseDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>
        /// Cached after the first successful load. If Instance is null or GetAppDescription throws,
        /// the error is swallowed, null is returned, and the next read tries again.
        /// </summary>
        public static AppDescription AppDescription
        {
            get
            {
                if (appDescr != null)
                    return appDescr;
                if (Instance == null)
                    return null;
                try
                {
                    appDescr = Instance.GetAppDescription();
                }
                catch
                {
                }
                return appDescr;
            }
        }

        public static string AppDescriptionText
        {
            get
            {
                return GetAppDescription(true);
            }
        }

        public static string AppDescriptionShortText
        {
            get { return GetAppDescription(false); }
        }

        public static string AppInstanceText
        {
            get
            {
                return GetInstanceDescription(false);
            }
        }

        /// <summary>
        /// With a description named Stock at version 2.1 this gives "Stock, v.2.1", or just "Stock"
        /// without the version. With no description it gives a fixed placeholder text.
        /// </summary>
        public static string GetAppDescription(bool withVersion)
        {
            if (AppDescription == null)
                return "Неизвестное приложение";
            if (withVersion)
                return string.Format("{0}, v.{1}", AppDescription.AppName, AppDescription.AppVersion);
            else return string.Format("{0}", AppDescription.AppName);
        }

        /// <summary>
        /// Without withVersion only the instance name is shown; the version suffix is added only
        /// when a description is also available.
        /// </summary>
        public static string GetInstanceDescription(bool withVersion)
        {
            if (Instance == null)
                return "Неизвестная база";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendFormat("База данных «{0}»", Instance.Name);
            if (withVersion)
                if (AppDescription != null)
                    sb.AppendFormat(", v. {0}", AppDescription.AppVersion);
            return sb.ToString();
        }

        private static AppDescription appDescr = null;

        /// <summary>
        /// Taking lockAppSetingsObj means concurrent first reads call GetSettings only once.
        /// Returns null while no instance is resolved, and exceptions from GetSettings reach the
        /// caller. Refresh clears the cached value without taking the lock.
        /// </summary>
        public static AppInstanceSettings AppSettings
        {
            get
            {
                lock (lockAppSetingsObj)
                {
                    if (appSettings != null)
                        return appSettings;
                    if (Instance == null)
                        return null;
                    appSettings = Instance.GetSettings();
                    return appSettings;
                }
            }
        }

        private static AppInstanceSettings appSettings = null;
        private static object lockAppSetingsObj = new object();

        private static OneCConnectionInfoObject oneCConInfoObject = null;

        /// <summary>
        /// Returns the cached object unless withUpdate is set. With it, the settings cache is
        /// dropped first, so the new object is built from freshly loaded settings. AppSettings may
        /// be null here when no instance is resolved.
        /// </summary>
        public static OneCConnectionInfoObject GetOneCConnectionInfo(bool withUpdate)
        {
            if (oneCConInfoObject != null && !withUpdate)
            { return oneCConInfoObject; }
            if (withUpdate)
            { Refresh(true); }
            oneCConInfoObject = new OneCConnectionInfoObject(AppSettings);
            return oneCConInfoObject;
        }

        static DateTime lastRefresh = DateTime.MinValue;

        /// <summary>
        /// Drops the cached settings when soft is false or when more than 3000 ms have passed since
        /// lastRefresh; the next AppSettings read reloads them. The 1C connection object and the
        /// other caches are not cleared.
        /// </summary>
        public static void Refresh(bool soft = true)
        {
            if (!soft || ((DateTime.Now - lastRefresh).TotalMilliseconds > 3000))
            {
                appSettings = null;
            }
        }

        public static string Get1CBaseFolder()
        {
            // Throws if Instance is null; the subfolder name comes from
            // AdditionalBasesDefaultFolderName.
            return System.IO.Path.Combine(Instance.Folder, App.AdditionalBasesDefaultFolderName);
        }

        /// <summary>
        /// False only when no connection string is stored and the exchange type is exactly XlsCsv.
        /// Any other combination, and any error such as a null AppSettings, counts as 1C mode. With
        /// XlsCsv and a stored connection string, both this and XlsCsvMode are true.
        /// </summary>
        public static bool OneCMode
        {
            get
            {
                try
                {
                    string exchangeType = AppSettings.TryGetValue("ExchangeType", "") as string; //тип обмена
                    string conStr = AppSettings.TryGetValue("ПодключеннаяБазаСтрокаСоединения", "") as string; //строка подключения к базе
                    if (string.IsNullOrEmpty(conStr) && (exchangeType == "XlsCsv"))
                        return false;
                    return true;
                }
                catch
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Looks only at the exchange type; errors, including a null AppSettings, give false.
        /// </summary>
        public static bool XlsCsvMode //в этом случае непосредственного подключения нет, только обмен по CSV
        {
            get
            {
                try
                {
                    string exchangeType = AppSettings.TryGetValue("ExchangeType", "") as string; //тип обмена
                    if (exchangeType == "XlsCsv")
                        return true;
                }
                catch
                {
                }
                return false;
            }
        }

        #endregion

        #region Resources, Icons, appres.

        /// <summary>
        /// Created only when appres.resources exists in the instance folder;
        /// CreateFileBasedResourceManager with base name appres then reads that file. While the
        /// file is missing or Instance is null the value stays null and is re-checked on each read.
        /// </summary>
        public static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                try
                {
                    if (resourceManager == null)
                    {
                        if (Instance != null)
                        {
                            string resFilePath = System.IO.Path.Combine(Instance.Folder, "appres.resources");
                            if (File.Exists(resFilePath))
                                resourceManager = System.Resources.ResourceManager.CreateFileBasedResourceManager("appres", Instance.Folder, null);
                        }
                    }
                }
                catch
                {
                }
                return resourceManager;
            }
        }

        private static System.Resources.ResourceManager resourceManager = null;

        /// <summary>
        /// Null when there are no resources, no app entry, or the entry is not an Icon.
        /// </summary>
        public static Icon AppIcon
        {
            get
            {
                if (ResourceManager == null)
                    return null;
                try
                {
                    return ResourceManager.GetObject("app") as Icon;
                }
                catch (Exception ex)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Converts the System.Drawing logo into a WPF BitmapImage by encoding it as PNG into
        /// memory. A missing entry or any failure gives an empty BitmapImage rather than null.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapImage LogoImage
        {
            get
            {
                if (ResourceManager == null)
                    return new System.Windows.Media.Imaging.BitmapImage();
                try
                {
                    System.Drawing.Image img = ResourceManager.GetObject("logo") as System.Drawing.Image;
                    if (img == null)
                        return new System.Windows.Media.Imaging.BitmapImage();
                    MemoryStream stream = new MemoryStream();
                    img.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    // Save leaves the stream at its end; rewinding lets BitmapImage read the PNG
                    // from the start.
                    stream.Position = 0;

                    var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = stream;
                    bitmapImage.EndInit();
                    return bitmapImage;
                }
                catch (Exception ex)
                {
                    return new System.Windows.Media.Imaging.BitmapImage();
                }
            }
        }

        /// <summary>
        /// Same conversion as LogoImage, for the fulllogo entry.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapImage FullLogoImage
        {
            get
            {
                if (ResourceManager == null)
                    return new System.Windows.Media.Imaging.BitmapImage();
                try
                {
                    System.Drawing.Image img = ResourceManager.GetObject("fulllogo") as System.Drawing.Image;
                    if (img == null)
                        return new System.Windows.Media.Imaging.BitmapImage();
                    MemoryStream stream = new MemoryStream();
                    img.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    stream.Position = 0;

                    var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = stream;
                    bitmapImage.EndInit();
                    return bitmapImage;
                }
                catch (Exception ex)
                {
                    return new System.Windows.Media.Imaging.BitmapImage();
                }
            }
        }

        #endregion

        #region Web API Control

        /// <summary>
        /// An unknown description counts as supporting online calls.
        /// </summary>
        public static bool OnlineCallsSupportedByApp
        { get { return (AppDescription == null) || AppDescription.OnlineCallsSupported; } }

        /// <summary>
        /// True only when online calls are not supported and a non-empty versions link exists. With
        /// no description it is false, because OnlineCallsSupportedByApp is then true.
        /// </summary>
        public static bool VersionsLinkAvaible
        {
            get
            {
                return (!OnlineCallsSupportedByApp && (AppDescription != null) && (!string.IsNullOrEmpty(AppDescription.AppVersionsLink)));
            }
        }

        #endregion

        #region Open Web Pages

        /// <summary>
        /// A target ending in exe is started directly with args; anything else is handed to
        /// explorer.exe and args are ignored. Non-http targets are wrapped in quotes so a path with
        /// spaces stays one argument. Failures to start are swallowed.
        /// </summary>
        public static void OpenPage(string url, string args = "")
        {
            try
            {
                ProcessStartInfo psi = null;
                if (url.EndsWith("exe"))
                {
                    psi = new ProcessStartInfo(url, args);
                }
                else
                {
                    if (!url.StartsWith("http"))
                        url = "\"" + url + "\"";
                    psi = new ProcessStartInfo("explorer.exe", url);
                }
                Process.Start(psi);
            }
            catch
            {
            }
        }

        #endregion

        #region Warehouse Data [Users and Groups]

        private static UserGroupCollection groups = null;
        private static UserCollection users = null;

        /// <summary>
        /// Drops the users, groups and App environment caches so the next read reloads them; the
        /// CommonData cache is not touched.
        /// </summary>
        public static void RefreshData()
        {
            groups = null;
            users = null;
            env = null;
        }

        /// <summary>
        /// Groups and Users are both filled by GetUsers, so reading either one loads both.
        /// </summary>
        public static UserGroupCollection Groups
        {
            get
            {
                if (groups == null)
                    GetUsers();
                return groups;
            }
        }

        public static UserCollection Users
        {
            get
            {
                if (users == null)
                    GetUsers();
                return users;
            }
        }

        /// <summary>
        /// If GetUserGroups succeeds and GetUsers throws, groups stays filled while users stays
        /// null, so the next Users read reloads both. A null Instance throws here and is logged
        /// like any other failure.
        /// </summary>
        private static void GetUsers()
        {
            try
            {
                StorageConnector connector = new StorageConnector();
                connector.SelectCurrentApp(App.Instance.Id);
                groups = connector.GetUserGroups();
                users = connector.GetUsers();
            }
            catch (Exception ex)
            {
                Log.Write("Не удалось получить пользователей", ex);
            }
        }

        #endregion


        #region Warehouse Data [Environment, StockPlaces, DataIntegration]

        private static Alnotor.Warehouse.Environment env = null;

        public static Alnotor.Warehouse.Environment Environment
        {
            get
            {
                if (env == null)
                    GetEnv();
                return env;
            }
        }

        /// <summary>
        /// Null when the environment could not be loaded.
        /// </summary>
        public static WarehouseCollection Warehouses
        {
            get {
                if (Environment == null)
                {
                    return null;
                }
                return Environment.Warehouses;
            }
        }

        /// <summary>
        /// On failure env stays null and the error is logged, so Environment returns null and
        /// retries on its next read.
        /// </summary>
        private static void GetEnv()
        {
            try
            {
                StorageConnector connector = new StorageConnector();
                connector.SelectCurrentApp(App.Instance.Id);
                env = connector.GetEnvironment();
            }
            catch (Exception ex)
            {
                Log.Write("Не удалось получить конфигурацию", ex);
            }
        }

        #endregion

        /// <summary>
        /// Adds UserControl as an owner of Window.TitleProperty before any App object exists, so
        /// Title can be used on user controls.
        /// </summary>
        static App()
        {
            Window.TitleProperty.AddOwner(typeof(UserControl));
        }

        /// <summary>
        /// Logs only when Log is ready and clears any override cursor so a wait cursor does not
        /// stay stuck. Shows the message plus the first inner message, then marks the exception
        /// handled so the application keeps running.
        /// </summary>
        private static void app_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (Log.IsInitialized)
                Log.Write("Необработанная ошибка", e.Exception);
            Mouse.OverrideCursor = null;
            MessageBox.Show(string.Format("Неизвестная ошибка!\r\n{0}{1}", e.Exception.Message, (e.Exception.InnerException != null) ? "\r\n" + e.Exception.InnerException.Message : ""), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        }

        /// <summary>
        /// STAThread is needed for WPF and for the WinForms selection dialog that Instance may show
        /// before Run.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("ru-RU");
                // Only the first /id argument counts, matched case-insensitively. "/id 'abc'"
                // takes the next argument trimmed of spaces and quotes, giving abc. "/idabc" takes
                // the rest unchanged, so "/id=abc" gives =abc. A trailing "/id" with nothing after
                // it is ignored.
                for(int i = 0; i<args.Length; i++)
                {
                    if(!string.IsNullOrEmpty(args[i]))
                    {
                        if (args[i].ToLower() == "/id")
                        {
                            if (i == args.Length - 1)
                                break;
                            ArgumentsAppInstanceId = args[i + 1].Trim(' ', '"', '\'');
                            break;
                        }
                        if (args[i].ToLower().StartsWith("/id"))
                        {
                            ArgumentsAppInstanceId = args[i].Substring(3);
                            break;
                        }
                    }
                }
                // Instance is resolved before the App object exists, so any selection dialog runs
                // outside the WPF application.
                if (Instance == null)
                {
                    MessageBox.Show("Не указана база Mobile SMARTS, для которой запускается приложение!\r\nСкопируйте его в папку базы, или запускайте с параметром:\r\n/id идентификатор_приложения", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                App app = new App();
                // Attached before Run so UI-thread exceptions from the first window onward reach
                // the handler.
                app.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(app_DispatcherUnhandledException);
                app.Run();
            }
            catch (Exception ex)
            {
                Log.Write("Запуск приложения", ex);
                MessageBox.Show(string.Format("Не удалось запустить приложение!\r\n{0}", ex.Message), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The handlers apply to every TextBox in the process. The wizard is shown unless the local
        /// startWizard value is true. A missing instance or a non-bool value throws, which simply
        /// skips the wizard.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);           
            EventManager.RegisterClassHandler(typeof(TextBox), TextBox.KeyDownEvent, new RoutedEventHandler(TextBox_KeyDown));
            EventManager.RegisterClassHandler(typeof(TextBox), TextBox.GotFocusEvent, new RoutedEventHandler(TextBox_GotFocus));
            Object wizzardOff = null;
            try
            {
                var appSettings = Instance.GetSettings();
                wizzardOff = appSettings.LocalGetValue("startWizard");
                if (wizzardOff == null || !(bool)wizzardOff)
                {
                    // Explicit shutdown keeps the application alive when the wizard, the only
                    // window so far, closes. The mode switches to closing with the main window
                    // once that window exists.
                    App.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    StartWizard wdlg = new StartWizard();
                    wdlg.ShowDialog();
                }
            }
            catch
            { /* наш случай - нет базы, мастер недоступен */ }

            MainWindow main = new MainWindow();
            Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
            Application.Current.MainWindow = main;
            main.Show();
        }

        /// <summary>
        /// Selects the whole text whenever any TextBox gets focus.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            ((TextBox)sender).SelectAll();
        }

        /// <summary>
        /// Enter moves focus to the next control, except in text boxes that accept returns or that
        /// both wrap text and show a vertical scrollbar. Because &amp;&amp; binds tighter than ||,
        /// AcceptsReturn alone is enough to keep Enter in the box.
        /// </summary>
        private void TextBox_KeyDown(object sender, RoutedEventArgs e)
        {
            if (!(e is KeyEventArgs))
            {
                return;
            }
            KeyEventArgs ke = (KeyEventArgs)e;
            if (ke.Key == Key.Return || ke.Key == Key.Enter)
            {
                UIElement originalElement = e.OriginalSource as UIElement;
                TextBox textbox = originalElement as TextBox;
                if (textbox == null) return;

                if (textbox.AcceptsReturn || textbox.VerticalScrollBarVisibility == ScrollBarVisibility.Visible && textbox.TextWrapping == TextWrapping.Wrap)
                {
                    return; //it's multi-line         
                }

                (sender as TextBox).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// Mutable static, read by Get1CBaseFolder on every call.
        /// </summary>
        public static string AdditionalBasesDefaultFolderName = "Базы 1С";
    }

    /// <summary>
    /// Keeps an environment cache separate from App.Environment. As in App, failures here are
    /// logged.
    /// </summary>
    public class CommonData
    {
        private static Alnotor.Warehouse.Environment env = null;

        /// <summary>
        /// Reloads when nothing is cached or updateAnyway is set. If a reload fails, the old value
        /// stays cached but null is returned, so a later call without updateAnyway returns the
        /// older environment again.
        /// </summary>
        public static Alnotor.Warehouse.Environment GetEnv(bool updateAnyway)
        {
            try
            {
                if (env == null || updateAnyway)
                {
                    StorageConnector connector = new StorageConnector();
                    connector.SelectCurrentApp(App.Instance.Id);
                    env = connector.GetEnvironment();
                }
                return env;
            }
            catch (Exception ex)
            {
                Log.Write("Не удалось получить конфигурацию", ex);
                return null;
            }
        }

        public static void ReleaseEnv()
        {
            CommonData.env = null;
        }
    }
}
