/*
 * Runs a wizard that adds a MobileSMARTS base: step 0 is an intro, and on step 1 the user adds an
 * existing folder, creates a base from a template or connects to a base on a server. The window is
 * its own DataContext, and every change of State or FolderPath is broadcast for all properties, so
 * bindings re-read CanForward, which validates the choice and loads the application description
 * into currentAppDescr. The forward button then calls FinishCreating, which builds the instance
 * and its settings, lets the user edit them in SettingsWindow and installs them. After the window
 * closes the caller reads ResultAppInstance, ResultSettings and Tic, and null results mean nothing
 * was added.
 */
using Alnotor.Infrastructure;         //AppInstance, AppInstanceSettings
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.IO;
using System.Windows.Threading;
using System.Threading;

namespace Alnotor.Infrastructure.Forms
{
    /// <summary>
    /// Логика взаимодействия для AddNewWindow.xaml
    /// </summary>
    public partial class AddNewWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Raises PropertyChanged for one name; an empty name tells WPF that every property may
        /// have changed.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Source of the existing instances, the template list and unique instance names.
        /// </summary>
        AppsManager mgr = new AppsManager();
        /// <summary>
        /// Description of the application being added: loaded by CanForward for a folder, taken
        /// from SelectedTemplate, cleared for a remote connection; it feeds settings creation and
        /// SettingsWindow.
        /// </summary>
        AppDescription currentAppDescr;

        public AddNewWindow()
        {
            DataContext = this;
            this.InitializeComponent();
        }

        /// <summary>
        /// Результат выполнения
        /// </summary>
        public AppInstance ResultAppInstance { get; set; }
        /// <summary>
        /// Settings for ResultAppInstance; both are set only after SettingsWindow is confirmed and
        /// are reset to null when installation is refused or fails.
        /// </summary>
        public AppInstanceSettings ResultSettings { get; set; }

        string currentError = "";
        /// <summary>
        /// Error text shown to the user; set during validation and cleared on every state or folder
        /// change.
        /// </summary>
        public string CurrentError
        {
            get { return currentError; }
            set
            {
                currentError = value;
                OnPropertyChanged("CurrentError");
            }
        }

        public bool CanBack
        {
            get { return State != 0; }
        }

        public bool CanForward
        {
            get
            {
                // Step 0 has nothing to validate.
                if (IsState0) 
                    return true;

                if (ByFolder)
                {
                    // Validation for an existing folder: an empty path blocks without a message, a
                    // folder already used by an instance blocks with an error (compared
                    // case-insensitively, so 'D:\Bases\Shop' matches 'd:\bases\shop'), and the
                    // folder must hold a loadable application description.
                    if (string.IsNullOrEmpty(FolderPath))
                        return false;

                    AppInstance ai = mgr.GetAppInstances(true).Where(q => q.Folder.ToLower() == FolderPath.ToLower()).FirstOrDefault();
                    if (ai != null)
                    {
                        CurrentError = string.Format("Папка '{0}' уже подключена как база '{1}'.", FolderPath, ai.Name);
                        return false;
                    }

                    // A successful load leaves the description in currentAppDescr for
                    // FinishCreating and LoadSettingsOrCreateNew.
                    try
                    {
                        currentAppDescr = AppDescription.LoadFromFolder(FolderPath);
                        
                    }
                    catch (Exception ex)
                    {
                        // The inner exception's message is appended so that its cause also reaches
                        // the user.
                        string err = ex.Message;
                        if (ex.InnerException != null)
                            err += " " + ex.InnerException.Message;
                        CurrentError = err;
                        return false;
                    }
                    return true;
                }

                if(ByTemplate)
                {
                    if (SelectedTemplate == null)
                        return false;
                    return true;
                }

                // Remote connection or no option selected: no description is used, and moving on
                // is always allowed.
                currentAppDescr = null;
                return true;
            }
        }

        int state = 0;
        public int State
        {
            get { return state; }
            set
            {
                CurrentError = "";
                state = value;
                PropertiesChanged();
            }
        }

        public bool IsState0
        {
            get { return State == 0; }
        }

        public bool ByFolder
        {
            get
            {
                // The folder and template options count only on step 1, so radio state seen on
                // step 0 does not finish the wizard.
                if (State == 1)
                    return byFolderRadio.IsChecked == true;
                return false;
            }
        }

        public bool ByTemplate
        {
            get
            {
                if (State == 1)
                    return byTemplateRadio.IsChecked == true;
                return false;
            }
        }

        public bool ByRemoteConnection
        {
            get
            {
                // Unlike the other two options this does not check State, so a checked remote
                // radio lets forward_Click finish from any step.
                return remoteConnectionRadio.IsChecked == true;
            }
        }
        
        string folderPath = "";
        public string FolderPath
        {
            get { return folderPath; }
            set
            {
                if (folderPath != value)
                {
                    folderPath = value;
                    PropertiesChanged();
                }
            }
        }

        List<AppDescriptionTemplateReference> appTemplates;
        public List<AppDescriptionTemplateReference> AppTemplates
        {
            get
            {
                // The template list is fetched once and cached; the first template is preselected
                // if none is chosen, which also sets currentAppDescr through SelectedTemplate.
                if(appTemplates == null)
                    appTemplates = mgr.GetAppTemplateList();

                if (appTemplates.Count > 0 && SelectedTemplate == null)
                    SelectedTemplate = appTemplates[0];

                return appTemplates;
            }
        }

        AppDescriptionTemplateReference selectedTemplate;
        public AppDescriptionTemplateReference SelectedTemplate
        {
            get { return selectedTemplate; }
            set
            {
                // Selecting the same template again does nothing; a different one replaces
                // currentAppDescr with that template's description.
                if (selectedTemplate == value)
                    return;

                selectedTemplate = value;
                currentAppDescr = selectedTemplate.AppDescription;
                OnPropertyChanged("SelectedTemplate");
            }
        }

        /// <summary>
        /// Clears the error first and then notifies with an empty name, so every binding re-reads;
        /// CanForward may set a new error during that re-read.
        /// </summary>
        void PropertiesChanged()
        {
            CurrentError = "";
            OnPropertyChanged("");
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void forward_Click(object sender, RoutedEventArgs e)
        {
            // The same validation that drives the button runs again here, refreshing
            // currentAppDescr just before finishing.
            if (!CanForward)
                return;

            // Any chosen option finishes the wizard at once; otherwise, as on step 0, the wizard
            // moves to the next step.
            if (ByRemoteConnection || ByFolder || ByTemplate)
            {
                FinishCreating();
                return;
            }

            State = state + 1;
        }

        /// <summary>
        /// Callbacks returned by a template install; set only by InstallByTemplate and cleared when
        /// the template refuses the install.
        /// </summary>
        public TemplateInstallCallbacks Tic;

        private void FinishCreating()
        {
            AppInstance ai = null;
            AppInstanceSettings set = null;

            if (ByRemoteConnection)
                currentAppDescr = null;

            // A template supplies both the instance and its settings; the other modes build them
            // here.
            if (ByTemplate)
            {
                
                ai = AppInstance.CreateFromTemplate(mgr, SelectedTemplate, out set);
                
            }
            else
            {
                ai = new AppInstance();
                // Every new instance gets a fresh GUID as Id, which the folder fallback below also
                // uses.
                ai.Id = Guid.NewGuid().ToString();
                if (currentAppDescr != null)
                {
                    ai.AppId = currentAppDescr.AppId;
                    ai.Name = mgr.GenerateUniqueAppInstanceName(currentAppDescr.AppName);

                    //Если директория с таким именем уже существует, то смысла задавать его для Folder нет
                    string probalyFolder = Path.Combine(ai.Folders.PlatformDefaultBasesDir, ai.Name.CleanForFileName());
                    if (!Directory.Exists(probalyFolder))
                        ai.Folder = probalyFolder;
                }

                // A chosen folder overrides the default one and names the instance after its last
                // segment, e.g. 'D:\Bases\Shop' gives 'Shop', unless an instance with that name
                // already exists, in which case the name generated from the description stays.
                if (!string.IsNullOrEmpty(FolderPath))
                {
                    ai.Folder = FolderPath;
                    var oDInfo = new DirectoryInfo(FolderPath);
                    string oFolderName = oDInfo.Name;
                    if (!string.IsNullOrEmpty(oFolderName) && 
                        mgr.GetAppInstances(true).FindByName(oFolderName).Count == 0)
                    {
                        ai.Name = oFolderName;
                    }

                }
                else
                {
                    // No folder chosen: default to a directory named after the Id, again only if
                    // it does not exist yet.
                    string probalyFolder = Path.Combine(ai.Folders.PlatformDefaultBasesDir, ai.Id.CleanForFileName());
                    if (!Directory.Exists(probalyFolder))
                        ai.Folder = probalyFolder;
                }

                if (string.IsNullOrEmpty(ai.Name))//если имя все таки не задано, то зададим от балды
                {
                    if(ByRemoteConnection)
                        ai.Name = mgr.GenerateUniqueAppInstanceName("Новое удаленное подключение");
                    else
                        ai.Name = mgr.GenerateUniqueAppInstanceName("Новая база"); 
                }

                //Загрузим настройки
                set = LoadSettingsOrCreateNew();
            }

            // Null means the settings could not be loaded; CurrentError already holds the reason
            // and the wizard stays open.
            if (set == null)
                return;

            if (set.ServerSettings != null)
            {
                set.ServerSettings.ValidateServersPorts();
            }

            // The wizard hides while SettingsWindow edits the instance (its DataContext) and the
            // settings, and reappears if that dialog is cancelled.
            Visibility = Visibility.Hidden;
            var sw = new SettingsWindow();

            sw.AppDescr = currentAppDescr;
            // Folder editing in SettingsWindow is enabled only for template and remote modes.
            if (ByTemplate || ByRemoteConnection)
                sw.AllowEditFolder();

            sw.DataContext = ai;
            sw.Settings = set;

            if (sw.ShowDialog() == true)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                }));

                System.Threading.Thread.Sleep(100);

                // Results are set before installation, so the branches below only need to null
                // them on refusal or failure.
                ResultAppInstance = ai;
                ResultSettings = set;

                //Создаем папку для инстанса 
                if (!Directory.Exists(ResultAppInstance.Folder))
                    Directory.CreateDirectory(ResultAppInstance.Folder);

                // The template install runs with a progress form on its own thread; a false result
                // means the template's rules refused it, so the results and Tic are cleared.
                if (ByTemplate)
                {
                    ProgressForm.OpenInThread();

                    bool installed = SelectedTemplate.InstallByTemplate(ai, set, ProgressForm.InstallationProcessCallBack, out Tic);
                    if (!installed)
                    {
                        Tic = null;
                        ProgressForm.CloseInThread();
                        MessageBox.Show("Установка отменена правилами шаблона.\r\n" +
                            "Подробнее см. в логе",
                            "Установка базы MobileSMARTS",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        ResultAppInstance = null;
                        ResultSettings = null;
                    }
                    ProgressForm.CloseInThread();
                }
                else if (ByFolder)
                {
                    // The description is reread from the instance folder, and the appTemplates
                    // field filled by the AppTemplates getter is searched; only the first template
                    // with the same AppId and AppVersion is used, and if none matches nothing is
                    // installed and the results stay set.
                    AppDescription appDescr = AppDescription.LoadFromFolder(ai.Folder);

                    foreach (AppDescriptionTemplateReference tmpl in appTemplates)
                    {

                        if ((tmpl.AppDescription.AppId != ai.AppId) || (tmpl.AppDescription.AppVersion != appDescr.AppVersion))
                            continue;
                        if (AppInstance.InstallByFolder(ai, set, tmpl) == false)
                        {
                            Mouse.OverrideCursor = null;

                            MessageBox.Show("Добавление отменено правилами шаблона.\r\n" +
                            "Подробнее см. в логе",
                            "Добавление базы MobileSMARTS",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                            ResultAppInstance = null;
                            ResultSettings = null;
                            break;
                        }
                        else
                            break;
                    }
                }
                else if (ByRemoteConnection)
                {
                    try
                    {
                        // The server is asked for the instance by ServerAppInstanceId and then for
                        // its description file; a missing file throws, and any exception is
                        // logged, shown and clears the results.
                        var msService = ManagerService.CreateManagerService(set.MSServerAddress);
                        string serverAppInstance = msService.GetServerAppInstanceById(set.ServerAppInstanceId);
                        AppInstanceInfo aii = AppInstanceInfo.Deserialize(serverAppInstance);
                        AppDescription appDescr = null;
                        byte[] appDescription = msService.GetServerAppDescriptionFileById(aii.Id);
                        if(appDescription != null)
                            using (MemoryStream stream = new MemoryStream(appDescription))
                            {
                                appDescr = AppDescription.LoadFromStream(stream);
                            }

                        if(appDescr == null)
                            throw new Exception("Не удалось загрузить AppDescription с сервера");

                        // Templates are matched on the server's AppId and the server description's
                        // version, first match only, as in the folder branch.
                        foreach (AppDescriptionTemplateReference tmpl in appTemplates)
                        {
                            if ((tmpl.AppDescription.AppId != aii.AppId) || (tmpl.AppDescription.AppVersion != appDescr.AppVersion))
                                continue;
                            if (AppInstance.InstallByRemoteConnection(ai, set, tmpl) == false)
                            {
                                Mouse.OverrideCursor = null;

                                MessageBox.Show("Подключение отменено правилами шаблона.\r\n" +
                                "Подробнее см. в логе",
                                "Подключение базы MobileSMARTS",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                                ResultAppInstance = null;
                                ResultSettings = null;
                                break;
                            }
                            else
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Mouse.OverrideCursor = null;
                        Alnotor.Log.Write("AddNewWindow::FinishCreating: Get AppInstanceInfo failed", ex);
                        MessageBox.Show("Не удалось подключиться к базе на сервере.\r\n" + ex.Message,
                        "Подключение базы MobileSMARTS",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                        ResultAppInstance = null;
                        ResultSettings = null;
                    }
                }
                
                // Reached on every outcome after confirmation, so the cursor is restored and the
                // window closes.
                Mouse.OverrideCursor = null;
                Close();
            }
            else
            {
                Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Settings by mode: folder reads settings.xml from FolderPath, creates local-database
        /// settings if it is absent, and returns null with CurrentError set if the file cannot be
        /// read; a template uses its default settings or new local ones; a remote connection gets
        /// new remote settings.
        /// </summary>
        private AppInstanceSettings LoadSettingsOrCreateNew()
        {
            if (ByFolder)
            {
                string settPath = Path.Combine(FolderPath, "settings.xml");
                if (!File.Exists(settPath))
                    return AppInstanceSettings.CreateNewForLocalDB(currentAppDescr);

                try
                {
                    return AppInstanceSettings.LoadSettings(settPath);
                }
                catch (System.Exception ex)
                {
                    CurrentError = ex.Message;
                    return null;
                }
            }

            if (ByTemplate)
            {
                AppInstanceSettings ainset = SelectedTemplate.DefaultSettings;
                if (ainset == null)
                {
                    ainset = AppInstanceSettings.CreateNewForLocalDB(currentAppDescr);
                }

                return ainset;
            }

            if (ByRemoteConnection)
            {
                return AppInstanceSettings.CreateNewForRemoteConnection();
            }

            // Fallback when no option is chosen: empty settings.
            return new AppInstanceSettings();
        }

        private void back_Click(object sender, RoutedEventArgs e)
        {
            State = state - 1;
        }

        /// <summary>
        /// Выбрать папку
        /// </summary>
        private void folderSelect_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.SelectedPath = FolderPath;

            // Dialog failures are ignored and its result is not checked; a cancelled dialog keeps
            // the path it was given, so FolderPath stays as it was.
            try { dlg.ShowDialog(); }
            catch { }

            if (!string.IsNullOrEmpty(dlg.SelectedPath))
                FolderPath = dlg.SelectedPath;
        }

        private void tb_Keydown(object sender, KeyEventArgs e)
        {
            if (!(sender is TextBox))
                return;

            // Enter pushes the typed text to the bound property at once, so validation and buttons
            // update without the box losing focus.
            if (e.Key == Key.Return)
            {
                BindingExpression b = (sender as TextBox).GetBindingExpression(TextBox.TextProperty);
                if (b != null)
                    b.UpdateSource();
            }
        }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Возникает при изменении свойства
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
