/*
 * Lets the user edit how the application connects to a main 1C database and to an optional
 * additional base. Pending edits are held in the new* and custom* fields. Properties such as Login
 * and IsAdditionalBaseConnected return a pending value when one exists and otherwise fall back to
 * the OneCConnectionInfoObject. HasChanges and IsCorrectData decide whether the Close command may
 * run. On confirm, BeginSaveSettings writes the settings, then takes one of two paths. With a
 * newly chosen base, it launches the platform and a polling thread calls FinishMainBaseConfiguring
 * once the settings report a connection. Otherwise it goes straight to
 * RunAdditionalBaseConfiguring, which rewrites the server-events connector and may register and
 * start the additional base. OnPropertyChanged("") is used throughout to refresh every binding at
 * once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Alnotor.Infrastructure;
using Alnotor.Warehouse;
using Alnotor.Connectivity;
using Alnotor.Connectivity.OneC;
using Alnotor.Connectivity.OneC.V77;

namespace Alnotor.MobileSMARTS.Desktop
{
    public partial class ConnectOneCSettingsForm : UserForm
    {
        /// <summary>
        /// Used as the Id of the connector built in AddAdditionalBaseConnection and as the part
        /// before the colon in ProductNotFound. A connector already stored under this Id is removed
        /// before the new one is added.
        /// </summary>
        private const string OneCConnectorDefaultName = "MainConnection";
        /// <summary>
        /// Every connector built in AddAdditionalBaseConnection gets this user name and an empty
        /// password, whatever Login holds.
        /// </summary>
        private const string OneCConnectorDefaultUserName = "Администратор";

        /// <summary>
        /// Starts unsignalled and is Reset before each launch. CancelWaiting_Click signals it,
        /// which makes the polling thread's WaitOne(1000) return true and ends its loop without
        /// finishing.
        /// </summary>
        private System.Threading.ManualResetEvent cancelWaitingEvent = new System.Threading.ManualResetEvent(false);

        /// <summary>
        /// In wizard mode, the OK close is allowed without any changes, and cancelling a wait
        /// reloads the form instead of closing it.
        /// </summary>
        private bool wizard = false;
        /// <summary>
        /// Source of the stored values that every pending field overrides.
        /// RunAdditionalBaseConfiguring replaces it with a freshly initialized instance.
        /// </summary>
        private OneCConnectionInfoObject infoObject = null;
        /// <summary>
        /// A base picked in SelectBase_Click but not yet saved. Non-null means both "connected" and
        /// "has changes", and on save it triggers the launch path in BeginSaveSettings.
        /// </summary>
        private OneCBase newSelectedBase = null;
        /// <summary>
        /// Three states: null means no pending change; true or false is a pending value that
        /// differs from OneCInfo.IsAdditionBaseConnected.
        /// </summary>
        private bool? isAdditionalBaseConnected = null;
        /// <summary>
        /// Null means no pending edit. An empty string is kept as a real pending value, so clearing
        /// the field counts as a change.
        /// </summary>
        private string newLogin = null;
        private string newPassword = null;
        /// <summary>
        /// The platform process detected after the launcher exits. The polling thread checks
        /// HasExited on it, and each finish or failure path sets it back to null.
        /// </summary>
        private System.Diagnostics.Process oneCConfigProcess;
        private bool isWaitingOneCFinished = false;
        /// <summary>
        /// Combined with OR each time the options dialog is confirmed, so once true it stays true.
        /// Refresh does not clear it.
        /// </summary>
        private bool customAdditionalOptionsChanged = false;
        /// <summary>
        /// Null means the options were never loaded, and an empty string means automatic choice. In
        /// RunAdditionalBaseConfiguring a non-empty folder wins over server/reference, and the
        /// server path needs both customServer and customRef.
        /// </summary>
        private string customFolderBase;
        private string customServer;
        private string customRef;
        private string customHandlingName;

        public ConnectOneCSettingsForm()
        {
            InitializeComponent();
            // The argument differs from RunAdditionalBaseConfiguring, which passes true when it
            // reloads after saving.
            infoObject = App.GetOneCConnectionInfo(false);
            // Subscribing before InitializeAsync makes sure the completion notification reaches
            // the form and flips ShowWaitCircle off.
            infoObject.PropertyChanged += infoObject_PropertyChanged;
            // Raised before initialization so bindings pick up the object at once and
            // ShowWaitCircle reads its NotInitialized state.
            OnPropertyChanged("OneCInfo");
            infoObject.InitializeAsync();
        }

        protected override void OnLoaded(object sender, RoutedEventArgs e)
        {
            base.OnLoaded(sender, e);
            // Moves keyboard focus to the first focusable element of the form once it is loaded.
            this.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        public bool WizardMode
        {
            get { return wizard; }
            set
            {
                wizard = value;
                OnPropertyChanged("WizardMode");
            }
        }


        /// <summary>
        /// Many form properties derive from the info object (ShowWaitCircle, Login fallbacks,
        /// HasChanges), so any change in it re-evaluates every binding through the empty property
        /// name.
        /// </summary>
        void infoObject_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnPropertyChanged("");
        }

        /// <summary>
        /// Builds a fresh list from the app instance on every read, so each binding refresh queries
        /// the configurations again.
        /// </summary>
        public List<OneCConfiguration> AvaibleOneCConfigs
        {
            get
            {
                return OneCConfiguration.GetOneCConfigurations(App.Instance);
            }
        }

        /// <summary>
        /// Must be non-null for IsCorrectData. Its SettingsFile and MainFilePath feed
        /// CommitOneCConfiguration and the processing-file choice in RunOneCForConfig.
        /// </summary>
        public OneCConfiguration SelectedOneCConfig { get; set; }

        /// <summary>
        /// Показать круг ожидания, во время ожидания настроек подключения 
        /// </summary>
        public bool ShowWaitCircle
        {
            get
            {
                // No info object is treated as still loading, so the wait circle shows.
                if (OneCInfo == null) return true;
                return OneCInfo.NotInitialized;
            }
        }

        /// <summary>
        /// Показать различные настройки подключения к 1С
        /// </summary>
        public bool NeedShowSettings
        {
            get
            {
                if (OneCInfo == null) return false;
                // Settings stay hidden both before initialization and while the form waits for a
                // launched platform process.
                return OneCInfo.Initialized && !IsWaitingOneCFinished;
            }
        }

        public bool Is1CBaseConnected
        {
            get
            {
                // A pending selection counts as connected before it is saved, which lets
                // IsCorrectData pass right after picking a base.
                if (newSelectedBase != null) return true;

                if (infoObject != null && infoObject.Is1CBaseConnected) return true;
                return false;
            }
        }

        public string Connection1CInfo
        {
            get
            {
                // Shows the pending base's name, platform version and path in place of the stored
                // description until the form is saved or refreshed.
                if (newSelectedBase != null)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("Конфигурация: {0}", newSelectedBase.Name).AppendLine();
                    sb.AppendFormat("Версия 1С: {0}", newSelectedBase.OneCVersion).AppendLine();
                    sb.AppendFormat("Папка/Адрес базы: {0}", newSelectedBase.Path).AppendLine();
                    return sb.ToString();
                }

                if (infoObject != null)
                    return infoObject.Connection1CInfo;
                return "";
            }
        }

        public bool Is1CBaseNotConnected
        {
            get { return !Is1CBaseConnected; }
        }

        public OneCConnectionInfoObject OneCInfo
        {
            get { return infoObject; }
        }

        public bool IsAdditionalBaseConnected
        {
            get
            {
                // A pending override wins. With no override and no info object the result is
                // false.
                if (isAdditionalBaseConnected.HasValue)
                    return isAdditionalBaseConnected.Value;
                if (OneCInfo == null) return false;
                return OneCInfo.IsAdditionBaseConnected;
            }
            set
            {
                // Setting the stored value back clears the override. Example: stored true, the
                // user unchecks (false is kept), then checks again (null), and HasChanges drops
                // back unless other edits exist.
                if (OneCInfo != null && OneCInfo.IsAdditionBaseConnected == value)
                    isAdditionalBaseConnected = null;
                else
                    isAdditionalBaseConnected = value;
                OnPropertyChanged("IsAdditionalBaseConnected");
                // HasChanges is raised too because it reads the override through
                // AdditionalBaseHasChanges.
                OnPropertyChanged("HasChanges");
            }
        }

        public bool IsAdditionalBaseConnectionAvaible
        {
            get
            {
                // When the application does not support online calls, the additional base is
                // reported unavailable whatever the info object says.
                if (!OnlineCallsSupportedByApp || OneCInfo == null) return false;
                return OneCInfo.AdditionBaseConnectionAvaible;
            }
        }
        /// <summary>
        /// A missing application description is treated as supporting online calls.
        /// </summary>
        public bool OnlineCallsSupportedByApp { get { return App.AppDescription == null || App.AppDescription.OnlineCallsSupported; } }
        /// <summary>
        /// Shown only where online calls are unsupported and a link is set, the case in which
        /// IsAdditionalBaseConnectionAvaible is false.
        /// </summary>
        public bool VersionsLinkAvaible { get { return !OnlineCallsSupportedByApp && App.AppDescription != null && !string.IsNullOrEmpty(App.AppDescription.AppVersionsLink); } }

        public string Login
        {
            get
            {
                if (newLogin != null)
                    return newLogin;
                if (OneCInfo == null) return "";
                return OneCInfo.Login;
            }
            set
            {
                // Null or empty is stored as is, and a value equal to the stored login clears the
                // edit. Example: stored "Admin"; typing "" keeps "" pending (HasChanges true, and
                // IsCorrectData false if the additional base is on); typing "Admin" again resets
                // to null.
                if (string.IsNullOrEmpty(value) || OneCInfo == null)
                    newLogin = value;
                else if (value == OneCInfo.Login)
                    newLogin = null;
                else
                    newLogin = value;
                OnPropertyChanged("Login");
            }
        }

        public string Password
        {
            get
            {
                if (newPassword != null)
                    return newPassword;
                if (OneCInfo == null) return "";
                return OneCInfo.Password;
            }
            set
            {
                // Same rules as Login: an empty password is a pending change, and re-entering the
                // stored password cancels the edit.
                if (string.IsNullOrEmpty(value) || OneCInfo == null)
                    newPassword = value;
                else if (value == OneCInfo.Password)
                    newPassword = null;
                else
                    newPassword = value;
                OnPropertyChanged("Password");
            }
        }

        /// <summary>
        /// Checked in order: pending base, pending credentials, then additional-base edits. Without
        /// an info object only the first two can count.
        /// </summary>
        public bool HasChanges
        {
            get
            {
                if (newSelectedBase != null)
                    return true;
                if (newLogin != null || newPassword != null)
                    return true;
                if (OneCInfo == null)
                    return false;
                else
                    return AdditionalBaseHasChanges;
            }
        }

        /// <summary>
        /// A pending toggle counts even with no connector stored. Custom option edits count only
        /// when the stored info already has a connector.
        /// </summary>
        public bool AdditionalBaseHasChanges
        {
            get
            {
                if (OneCInfo == null) return false;
                if (isAdditionalBaseConnected.HasValue)
                    return true;
                if (OneCInfo.Connector == null) return false;
                return customAdditionalOptionsChanged;
            }
        }

        /// <summary>
        /// Login is required only when the additional base will be connected. A connected main base
        /// and a chosen configuration are always required.
        /// </summary>
        public bool IsCorrectData
        {
            get
            {
                if (IsAdditionalBaseConnected &&
                    string.IsNullOrEmpty(Login))
                    return false;
                if (!Is1CBaseConnected)
                    return false;
                if (SelectedOneCConfig == null)
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Opens the base picker pre-filled with the pending base, or else with the connected base
        /// rebuilt from its connection string and an empty name.
        /// </summary>
        private void SelectBase_Click(object sender, RoutedEventArgs e)
        {
            var win = new SelectOneCBaseForm();
            OneCBase selected = null;
            if (newSelectedBase != null)
                selected = newSelectedBase;
            else if (infoObject != null && infoObject.Initialized && infoObject.Is1CBaseConnected)
                selected = new OneCBase("", infoObject.ConnectedBaseConString) { OneCVersion = infoObject.ConnectedBase1CVer };

            win.SelectedBase = selected;

            bool? result = win.ShowDialog();
            // A cancelled or closed dialog leaves all pending state as it was.
            if (!result.HasValue || !result.Value)
                return;
            var s = win.SelectedBase;
            // Confirming the connected base again is no change: newSelectedBase stays null.
            if (!s.Equals(selected) || newSelectedBase != null)
                newSelectedBase = s;
            // Refreshes every binding, since connection info, HasChanges and IsCorrectData all
            // depend on newSelectedBase.
            OnPropertyChanged("");
        }

        /// <summary>
        /// A bool parameter true is the confirm close: in wizard mode it needs only correct data
        /// and no running wait, otherwise it also needs changes. A bool false is left unhandled. A
        /// null parameter is handled only when there are changes, and is disabled while waiting.
        /// Otherwise routing goes on to other handlers.
        /// </summary>
        private void Close_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (e.Parameter != null && e.Parameter is bool)
            {
                if ((bool)e.Parameter)
                {
                    if (WizardMode)
                    {
                        if (IsWaitingOneCFinished)
                            e.CanExecute = false;
                        else
                        {
                            // When data is incorrect, CanExecute is left as it arrived, while
                            // Handled still stops routing.
                            if (IsCorrectData)
                                e.CanExecute = true;
                        }
                        e.Handled = true;
                        return;
                    }
                    else
                    {
                        if (HasChanges && IsCorrectData)
                            e.CanExecute = true;
                        else
                            e.CanExecute = false;
                        e.Handled = true;
                        return;
                    }
                }
                return;
            }
            if (e.Parameter == null && HasChanges)
            {
                if (IsWaitingOneCFinished)
                    e.CanExecute = false;
                else
                    e.CanExecute = true;
                e.Handled = true;
            }
        }

        private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Incorrect data swallows the command, so neither closing nor saving happens.
            if (!IsCorrectData)
            {
                e.Handled = true;
                return;
            }

            if (e.Parameter == null)
            {
                // Yes falls through to saving below, No closes through the parent without saving,
                // and Cancel leaves the form open.
                var res = MessageBox.Show("Сохранить изменения?", "", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (res == MessageBoxResult.No)
                {
                    e.Handled = true;
                    ApplicationCommands.Close.Execute(null, Parent as IInputElement);
                    return;
                }
                else if (res == MessageBoxResult.Cancel)
                {
                    e.Handled = true;
                    return;
                }
            }
            else if (!(e.Parameter is bool) || (bool)e.Parameter == false)
            {
                // Runs Close with null on the parent, and execution still continues to the save or
                // finish below.
                ApplicationCommands.Close.Execute(null, Parent as IInputElement);
            }
            // Without changes, FullFinish closes right away with the confirm parameter.
            if (HasChanges)
            {
                BeginSaveSettings();
            }
            else
                FullFinish();
            e.Handled = true;
        }


        /// <summary>
        /// Reloads settings before editing so the saved copy starts from current values, then
        /// reloads again after saving so App.AppSettings reflects what was written. A new base goes
        /// on to the platform launch, where RunOneCForConfig blocks until the launcher exits.
        /// Otherwise the additional base is configured and the form closes. Any exception resets
        /// the wait state and cursor, shows the message, and closes with the confirm parameter.
        /// </summary>
        private void BeginSaveSettings()
        {
            try
            {
                App.Refresh(true);
                var newSettings = App.AppSettings;
                if (newSettings == null)
                    throw new Exception("Не удалось получить старые настройки базы Mobile SMARTS.");

                SetLoginPassword(newSettings);
                CommitOneCConfiguration(newSettings);
                App.Instance.SaveSettings(newSettings);

                App.Refresh(true);

                if (newSelectedBase != null)
                {
                    RunOneCForConfig();
                }
                else
                {
                    RunAdditionalBaseConfiguring();
                    FullFinish();
                }
            }
            catch (Exception ex)
            {
                oneCConfigProcess = null;
                IsWaitingOneCFinished = false;
                Mouse.OverrideCursor = null;
                MessageBox.Show(Application.Current.MainWindow, ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Error);
                ApplicationCommands.Close.Execute(true, Parent as IInputElement);
                return;
            }
        }

        /// <summary>
        /// Needs SelectedOneCConfig to be non-null, which Close_Executed guarantees through
        /// IsCorrectData. Nothing is done when SettingsFile is empty, even if MainFilePath is set.
        /// A missing source file is skipped silently, and an existing target is overwritten.
        /// </summary>
        private void CommitOneCConfiguration(AppInstanceSettings settings)
        {
            if (!string.IsNullOrEmpty(SelectedOneCConfig.SettingsFile))
            {
                string fromFolder = Path.Combine(App.Instance.Folder, "Обработки 1С");
                fromFolder = Path.Combine(fromFolder, "Настройки по-умолчанию");
                var from = Path.Combine(fromFolder, SelectedOneCConfig.SettingsFile);
                if (File.Exists(from))
                {
                    File.Copy(from, App.Instance.Folders.CustomSettingsDefaultsPath, true);
                }

                if (!string.IsNullOrEmpty(SelectedOneCConfig.MainFilePath))
                {
                    settings.SetValue("OneCProcessingFileName", SelectedOneCConfig.MainFilePath);
                }

            }
        }

        /// <summary>
        /// Writes only when login or password was edited. Both keys are then written from the Login
        /// and Password properties, so the unedited one is rewritten with its stored value. Any
        /// failure is rethrown wrapped in a save error.
        /// </summary>
        private void SetLoginPassword(AppInstanceSettings settings)
        {
            try
            {
                if (newLogin == null && newPassword == null)
                    return;
                if (settings == null)
                    throw new Exception("Не удалось получить старые настройки базы Mobile SMARTS.");

                settings.SetValue("ПользовательОсновнойБД", Login);
                settings.SetValue("ПарольПользователяОсновнойБД", Password);
            }
            catch (Exception ex)
            {
                throw new Exception("Не удалось сохранить настройки базы Mobile SMARTS.", ex);
            }
        }

        private bool RunOneCForConfig()
        {
            try
            {
                // Returns false without launching when no base is pending.
                if (newSelectedBase == null)
                {
                    return false;
                }

                // Clears a signal left by an earlier cancel, which would otherwise end the new
                // polling loop on its first wait.
                cancelWaitingEvent.Reset();

                // The polling thread treats a connection string different from this one as proof
                // that the new base connected.
                string oldOneCConString = "";
                if (infoObject != null && infoObject.Initialized)
                {
                    oldOneCConString = infoObject.ConnectedBaseConString;
                }

                string processingFilePath = "";
                // The configuration's processing file, under the application folder, is used only
                // if it exists on disk. Otherwise the lookup falls back to GetProcessingFilePath
                // for the selected base.
                if (SelectedOneCConfig != null &&
                   !string.IsNullOrEmpty(SelectedOneCConfig.MainFilePath))
                {
                    var fileName = Path.Combine(App.Instance.Folder, "Обработки 1С");
                    fileName = Path.Combine(fileName, SelectedOneCConfig.MainFilePath);
                    if (File.Exists(fileName))
                        processingFilePath = fileName;
                }

                if (string.IsNullOrEmpty(processingFilePath))
                    processingFilePath = OneCConnectionInfoObject.GetProcessingFilePath(newSelectedBase, false);

                if (string.IsNullOrEmpty(processingFilePath))
                    throw new Exception("Не выбрана обработка 1С!  Подключите базу 1С вручную, открыв в ней обработку обмена данными!");

                string onec1Path = "";
                // Version "8.1" uses the current 8.1 platform's executable. Any other version uses
                // the path returned by Find1CEStartPath.
                if (newSelectedBase.OneCVersion == "8.1")
                {
                    var inst = OneCInstance.LoadCurrentPlatform(8, 1);
                    if (inst != null)
                        onec1Path = inst.Path;
                }
                else
                {
                    onec1Path = OneCInstance.Find1CEStartPath();
                }

                if (string.IsNullOrEmpty(onec1Path))
                    throw new Exception("Автоматический поиск не нашел установленных версий «1С:Предприятия»!  Подключите базу 1С вручную, открыв в ней обработку обмена данными!");

                var inputParams = new System.Diagnostics.ProcessStartInfo();
                inputParams.FileName = onec1Path;
                // Server bases get /s and file bases get /f. Example for a file base: enterprise
                // /f"<connection>" /N"<login>";/P"<password>" /execute"<processing>" /c"<app
                // id>|<backup path>". Login and Password come from the properties, so pending
                // edits are used.
                inputParams.Arguments = string.Format("enterprise {0}\"{1}\" /N\"{2}\";/P\"{3}\" /execute\"{4}\" /c\"{5}|{6}\"",
                                                       newSelectedBase.IsServer ? "/s" : "/f",
                                                       newSelectedBase.ConnectionString,
                                                       Login,
                                                       Password,
                                                       processingFilePath,
                                                       App.Instance.Id,
                                                       App.Instance.Folders.BackupPath);

                // Takes a snapshot of processes whose name starts with "1c" so that the process
                // opened by the launcher can later be found by an Id absent from this list.
                var beforeProcs = System.Diagnostics.Process.GetProcesses().Where(i => i.ProcessName.StartsWith("1c")).ToList();

                var startedProcess = System.Diagnostics.Process.Start(inputParams);

                // Hides the settings and disables the confirm close until the wait ends or is
                // cancelled.
                IsWaitingOneCFinished = true;

                // Polls once a second until cancelled. It finishes when the settings hold a
                // non-empty connection string that differs from the old one, or when the detected
                // process has exited while some non-empty string is present, even an unchanged
                // one. It stops without finishing if the process exits with no string or HasExited
                // throws. Errors reading settings are ignored and polling continues.
                System.Threading.Thread thread = new System.Threading.Thread(() =>
                    {
                        bool isNeedFinish = false;
                        while (!cancelWaitingEvent.WaitOne(1000))
                        {
                            try
                            {
                                string newOneCConString = App.Instance.GetSettings().GetValue("ПодключеннаяБазаСтрокаСоединения") as string;
                                if (!string.IsNullOrEmpty(newOneCConString))
                                {
                                    if (newOneCConString != oldOneCConString)
                                    {
                                        isNeedFinish = true;
                                        break;
                                    }
                                }
                                try
                                {
                                    if (oneCConfigProcess != null && oneCConfigProcess.HasExited)
                                    {
                                        if (!string.IsNullOrEmpty(newOneCConString))
                                        {
                                            isNeedFinish = true;
                                            break;
                                        }
                                        isNeedFinish = false;
                                        break;
                                    }
                                }
                                catch
                                {
                                    isNeedFinish = false;
                                    break;
                                }
                            }
                            catch
                            { }
                        }
                        if (isNeedFinish)
                            Dispatcher.BeginInvoke(new System.Threading.ThreadStart(FinishMainBaseConfiguring), null);
                    });
                thread.Start();

                // Blocks the calling thread until the started process exits. The loop below then
                // looks for the process it opened.
                startedProcess.WaitForExit();

                // Up to ten tries, 500 ms apart. Each try reassigns the field, so if no new "1c"
                // process shows up it ends null, and the thread can then finish only through the
                // connection-string check.
                for (int q = 0; q < 10; q++)
                {
                    System.Threading.Thread.Sleep(500);
                    oneCConfigProcess = System.Diagnostics.Process.GetProcesses().
                            Where(i => i.ProcessName.StartsWith("1c") && beforeProcs.Find(x => x.Id == i.Id) == null)
                            .FirstOrDefault();
                    if (oneCConfigProcess != null)
                        break;
                }

                return true;
            }
            catch (Exception)
            {
                // Clears the wait state before rethrowing so BeginSaveSettings can report the
                // error on a usable form.
                oneCConfigProcess = null;
                IsWaitingOneCFinished = false;
                throw;
            }
        }

        void oneCConfigProcess_Exited(object sender, EventArgs e)
        {
            // Queues the same finish step on the UI dispatcher. CancelWaiting_Click detaches this
            // handler.
            Dispatcher.BeginInvoke(new System.Threading.ThreadStart(FinishMainBaseConfiguring), null);
        }

        private void FinishMainBaseConfiguring()
        {
            try
            {
                // Brings the main window back to the foreground after the external platform
                // window.
                Application.Current.MainWindow.Activate();
                IsWaitingOneCFinished = false;
                RunAdditionalBaseConfiguring();
                // Errors from the additional-base step are shown, but the form stays open because
                // FullFinish is skipped.
                FullFinish();
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                oneCConfigProcess = null;
                IsWaitingOneCFinished = false;
                MessageBox.Show(Application.Current.MainWindow, ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public bool IsWaitingOneCFinished
        {
            get { return isWaitingOneCFinished; }
            set
            {
                isWaitingOneCFinished = value;
                // The empty name refreshes everything that depends on waiting: NeedShowSettings,
                // the close CanExecute, and the wait UI.
                OnPropertyChanged("");
            }
        }

        private void CancelWaiting_Click(object sender, RoutedEventArgs e)
        {
            IsWaitingOneCFinished = false;
            // Signals the polling thread so it exits on its next wait without calling
            // FinishMainBaseConfiguring.
            cancelWaitingEvent.Set();
            if (oneCConfigProcess != null)
                oneCConfigProcess.Exited -= oneCConfigProcess_Exited;
            if (WizardMode)
            {
                // In wizard mode, pending edits are dropped and info reloads so the user stays on
                // the form.
                Refresh();
                return;
            }
            ApplicationCommands.Close.Execute(null, Parent as IInputElement);
        }

        private bool RunAdditionalBaseConfiguring()
        {
            // With no toggle change and no counted option change, nothing is touched and true is
            // returned.
            if (!AdditionalBaseHasChanges)
                return true;

            Mouse.OverrideCursor = Cursors.Wait;

            // Reloads connection info synchronously with the argument true, so the checks below
            // see the state after the main base was saved.
            infoObject = App.GetOneCConnectionInfo(true);
            infoObject.Initialize();

            if (OneCInfo != null && OneCInfo.AdditionBaseConnectionAvaible)
            {
                // IsAdditionalBaseConnected still returns the pending override here, because the
                // override field survives the reload.
                if (!IsAdditionalBaseConnected)
                {
                    try
                    {
                        RemoveAdditionalBaseConnection();
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Отключение онлайн режима", ex);
                    }
                }
                else
                {
                    if (infoObject.Is1CBaseNotConnected)
                        throw new Exception("Не возможно настраивать онлайн подключение пока основная база не была подключена.");

                    Base chosed = null;
                    bool isCustom = false;
                    // A custom folder beats a server/reference pair. Either way the version is the
                    // connected base's platform major.minor; for example, platform 8.3.10 gives
                    // "8.3", which AddAdditionalBaseConnection maps to its 8.3 connector.
                    if (!string.IsNullOrEmpty(customFolderBase))
                    {
                        chosed = new Base();
                        chosed.FolderName = customFolderBase;
                        chosed.HandlingName = customHandlingName;
                        chosed.Version = string.Format("{0}.{1}", OneCInfo.ConnectedBase1CVersion.Major, OneCInfo.ConnectedBase1CVersion.Minor);
                        isCustom = true;
                    }
                    else
                    if (!string.IsNullOrEmpty(customServer)
                        && !string.IsNullOrEmpty(customRef))
                    {
                        chosed = new Base();
                        chosed.FolderName = "";
                        chosed.Server = customServer;
                        chosed.Database = customRef;
                        chosed.HandlingName = customHandlingName;
                        chosed.Version = string.Format("{0}.{1}", OneCInfo.ConnectedBase1CVersion.Major, OneCInfo.ConnectedBase1CVersion.Minor);
                        isCustom = true;
                    }

                    if (chosed == null)
                    {
                        var basesXml = LoadAdditionalBasesXml();
                        if (basesXml == null || basesXml.Count == 0)
                            throw new Exception("Список bases.xml c дополнительными базами пуст, или неудачно загрузился.");
                        Version getAppVersion1C = new Version(0, 0);
                        Version getConnectedBaseVersion = new Version(infoObject.ConnectedBaseVer);
                        // Only the confirmed base's configuration name is lowercased, so the
                        // template must match in lower case. Example: name "Trade Management"
                        // matches template "trade" but not "Trade". Null bounds are open, so
                        // ConfMinVersion 10.3 with no maximum accepts configuration version 11.1.
                        var onlyAppAspectXmls = basesXml.Where(r =>
                            !string.IsNullOrEmpty(r.NameTemplate) &&
                            infoObject.ConnectedBaseConfName.ToLower().Contains(r.NameTemplate) &&
                            (r.ConfMinVersion == null || infoObject.ConnectedBaseVersion >= r.ConfMinVersion) &&
                            (r.ConfMaxVersion == null || infoObject.ConnectedBaseVersion <= r.ConfMaxVersion)
                            ).ToList();
                        // Narrows the list by platform range. Example: MinVersion 8.2 and
                        // MaxVersion 8.3.99 accept platform 8.3.10. The first entry left in file
                        // order is chosen.
                        var onlyAppAndOneCPlatformXmls = onlyAppAspectXmls.Where(
                            r => (r.MinVersion == null || r.MinVersion <= infoObject.ConnectedBase1CVersion) &&
                            (r.MaxVersion == null || r.MaxVersion >= infoObject.ConnectedBase1CVersion)
                            ).ToList();

                        if (onlyAppAndOneCPlatformXmls.Count == 0)
                            throw new Exception("Не удалось автоматически найти ни одной подходящей для вашей конфигурации промежуточной базы.");

                        chosed = onlyAppAndOneCPlatformXmls[0];
                    }

                    AddAdditionalBaseConnection(chosed);

                    // Custom bases are only written as a connector. Registering in the platform's
                    // base list and offering a launch apply only to bases taken from bases.xml.
                    if (!isCustom)
                    {
                        var onec = SearchOneCInstance(infoObject.ConnectedBase1CVersion);
                        if ((onec == null) || string.IsNullOrEmpty(onec.Path))
                            throw new Exception("Не удалось автоматически найти ни одной подходящей версии платформы 1С.");

                        RegisterOneCBase(chosed, onec);

                        // The wait cursor is cleared before the question so the prompt shows a
                        // normal pointer.
                        Mouse.OverrideCursor = null;
                        bool runAdditionalBase = MessageBox.Show(Application.Current.MainWindow, "Запустить подключенную промежуточную базу для расширенной настройки?",
                           "", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                        if (runAdditionalBase)
                        {
                            Run1C(chosed, onec);
                        }

                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Resets the wait state and cursor, then runs Close on the parent with true, the confirm
        /// parameter that Close_CanExecute checks.
        /// </summary>
        private void FullFinish()
        {
            Mouse.OverrideCursor = null;
            oneCConfigProcess = null;
            IsWaitingOneCFinished = false;
            ApplicationCommands.Close.Execute(true, Parent as IInputElement);
        }

        /// <summary>
        /// Versions 7.7 and 8.1 use the given instance's executable, and an unreadable or missing
        /// path becomes empty. Other versions use Find1CEStartPath and return silently if none is
        /// found. A missing path is only logged, and the start is still attempted, with its failure
        /// logged as well.
        /// </summary>
        private void Run1C(Base withBase, OneCInstance oneC)
        {
            string onec1Path = "";
            if (withBase.Version == "7.7" || withBase.Version == "8.1")
            {
                try
                {
                    onec1Path = oneC.Path;

                    if (!File.Exists(onec1Path))
                        onec1Path = "";
                }
                catch
                {
                    onec1Path = "";
                }
            }
            else
            {
                onec1Path = OneCInstance.Find1CEStartPath();
                if (string.IsNullOrEmpty(onec1Path))
                {
                    return;
                }
            }

            if (string.IsNullOrEmpty(onec1Path) || !File.Exists(onec1Path))
            {
                Log.Write("Не найден путь для запуска 1С " + withBase.Version);
            }

            string dbPath = "";
            // Relative folders, such as those built by LoadAdditionalBasesXml, are resolved
            // against the application folder.
            if (Path.IsPathRooted(withBase.FolderName))
            {
                dbPath = withBase.FolderName;
            }
            else
            {
                dbPath = System.IO.Path.Combine(App.Instance.Folder, withBase.FolderName);
            }

            string oneCWorkMode = "";
            // Version 7.7 takes the base folder through /D, while the other versions use /F. Both
            // pass the app id through /c.
            if (withBase.Version == "7.7")
            {
                oneCWorkMode = "ENTERPRISE /D\"" + dbPath + "\" /N\"Администратор\" /c\"" + App.Instance.Id + "\"";
            }
            else
            {
                oneCWorkMode = "ENTERPRISE /F\"" + dbPath + "\" /N\"Администратор\" /c\"" + App.Instance.Id + "\"";
            }

            try
            {
                System.Diagnostics.Process.Start(onec1Path, oneCWorkMode);
            }
            catch (Exception ex)
            {
                Log.Write("Не удалось автоматически запустить 1С для настройки промежуточной базы.", ex);                
            }
        }

        /// <summary>
        /// Above 8.0, an exact version match in the installed V8 list is preferred. Otherwise the
        /// current platform for that major.minor is used (for example 8.3.10 missing from the list
        /// gives LoadCurrentPlatform(8, 3)). Anything else loads 7.7.
        /// </summary>
        private OneCInstance SearchOneCInstance(Version version)
        {
            if (version > new Version(8, 0))
            {
                var instances = OneCInstance.LoadV8PlatformsList();
                var oneInst = instances.Where(o => o.Version == version).FirstOrDefault();
                if (oneInst != null)
                    return oneInst;
                return OneCInstance.LoadCurrentPlatform(version.Major, version.Minor);
            }
            return OneCInstance.LoadCurrentPlatform(7, 7);
        }

        /// <summary>
        /// ProductNotFound holds "connectorId:method" as written by AddAdditionalBaseConnection;
        /// "MainConnection:ПолучитьТовар" yields "MainConnection". That connector is removed and
        /// the events are saved, while ProductNotFound itself is left as is. Missing events, no
        /// colon, or no matching connector return without saving.
        /// </summary>
        private void RemoveAdditionalBaseConnection()
        {
            var storage = new StorageConnector();
            storage.SelectCurrentApp(App.Instance.Id);
            ServerEvents serverEvents = storage.GetServerEvents();
            if (serverEvents == null)
                return;
            if (string.IsNullOrEmpty(serverEvents.ProductNotFound)) return;
            if (serverEvents.ProductNotFound.IndexOf(":") < 0) return;

            var connectorId = serverEvents.ProductNotFound.Substring(0, serverEvents.ProductNotFound.IndexOf(":"));
            var conn = serverEvents.ConnectivityManager.Connectors.FindById(connectorId);
            if (conn != null)
            {
                serverEvents.ConnectivityManager.Connectors.Remove(conn);
                storage.SetServerEvents(serverEvents);
            }
        }

        private void AddAdditionalBaseConnection(Base bs)
        {
            var storage = new StorageConnector();
            storage.SelectCurrentApp(App.Instance.Id);
            ServerEvents serverEvents = storage.GetServerEvents();
            // Without stored server events, nothing is added and no error is raised.
            if (serverEvents == null)
                return;


            var conn = serverEvents.ConnectivityManager.Connectors.FindById(OneCConnectorDefaultName);
            if (conn != null)
                serverEvents.ConnectivityManager.Connectors.Remove(conn);

            IConnector connector = null;
            // Versions starting with "7.7" get a 7.7 connector with only a path. All other
            // versions need an 8.1, 8.2 or 8.3 prefix, and anything else, such as "8.0", throws.
            if (bs.Version.StartsWith("7.7"))
            {
                connector = new OneC_77_Connector()
                {
                    Id = OneCConnectorDefaultName,
                    Path = bs.FolderName,
                    User = OneCConnectorDefaultUserName,
                    Password = ""
                };
            }
            else
            {
                OneC_8_Connector.OneCVersion version = OneC_8_Connector.OneCVersion.v81;
                if (bs.Version.StartsWith("8.1"))
                    version = OneC_8_Connector.OneCVersion.v81;
                else if (bs.Version.StartsWith("8.2"))
                    version = OneC_8_Connector.OneCVersion.v82;
                else if (bs.Version.StartsWith("8.3"))
                    version = OneC_8_Connector.OneCVersion.v83;
                else
                    throw new Exception(string.Format("Не найден коннектор для версии '{0}'.", bs.Version));

                connector = new OneC_8_Connector()
                {
                    Id = OneCConnectorDefaultName,
                    Path = bs.FolderName,
                    Server = bs.Server,
                    Database = bs.Database,
                    User = OneCConnectorDefaultUserName,
                    Password = "",
                    DataProcessorPath = bs.HandlingName,
                    OneCTypeName = OneC_8_Connector.ConnectorTypeName.WithSchemeCheck,
                    OneCVer = version
                };
            }

            // The new connector is enabled and becomes the target of ProductNotFound, so product
            // lookups are routed to it once the events are saved.
            connector.Enabled = true;

            serverEvents.ConnectivityManager.Connectors.Add(connector);
            serverEvents.ProductNotFound = string.Format("{0}:{1}",
                OneCConnectorDefaultName, "ПолучитьТовар");

            storage.SetServerEvents(serverEvents);
        }

        /// <summary>
        /// Reads bases.xml from the 1C base folder, taking each child of the Bases root. Entries
        /// without alias, foldername or version are skipped. Missing optional attributes become ""
        /// or null, and folder names are prefixed with the default additional-bases folder. Any
        /// exception, such as a malformed version attribute, is logged and ends parsing, so the
        /// entries read so far are returned.
        /// </summary>
        private List<Base> LoadAdditionalBasesXml()
        {
            var result = new List<Base>();
            try
            {
                string bases1cPath = App.Get1CBaseFolder();
                string basesPath = Path.Combine(bases1cPath, "bases.xml");
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.Load(basesPath);

                var root = doc["Bases"];
                foreach (System.Xml.XmlNode node in root.ChildNodes)
                {
                    Base bs = new Base();

                    var attr = node.Attributes["alias"];
                    if (attr == null || string.IsNullOrEmpty(attr.Value))
                        continue;
                    bs.Alias = attr.Value;

                    attr = node.Attributes["nametemplate"];
                    if (attr == null || string.IsNullOrEmpty(attr.Value))
                        bs.NameTemplate = "";
                    else
                        bs.NameTemplate = attr.Value;

                    attr = node.Attributes["confminversion"];
                    if (attr == null || string.IsNullOrEmpty(attr.Value))
                        bs.ConfMinVersion = null;
                    else
                        bs.ConfMinVersion = new Version(attr.Value);

                    attr = node.Attributes["confmaxversion"];
                    if (attr == null || string.IsNullOrEmpty(attr.Value))
                        bs.ConfMaxVersion = null;
                    else
                        bs.ConfMaxVersion = new Version(attr.Value);

                    attr = node.Attributes["foldername"];
                    if (attr == null || string.IsNullOrEmpty(attr.Value))
                        continue;
                    bs.FolderName = Path.Combine(App.AdditionalBasesDefaultFolderName, attr.Value);

                    attr = node.Attributes["handlingname"];
                    if (attr != null && !string.IsNullOrEmpty(attr.Value))
                        bs.HandlingName = attr.Value;
                    else
                        bs.HandlingName = "";

                    attr = node.Attributes["version"];
                    if (attr == null || string.IsNullOrEmpty(attr.Value))
                        continue;
                    bs.Version = attr.Value;

                    attr = node.Attributes["description"];
                    if (attr != null && !string.IsNullOrEmpty(attr.Value))
                        bs.Description = attr.Value;
                    else
                        bs.Description = "";

                    attr = node.Attributes["minversion"];
                    if (attr != null && !string.IsNullOrEmpty(attr.Value))
                        bs.MinVersion = new Version(attr.Value);
                    else
                        bs.MinVersion = null;

                    attr = node.Attributes["maxversion"];
                    if (attr != null && !string.IsNullOrEmpty(attr.Value))
                        bs.MaxVersion = new Version(attr.Value);
                    else
                        bs.MaxVersion = null;

                    result.Add(bs);

                }
            }
            catch (Exception ex)
            {
                Alnotor.Log.Write("Ошибка загрузки списка доступных промежуточных баз 1С", ex);
            }
            return result;
        }

        /// <summary>
        /// Registers the base in the platform's ibases.v8i under the cleaned application name plus
        /// a suffix. Version 7.7 leaves the file path empty, so File.Exists fails and registration
        /// throws. If the entry is missing, the platform first creates a temporary entry, which the
        /// rewrite below renames and points at the base folder. The file is written only when an
        /// entry was found.
        /// </summary>
        private void RegisterOneCBase(Base bs, OneCInstance selectedOneC)
        {
            try
            {
                string infoBaseName = System.String_Extensions.CleanForFileName(App.Instance.Name) + " (управление)";
                string infoBaseNameTempDB = "ПРОМБАЗАВРЕМ";
                string onec1Path = "";
                string basesFilePath = "";

                onec1Path = selectedOneC.Path;

                if (bs.Version != "7.7")
                {
                    if (bs.Version == "8.1")
                    {
                        basesFilePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), @"1C\1Cv81\ibases.v8i");
                    }
                    else
                    {
                        basesFilePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), @"1C\1CEStart\ibases.v8i");
                    }
                }

                if (!File.Exists(basesFilePath))
                {
                    // Restores the arrow cursor before the error propagates to the message shown
                    // by the caller.
                    Cursor = Cursors.Arrow;
                    Log.Write("Не удалось обнаружить файл баз 1С ibases.v8i по пути " + basesFilePath + ". Автоматическая регистрация базы 1С не проведена.");
                    throw new Exception("Не удалось обнаружить файл баз 1С ibases.v8i.\nАвтоматическая регистрация базы 1С не проведена.");
                }

                string oldFileContent = "";
                using (StreamReader str = new StreamReader(basesFilePath))
                {
                    oldFileContent = str.ReadToEnd();
                }
                if (!oldFileContent.Contains(infoBaseName))
                {
                    //Если такой базы еще нет - регистрируем временную базу, чтобы 1С добавила свои обязательные поля и заголовок
                    var createTempBaseResult = CreateTempOneCDB(onec1Path, infoBaseNameTempDB);
                    if (!createTempBaseResult)
                    {
                        Log.Write("Не удалось создать временную запись в списке баз 1С: " + onec1Path + " " + infoBaseNameTempDB
                            + ". Автоматическая регистрация базы 1С не проведена.");
                        throw new Exception("Не удалось создать временную запись в списке баз 1С. " +
                            "Автоматическая регистрация базы 1С не проведена.");
                    }
                }


                string newFileContent = "";
                bool infoBaseFound = false, infoBaseTempDBFound = false, isInfoBaseSettings = false;

                // May be empty, which writes a bare "Version=" line.
                string oneCVersion = GetVersionStringFor1CConfig(bs, selectedOneC);

                bool isSetConfig = false;
                using (StreamReader reader = new StreamReader(basesFilePath))
                {
                    while (!reader.EndOfStream)
                    {
                        string lineString = reader.ReadLine();

                        // The line right after the matched header is replaced with the File
                        // connection to the base folder, whatever it held. Version handling for
                        // the same section starts on the next line.
                        if (infoBaseTempDBFound)
                        {
                            infoBaseTempDBFound = false;
                            newFileContent = newFileContent + "Connect=File=\"" + bs.FolderName + "\"" + "\r\n";
                            isSetConfig = true;
                            continue;
                        }

                        if (isSetConfig)
                        {
                            // An existing Version line in the section is replaced. If the next
                            // section header comes first, a Version line is inserted before it,
                            // and at end of file it is appended after the loop.
                            if (lineString.ToLower().StartsWith("version="))
                            {
                                newFileContent = newFileContent + "Version=" + oneCVersion + "\r\n";
                                isSetConfig = false;
                                continue;
                            }
                            else
                            {
                                if (lineString.StartsWith("[") && lineString.EndsWith("]"))
                                {
                                    newFileContent = newFileContent + "Version=" + oneCVersion + "\r\n";
                                    isSetConfig = false;
                                }
                            }
                        }

                        if (!infoBaseFound)
                        {
                            // An existing entry keeps its header line as is (it falls through to
                            // the append below), but its connection line is still replaced.
                            if (lineString == "[" + infoBaseName + "]")
                            {
                                infoBaseTempDBFound = true;
                                infoBaseFound = true;
                            }

                            //если есть временная - переименовываем
                            if (lineString == "[" + infoBaseNameTempDB + "]")
                            {
                                // The temporary header is written out under the final name and
                                // skipped, which renames the entry in place.
                                infoBaseTempDBFound = true;
                                infoBaseFound = true;
                                newFileContent = newFileContent + "[" + infoBaseName + "]" + "\r\n";
                                continue;
                            }

                        }
                        newFileContent = newFileContent + lineString + "\r\n";
                    }
                    if (isSetConfig)
                    {
                        newFileContent = newFileContent + "Version=" + oneCVersion + "\r\n";
                        isSetConfig = false;
                    }
                }

                if (infoBaseFound)
                {
                    // Trimming drops the trailing newline. StreamWriter then replaces the whole
                    // file content.
                    newFileContent = newFileContent.Trim();
                    using (StreamWriter writer = new StreamWriter(basesFilePath))
                    {
                        writer.Write(newFileContent);
                        writer.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Ошибка регистрации 1С базы.", ex);
                throw new Exception("Автоматическая регистрация базы 1С не проведена.", ex);
            }
        }

        /// <summary>
        /// Returns "" when the selected instance is the current platform for its major.minor, or
        /// when the base sets no platform range. Otherwise it returns three parts, so 8.3.10.2252
        /// gives "8.3.10".
        /// </summary>
        private string GetVersionStringFor1CConfig(Base bs, OneCInstance selectedOneC)
        {
            OneCInstance combinableFor = OneCInstance.LoadCurrentPlatform(selectedOneC.Version.Major, selectedOneC.Version.Minor);
            if (combinableFor != null && selectedOneC.Version == combinableFor.Version)
                return "";
            if (bs.MaxVersion == null && bs.MinVersion == null) return "";
            return selectedOneC.Version.ToString(3);
        }

        private static bool CreateTempOneCDB(string onecpath, string baseName)
        {
            // Creates an infobase in a new GUID-named folder and adds it to the platform's list
            // under baseName through /AddInList.
            string oneCWorkMode = string.Format("createinfobase File={0} /AddInList {1}",
                "c:\\Temp\\" + Guid.NewGuid().ToString(),
                baseName
                );
            System.Diagnostics.Process onecprocess = System.Diagnostics.Process.Start(onecpath, oneCWorkMode);
            // False only when the process runs past 60 seconds. An exit within the timeout returns
            // true whatever the exit code.
            return onecprocess.WaitForExit(60000);
        }

        private void AdditionalBaseOptions_Click(object sender, RoutedEventArgs e)
        {
            var win = new CustomAdditionalBaseForm();

            string oldFolder = null, oldServer = null, oldRef = null, oldHandling = null;

            // Only on the first open, the custom fields and the old values are seeded from the
            // stored connector. On later opens the old values stay null, so the final comparison
            // treats any non-null custom value as a change.
            if (customFolderBase == null && customServer == null && customRef == null && customHandlingName == null)
            {
                if (OneCInfo != null && OneCInfo.Connector != null)
                {
                    if (OneCInfo.Connector is OneC_77_Connector)
                    {
                        oldFolder = customFolderBase = (OneCInfo.Connector as OneC_77_Connector).Path;
                    }
                    else if (OneCInfo.Connector is OneC_8_Connector)
                    {
                        oldFolder = customFolderBase = (OneCInfo.Connector as OneC_8_Connector).Path;
                        oldServer = customServer = (OneCInfo.Connector as OneC_8_Connector).Server;
                        oldRef = customRef = (OneCInfo.Connector as OneC_8_Connector).Database;
                        oldHandling = customHandlingName = (OneCInfo.Connector as OneC_8_Connector).DataProcessorPath;
                    }
                }
            }

            // The dialog mode follows the same precedence as RunAdditionalBaseConfiguring: folder,
            // then server, then automatic.
            if (!string.IsNullOrEmpty(customFolderBase))
            {
                win.Folder = customFolderBase;
                win.FolderMode = true;
                win.HandlingName = customHandlingName;
            }
            else if (!string.IsNullOrEmpty(customServer))
            {
                win.ServerMode = true;
                win.Server = customServer;
                win.ServerRef = customRef;
                win.HandlingName = customHandlingName;
            }
            else
            {
                win.AutoMode = true;
            }

            bool? result = win.ShowDialog();

            if (result.GetValueOrDefault() && result.HasValue)
            {
                if (win.AutoMode)
                {
                    //Папка пустая или нет 1с базы в папке, путь пустой, атоматически найти 1с базу в папке по умолчанию
                    customFolderBase = ""; 
                    // Empty strings, unlike null, mark that the user chose automatic mode, and
                    // they also stop re-seeding from the connector on the next open.
                    customServer = "";
                    customRef = "";
                    customHandlingName = "";
                }
                else if (win.FolderMode)
                {
                    // Folder mode clears the server fields so the folder branch is the one used
                    // when saving.
                    customFolderBase = win.Folder;
                    customServer = "";
                    customRef = "";
                    customHandlingName = win.HandlingName;
                }
                else if (win.ServerMode)
                {
                    customFolderBase = "";
                    customServer = win.Server;
                    customRef = win.ServerRef;
                    customHandlingName = win.HandlingName;
                }


                // ORed with its previous value, so reverting to the old options in a later dialog
                // does not clear the flag.
                customAdditionalOptionsChanged = customAdditionalOptionsChanged || customFolderBase != oldFolder || customServer != oldServer || customRef != oldRef
                    || customHandlingName != oldHandling;
            }

        }

        private void AboutVersions_Click(object sender, RoutedEventArgs e)
        {
            // Reached only from the button that VersionsLinkAvaible shows, which ensures a
            // description and link exist.
            App.OpenPage(App.AppDescription.AppVersionsLink, "");
        }

        void Refresh_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Refresh stays disabled until connection info has loaded. Handled is set in every
            // case, so routing stops here.
            if (infoObject != null && infoObject.Initialized)
                e.CanExecute = true;
            e.Handled = true;
        }

        void Refresh_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Refresh();
            e.Handled = true;
        }

        /// <summary>
        /// Drops the pending base, credentials and toggle, but keeps the custom additional-base
        /// options and their changed flag. It reloads application settings, hands them to the info
        /// object, and starts async initialization again, which shows the wait circle until it
        /// completes.
        /// </summary>
        void Refresh()
        {
            if (infoObject != null && infoObject.Initialized)
            {
                newSelectedBase = null;
                newLogin = null;
                newPassword = null;

                isAdditionalBaseConnected = null;


                App.Refresh(false);
                infoObject.AppSettings = App.AppSettings;
                infoObject.InitializeAsync();
            }
        }
    }
}
