/*
 * Start page showing the 1C connection status and launching related tools and web pages. It gets a
 * OneCConnectionInfoObject from App, turns each of its PropertyChanged events into a refresh of
 * every form property, and starts its asynchronous initialization; the Refresh command replaces it
 * with a new object in the same way. Computed properties combine that object, App.AppDescription
 * and the file system for binding. Click handlers start installed platform components, open
 * configured or default links, or launch the 1C:Enterprise executable on the connected base with
 * its processing file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Diagnostics;

using Alnotor.Infrastructure;
using System.Linq;
using System.ComponentModel;

namespace Alnotor.MobileSMARTS.Desktop
{
    /// <summary>
    /// Interaction logic for StartForm.xaml
    /// </summary>
    public partial class StartForm : UserForm
    {
        /// <summary>
        /// Replaced by Refresh_Executed; the properties read only the current object.
        /// </summary>
        private OneCConnectionInfoObject infoObject;

        public StartForm()
        {
            InitializeComponent();

            infoObject = App.GetOneCConnectionInfo(true);
            // Subscribing before InitializeAsync lets changes raised during asynchronous
            // initialization reach the bindings.
            infoObject.PropertyChanged += infoObject_PropertyChanged;

            OnPropertyChanged("OneCInfo");
            OnPropertyChanged("OnlineCallsSupported");

            infoObject.InitializeAsync();
        }

        void infoObject_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // An empty property name tells WPF that every property on this form may have changed,
            // so all computed values are read again.
            OnPropertyChanged(""); //Refresh all
        }
        

        public bool OneCMode
        {
            get
            {
                return App.OneCMode;
            }
        }

        public bool XlsCsvMode
        {
            get
            {
                return App.XlsCsvMode;
            }
        }

        public OneCConnectionInfoObject OneCInfo
        {
            get
            {
                return infoObject;
            }
        }

        public bool OneCBaseOpeningAvaible
        {
            get
            {
                // Opening needs both a connected base and the processing file on disk; the path
                // here is looked up with a null base.
                if (infoObject == null || infoObject.Is1CBaseNotConnected)
                    return false;
                string processingPath = OneCConnectionInfoObject.GetProcessingFilePath(null, true);
                if (File.Exists(processingPath))
                    return true;
                return false;
            }
        }

        public string OneCFilesPath
        {
            get
            {
                // Folder under the instance folder; OneCFilesExists checks it and
                // OneCFileFolder_Click opens it.
                return Path.Combine(App.Instance.Folder, "Обработки 1С");
            }
        }

        public bool OneCFilesExists
        {
            get
            {
                return Directory.Exists(OneCFilesPath);
            }
        }

        public bool OnlineCallsSupported
        {
            get
            {
                // Only an explicit false in the description disables online calls; with no
                // description, support depends only on having a connection info object.
                if (App.AppDescription != null && !App.AppDescription.OnlineCallsSupported)
                    return false;
                if (infoObject == null)
                    return false;
                return true;
            }
        }

        public string AppLinkText
        {
            get
            {
                // Without a description or with an empty name a generic caption is used; otherwise
                // the application name is placed in quotes.
                if (App.AppDescription == null || string.IsNullOrEmpty(App.AppDescription.AppName))
                {
                    return "Страница продукта на сайте";
                }
                return string.Format("Страница «{0}» на сайте", App.AppDescription.AppName);
            }
        }

        private void Refresh_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Refresh is always enabled.
            e.CanExecute = true;
        }

        private void Refresh_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Same steps as the constructor: a new object, subscription, started initialization,
            // then a full refresh so bindings read the new object.
            infoObject = App.GetOneCConnectionInfo(true);
            infoObject.PropertyChanged += infoObject_PropertyChanged;
            infoObject.InitializeAsync();
            
            OnPropertyChanged(""); //Refresh all
        }

        private void Connect1C_Click(object sender, RoutedEventArgs e)
        {
            ConnectOneCSettingsForm window = new ConnectOneCSettingsForm();
            // The form is passed as the command parameter; opening it is left to whichever command
            // binding the Open command routes to.
            ApplicationCommands.Open.Execute(window, null);
        }

        private void MoreInfo_Click(object sender, RoutedEventArgs e)
        {
            AboutForm about = new AboutForm();
            ApplicationCommands.Open.Execute(about, null);
        }

        private void InstallDevice_Click(object sender, RoutedEventArgs e)
        {
            // Each Run call returns false when the component cannot be started, and the user then
            // gets a warning.
            if (!PlatformComponents.RunClientInstaller(App.Instance))
                MessageBox.Show("Программа установки клиента на ТСД не установлена!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void WinClient_Click(object sender, RoutedEventArgs e)
        {
            if (!PlatformComponents.RunWinClient(App.Instance))
                MessageBox.Show("Клиент Mobile SMARTS для ПК не установлен!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void AndroidClient_Click(object sender, RoutedEventArgs e)
        {
            App.OpenPage("http://www.vendor.example/downloads/MobileSMARTS.v3.apk", "");
        }

        private void LicManager_Click(object sender, RoutedEventArgs e)
        {
            if (!PlatformComponents.RunLicenseManager(App.Instance))
                MessageBox.Show("Менеджер лицензий не установлен!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void aboutLic_Click(object sender, RoutedEventArgs e)
        {
            // The link handlers prefer the link from AppDescription and fall back to a fixed
            // default address when it is absent or empty.
            if (App.AppDescription != null && !string.IsNullOrEmpty(App.AppDescription.AboutLicLink))
            {
                App.OpenPage(App.AppDescription.AboutLicLink, "");
                return;
            }
            App.OpenPage("http://vendor.example/support/Инструкция+по+получению+лицензии+для+Mobile+SMARTS+2008/", "");
        }

        private void Support_Click(object sender, RoutedEventArgs e)
        {
            if (App.AppDescription != null && !string.IsNullOrEmpty(App.AppDescription.AppSupportLink))
            {
                App.OpenPage(App.AppDescription.AppSupportLink, "");
                return;
            }
            App.OpenPage("http://vendor.example/support", "");
        }

        private void AppPage_Click(object sender, RoutedEventArgs e)
        {
            if (App.AppDescription != null && !string.IsNullOrEmpty(App.AppDescription.AppLink))
            {
                App.OpenPage(App.AppDescription.AppLink, "");
                return;
            }
            App.OpenPage("http://vendor.example", "");
        }

        private void Open1C_Click(object sender, RoutedEventArgs e)
        {
            // Returns without any message when there is no connection info or its connection
            // string is empty.
            if (infoObject == null)
                return;
            string conStr = infoObject.ConnectedBaseConString;
            if (string.IsNullOrEmpty(conStr))
                return;
            const string userName = "";
            const string password = "";

            List<OneCBase> bases = OneCBase.GetInstalledBases(true);
            // Bases are matched by path ignoring case and surrounding spaces, so " C:\Base "
            // matches "c:\base".
            OneCBase oneCBase = (from b in bases where b.Path.Trim().ToLower() == conStr.Trim().ToLower() select b).FirstOrDefault();
            if (oneCBase == null)
            {
                MessageBox.Show("База 1С, указанная в подключении не найдена на этом ПК. Возможно Вы удалили её в списке 1С, либо это база была настроена на другом компьютере.\r\n"
                            + @"Откройте нужную базу вручную и запустите обработку «Главная»!");
                return;
            }
            string processingFilePath = OneCConnectionInfoObject.GetProcessingFilePath(oneCBase, true);

            string executableFilePath = "";
            // Bases marked 8.1 use the executable of the current 8.1 platform; every other version
            // uses the common starter from Find1CEStartPath.
            if (oneCBase.OneCVersion == "8.1")
            {
                OneCInstance instance = OneCInstance.LoadCurrentPlatform(8, 1);
                if (instance != null)
                    executableFilePath = instance.Path;
            }
            else
                executableFilePath = OneCInstance.Find1CEStartPath();

            if (string.IsNullOrEmpty(executableFilePath))
            {
                MessageBox.Show("Автоматический поиск не нашел установленных версий «1С:Предприятия»!\r\n" +
                                @"Откройте нужную базу вручную и запустите обработку «Главная»!");
                return;
            }
            // For a file base at C:\Base this yields enterprise /f"C:\Base" /N"";/P""
            // /execute"<processing>" /c"<id>|<backup>", with /s instead of /f for server bases; /c
            // passes the instance Id and backup path joined by a pipe.
            ProcessStartInfo info = new ProcessStartInfo
            {
                FileName = executableFilePath,
                Arguments =
                    string.Format(
                        "enterprise {0}\"{1}\" /N\"{2}\";/P\"{3}\" /execute\"{4}\" /c\"{5}|{6}\"",
                        oneCBase.IsServer ? "/s" : "/f",
                        oneCBase.ConnectionString,
                        userName, password,
                        processingFilePath,
                        App.Instance.Id,
                        App.Instance.Folders.BackupPath)
            };
            // The process is started without waiting for it to exit.
            Process.Start(info);
        }

        private void OneCFileFolder_Click(object sender, RoutedEventArgs e)
        {
            // OpenPage is used for a local folder path as well as for web links.
            App.OpenPage(OneCFilesPath, "");
        }

        private void OpenXlsCsv_Click(object sender, RoutedEventArgs e)
        {
            if (!PlatformComponents.RunXlsCsvUtility(App.Instance))
                MessageBox.Show("Утилита Excel и CSV обмена не установлена!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
