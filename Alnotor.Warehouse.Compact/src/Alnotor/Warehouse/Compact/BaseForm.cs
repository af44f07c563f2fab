/*
 * Runs the startup chain of the top-level window: optional splash, StartupInitialize, app
 * selection, the start handler, login, warehouse selection, the login handler and finally
 * MainForm. Any step that needs user input shows a form through FormStack and returns.
 * FormStack_Closed picks up the flow again, choosing the next step from the closed form's type and
 * from session entries such as selectedApp, currentUser, ChangeApp and EndApp. Three flags record
 * which handler operation an ActionForm is running, so its close resumes at the right step.
 * Closing the form stops running actions, removes the splash, may offer to delete the startup
 * shortcuts, and records the domain close for MultiUserManager.
 */
using System;
using Alnotor.Warehouse;

namespace Alnotor.Warehouse.Compact
{
    /// <summary>
    /// Registered as FormStack's owner form in the constructor; the screens it opens go through
    /// FormStack, and it continues the flow from their Closed events.
    /// </summary>
    public class BaseForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Holds the result of MainApp.StartupInitialize from OnLoad; AfterOnLoad reads it to
        /// choose between the error path and app selection, so OnLoad must set it first.
        /// </summary>
        private bool startupInitialized;
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem menuItem1;
        /// <summary>
        /// Set by BeginOnLoginUserHandler when it opens an ActionForm for the group's start
        /// handler; when an ActionForm closes this flag is checked first, cleared, and MainForm is
        /// shown.
        /// </summary>
        private bool startOnLoginHandler;
        /// <summary>
        /// Set by BeginOnStartHandler; when its ActionForm closes, FormStack_Closed clears it and
        /// calls Login. It is checked after startOnLoginHandler, so the login-handler branch wins
        /// if both are set.
        /// </summary>
        private bool startOnStartHandler;
        /// <summary>
        /// Set by BeginOnExitHandler; while true a MainForm close is ignored, and the ActionForm
        /// close clears it and then reselects an app or exits depending on ChangingAppFlag.
        /// </summary>
        private bool startOnExitHandler;
        /// <summary>
        /// Created on the splash thread by ShowSplashScreen; it stays null when no splash thread
        /// was started, which makes RemoveSplashScreen a no-op that every branch can call.
        /// </summary>
        private Splash splash;
        /// <summary>
        /// Created lazily by ShowWaitMessageFull and reused for every later message;
        /// HideWaitMessage only hides it.
        /// </summary>
        private Alnotor.CompactForms.Label waitLabel;
        private System.ComponentModel.IContainer components;

        public BaseForm()
        {
            // GetManifestResourceStream returns null when no resource has that name, so the icon
            // must stay embedded under exactly this resource name.
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            System.IO.Stream iconStream = assembly.GetManifestResourceStream("WHClient.ms-pc2.ico");
            Icon = new System.Drawing.Icon(iconStream);
            // InitializeComponent sets a borderless 640x480 client area; the lines after it set
            // window state and position, and OnLoad later replaces border and size depending on
            // kiosk mode.
            InitializeComponent();
            WindowState = System.Windows.Forms.FormWindowState.Normal;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;

            this.Text = "Mobile SMARTS PC";

            // The splash appears only on the first user login; on later logins no thread is
            // started and the splash field stays null.
            if ((MultiUserManager.IsFirstUserLogin))
            {
                // Launch the Splash Screen as a thread
                System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(this.ShowSplashScreen));
                // The thread reference is handed to NightWatch before Start, so it is registered
                // before the splash message loop begins.
                Alnotor.NightWatch.AddThreadRef(thread);
                thread.Start();
            }
            // Subscribing here, before OnLoad, makes every form shown during startup report its
            // close to FormStack_Closed, which drives the rest of the sequence.
            Alnotor.CompactForms.FormStack.OwnerForm = this;
            Alnotor.CompactForms.FormStack.Closed += FormStack_Closed;
        }


        /// <inheritdoc />
        protected override void OnLoad(EventArgs e)
        {
            // StartupInitialize runs before base.OnLoad; a false result is not handled here but in
            // AfterOnLoad.
            startupInitialized = MainApp.StartupInitialize();

            // Kiosk mode fills the screen with no border or window buttons; the Menu property also
            // reports null in this mode.
            if (Alnotor.CompactForms.FormOptions.Kiosk)
            {
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                WindowState = System.Windows.Forms.FormWindowState.Maximized;
                MinimizeBox = false;
                ControlBox = false;
                MaximizeBox = false;
            }
            else
            {
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
                WindowState = System.Windows.Forms.FormWindowState.Normal;
                MinimizeBox = true;
                ControlBox = true;
                MaximizeBox = false;

                // Default window is 240x320 unless the screenwidth and screenheight settings parse
                // as integers. For example screenwidth=480 with an empty screenheight gives
                // 480x320, while a value like 480px fails TryParse and keeps 240. Any parsed
                // integer, zero included, goes to Size as is.
                int w = 240;
                int h = 320;
                int value;
                string settingsSW = MainApp.Configuration.AppSettings["screenwidth"];
                if (!String.IsNullOrEmpty(settingsSW) && Int32.TryParse(settingsSW, out value))
                    w = value;

                string settingsSH = MainApp.Configuration.AppSettings["screenheight"];
                if (!String.IsNullOrEmpty(settingsSH) && Int32.TryParse(settingsSH, out value))
                    h = value;

                Size = new System.Drawing.Size(w, h);
            }

            // TopMost applies in both modes and is set before base.OnLoad raises the Load event.
            TopMost = true;
            base.OnLoad(e);

            // AfterOnLoad runs after base.OnLoad, so Load subscribers have already run when app
            // selection and login begin.
            this.AfterOnLoad();

            // With multi-login enabled, the hide command is sent only after the whole AfterOnLoad
            // chain has returned.
            if (MainApp.AllowMultiLogin)
            {
                MultiUserManager.SendHideCommand();
            }
        }


        /// <inheritdoc />
        protected override void OnClosed(EventArgs e)
        {
            // StopSilent is called until ActionsApplication.Current is null, so nested action
            // applications are stopped one at a time; each call is expected to clear or replace
            // Current.
            while (ActionsApplication.Current != null)
            {
                ActionsApplication.Current.StopSilent();
            }
            
            // The splash is removed before base.OnClosed, so its thread's message loop ends as
            // this form closes.
            RemoveSplashScreen();
            base.OnClosed(e);
            // The autorun question is skipped when configuration is missing or when NeedUpdateApp
            // is set, which is the case when CallSelectApp has started the updater and closed this
            // form.
            if ((MainApp.Configuration != null) && (Alnotor.CompactForms.FormStack.Session["NeedUpdateApp"] == null))
                if (MainApp.Configuration.AppSettings.GetBoolean("askAboutAutorun", false) == true)
                {
                    // ask about autorun
                    if ((System.IO.File.Exists(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Startup), "MobileSMARTS.lnk"))) ||
                        (System.IO.File.Exists(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Startup), "Mobile SMARTS.lnk"))))
                    {
                        // The question is asked only if one of the two startup-folder shortcut
                        // names exists. The case labels treat the first caption as Yes and the
                        // third as Cancel; Button2 makes the second, No, the default, and No
                        // changes nothing.
                        string[] askAboutAutorunButtons = new string[] {"Да", "Нет", "Нет, и больше не спрашивать"};
                        switch (Alnotor.CompactForms.MessageBox.Show(Alnotor.LR.Get("Отключить автозапуск приложения?"), "", System.Windows.Forms.MessageBoxButtons.YesNoCancel, askAboutAutorunButtons, System.Windows.Forms.MessageBoxDefaultButton.Button2))
                        {
                            case System.Windows.Forms.DialogResult.Cancel:
                                // don't ask anymore & turn autorun on
                                MainApp.Configuration.AppSettings["askAboutAutorun"] = "false";
                                MainApp.Configuration.AppSettings["autorun"] = "true";
                                // Setting changes are kept only through SaveDocument, so each
                                // branch saves on its own.
                                MainApp.Configuration.SaveDocument();
                                break;

                            // Yes stops future questions, turns autorun off in settings, deletes
                            // whichever of the two shortcuts exist, then saves.
                            case System.Windows.Forms.DialogResult.Yes:
                                MainApp.Configuration.AppSettings["askAboutAutorun"] = "false";
                                MainApp.Configuration.AppSettings["autorun"] = "false";
                                if (System.IO.File.Exists(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Startup), "MobileSMARTS.lnk")))
                                    System.IO.File.Delete(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Startup), "MobileSMARTS.lnk"));
                                if (System.IO.File.Exists(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Startup), "Mobile SMARTS.lnk")))
                                    System.IO.File.Delete(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Startup), "Mobile SMARTS.lnk"));
                                MainApp.Configuration.SaveDocument();
                                break;
                        }
                    }
                }

            // Only the first domain to close records its id and sets CloseAllDomains; later closes
            // see a nonzero ClosedDomainId and leave both alone. Zero counts as not yet recorded.
            if (MultiUserManager.ClosedDomainId == 0)
            {
                MultiUserManager.ClosedDomainId = AppDomain.CurrentDomain.Id;
                MultiUserManager.CloseAllDomains = true;
            }
        }

        private void AfterOnLoad()
        {
            //Кратковременная задержка для прорисовки сплэш скрина
            System.Threading.Thread.Sleep(100);
            
            // The CSS folder for TextMarkup is set before this method shows any form, so markup in
            // those forms can find it.
            Alnotor.CompactForms.TextMarkup.CssStyleFolderCommon = Alnotor.Infrastructure.FolderInfo.GetPlatformInfrastructureDir();

            // On failed startup the session's startupExit entry chooses between closing quietly
            // and showing ShowErrorForm; Convert.ToBoolean gives false for a null entry, so a
            // missing flag leads to the error form.
            if (!startupInitialized)
            {
                //Возможно симуляция выхода
                if (Convert.ToBoolean(Alnotor.CompactForms.FormStack.Session["startupExit"]))
                {
                    Close();
                    return;
                }

                //Отображение формы с ошибкой
                Alnotor.CompactForms.FormStack.Show(typeof(ShowErrorForm));
                
                RemoveSplashScreen();
            }
            else
            {
                // The menu is built only outside NoMenuMode; otherwise mainMenu1 and menuItem1
                // stay null.
                if (!Alnotor.CompactForms.FormControl.NoMenuMode) 
                    CreateMainMenu();
                
                // Visual Studio Manual Editor generates invalid values on WM2003
                Size = new System.Drawing.Size(this.Width + this.Width - ClientSize.Width, this.Height + this.Height - ClientSize.Height);

                //Ищем AppInfo запущенного приложения по передаваемому ключу
                string appInstanceId = MainApp.ArgumentsAppInstanceId;
                // An instance id given on the command line selects the app directly; if no
                // matching info is found the normal selection flow runs instead.
                Alnotor.Infrastructure.AppInstanceInfo nowInfo = Alnotor.Infrastructure.AppInstanceInfoWinHelper.SearchApplicationInfoById(appInstanceId);
                
                
                string path;
                Alnotor.Infrastructure.AppInstance instance;
                if (nowInfo != null)
                {
                    //Попробуем найти папку приложения. Необходимо для вывода логотипа
                    path = "";
                    var appMgr = new Alnotor.Infrastructure.AppsManager();
                    instance = appMgr.FindById(nowInfo.Id);
                    if (instance != null)
                    {
                        path = instance.Folder;
                    }

                    Splash.SetLogo(nowInfo.AppId, path);
                    
                    //Эмуляция запуска приложения
                    RunApp(nowInfo);
                }
                else
                {
                    // Show the App Selection Form
                    if (SelectApp(true))
                    {
                        // Login
                        if (!BeginOnStartHandler()) Login();
                    }
                }
            }
        }


        /// <summary>
        /// Запускает указанное приложение автоматическим образом, без UI
        /// (Ключ приложения, пользователь и склад передаются с комманной строки).
        /// </summary>
        /// <param name="appInfo">Ключи информации для запуска</param>
        private void RunApp(Alnotor.Infrastructure.AppInstanceInfo appInfo)
        {
            // Login is reached only when CallSelectApp fully succeeded; on failure it has already
            // shown the error form or started the updater. With a start handler, Login waits until
            // that handler's ActionForm closes.
            if (CallSelectApp(appInfo))
            {
                // Login
                if (!BeginOnStartHandler()) Login();
            }
        }
    

        /// <summary>
        /// Launches the App Selection form, or automatically selects an App if there is only one
        /// </summary>
        /// <param name="autoSelectIfOne">Should <c>SelectApp()</c> automatically run an app if the user doesn't have a choice?</param>
        /// <returns>True if app selection process should be continued, false if the user should be prompted to select</returns>
        private bool SelectApp(bool autoSelectIfOne)
        {
            // Clearing both flags first keeps a ChangeApp or EndApp value from an earlier MainForm
            // close from steering the next one.
            Alnotor.CompactForms.FormStack.Session["ChangeApp"] = null;
            Alnotor.CompactForms.FormStack.Session["EndApp"] = null;

            Alnotor.Infrastructure.AppInstanceInfoList appInfoList =
                Alnotor.Infrastructure.AppInstanceInfoWinHelper.SearchEarlyConnectedApps();

            // With no earlier-connected apps the selection form opens without setting avaibleApps,
            // and the false return stops the caller; the flow resumes in FormStack_Closed when
            // that form closes.
            if ((appInfoList == null || appInfoList.Count == 0))
            {
                Alnotor.CompactForms.FormStack.Show(typeof (Alnotor.Compact.Infrastucture.AppSelectionForm));
                RemoveSplashScreen();
                return false;
            }
            else
            {
                // With exactly one app and autoSelectIfOne true the form is skipped. Callers
                // passing false, after an app change or an error form, always get the form, even
                // for one app.
                if ((appInfoList.Count == 1) && (autoSelectIfOne))
                {
                    // if AppSelectionForm.OnLoad() won't be executed (by skipping AppSelectionForm.Show), RestoreTable would not work,
                    // so we need to make a 'clean' AppInstanceInfo
                    Alnotor.Infrastructure.AppInstanceInfo AI = appInfoList[0].AppInstance.CreateAppInstanceInfo(true);
                    // true tells the caller to continue to the start handler or login; false means
                    // CallSelectApp already showed an error form or closed the app.
                    if (CallSelectApp(AI))
                        return true;
                    else
                        return false;
                }
                else
                {
                    // Here in AppSelectionForm.OnLoad(), appInfoList will be loaded again, but this time with RestoreTable action
                    Alnotor.CompactForms.FormStack.Session["avaibleApps"] = appInfoList;
                    Alnotor.CompactForms.FormStack.Show(typeof(Alnotor.Compact.Infrastucture.AppSelectionForm));
                    RemoveSplashScreen();
                    return false;
                }
            }
        }

        private void ShowAdScreens()
        {
        }

        private void CreateMainMenu()
        {
            // The menu objects are created here rather than in InitializeComponent, so they exist
            // only after CreateMainMenu has run.
            mainMenu1 = new System.Windows.Forms.MainMenu();
            menuItem1 = new System.Windows.Forms.MenuItem();

            this.SuspendLayout();
            mainMenu1.MenuItems.Add(menuItem1);
            menuItem1.Text = Alnotor.LR.Get("Меню");
            System.Drawing.Size size = Size;
            Menu = mainMenu1;
            // Mono sets the designer's client size again with the menu: keep the configured one
            Size = size;
            this.ResumeLayout();
        }

        /// <summary>
        /// Hides Form.Menu with new: reads through BaseForm give null in NoMenuMode or kiosk mode
        /// even if a menu was assigned, while base.Menu stays set; code holding the form as Form
        /// still reaches base.Menu.
        /// </summary>
        public new System.Windows.Forms.MainMenu Menu
        {
            get
            {
                if (Alnotor.CompactForms.FormControl.NoMenuMode || Alnotor.CompactForms.FormOptions.Kiosk)
                    return null;
                return base.Menu;
            }
            set
            {
                base.Menu = value;
            }
        }

        /// <summary>
        /// A missing EndApp session entry counts as false.
        /// </summary>
        private bool EndingAppFlag
        {
            get
            {
                return Alnotor.CompactForms.FormStack.Session["EndApp"] != null && (bool)Alnotor.CompactForms.FormStack.Session["EndApp"];
            }
        }

        /// <summary>
        /// A missing ChangeApp session entry counts as false.
        /// </summary>
        private bool ChangingAppFlag
        {
            get
            {
                return Alnotor.CompactForms.FormStack.Session["ChangeApp"] != null &&
                       (bool)Alnotor.CompactForms.FormStack.Session["ChangeApp"];
            }
        }

        /// <summary>
        /// Perform some post-processing based on which form has just been closed
        /// </summary>
        /// <param name="sender">The form that just closed -- this handler is bound to <c>FormStack.Closed</c></param>
        /// <param name="e"></param>
        private void FormStack_Closed(object sender, System.EventArgs e)
        {
            // Dispatch compares exact runtime types, so a subclass of any of these forms matches
            // none of the branches.
            if (sender.GetType() == typeof(WaitScreenWindow))
            {
                // AfterBlock makes the next Login skip the stored domain credentials and go on to
                // the login form.
                if (MainApp.AllowMultiLogin && MainApp.CurrentApp != null)
                {
                    MultiUserManager.AfterBlock = true;
                    Login();
                }
            }
            else if (sender.GetType() == typeof(BarcodeLoginForm) || sender.GetType() == typeof(LoginForm))
            {
                // Login() shows two forms in some cases: BarcodeLoginForm and LoginForm
                // PostLogin() checks for null results in case one or the other was cancelled
                PostLogin();
            }
            else if (sender.GetType() == typeof(Alnotor.Compact.Infrastucture.AppSelectionForm))
            {
                if (Alnotor.CompactForms.FormStack.Session["NeedUpdateApp"] != null)
                    return; // Exit in PostLogin() method

                PostSelectApp();
            }
            else if (sender.GetType() == typeof(WarehouseSelectionForm) && Alnotor.CompactForms.FormStack.StackCount == 0)
            {
                if (MainApp.CurrentWarehouseWithNull == null)
                    Login();
                else
                {
                    // Starts operation which is called on login user, if opertion exists
                    StartMainForm();
                }
            }
            else if (sender.GetType() == typeof(MainForm))
            {
                // Either flag means the user left the app; otherwise closing MainForm counts as
                // logout and leads back to Login.
                if (EndingAppFlag || ChangingAppFlag)
                {
                    // While an exit handler is pending, another MainForm close is ignored.
                    if (startOnExitHandler) return;
                    if (!BeginOnExitHandler())
                    {
                        // Without an exit handler the choice is made at once; with one, the same
                        // choice is made when its ActionForm closes.
                        if (ChangingAppFlag)
                        {
                            // CurrentApp is cleared before SelectApp(false), and false forces the
                            // selection form even when only one app is connected.
                            MainApp.CurrentApp = null;
                            SelectApp(false);
                        }
                        else
                            Exit();
                    }
                }
                else
                {
                    // Under multi-login, AfterBlock makes Login skip the domain credentials so the
                    // logged-out user is not logged in again automatically.
                    if (MainApp.AllowMultiLogin)
                    {
                        MultiUserManager.AfterBlock = true;
                    }
                    Login();
                }
            }
            else if (sender.GetType() == typeof(ShowErrorForm) && Alnotor.CompactForms.FormStack.StackCount == 0)
            {
                // After an error form a stored selectedApp is retried through RunApp; without one
                // the selection form is shown.
                if (Alnotor.CompactForms.FormStack.Session["selectedApp"] is Alnotor.Infrastructure.AppInstanceInfo)
                {
                    Alnotor.Infrastructure.AppInstanceInfo ai = Alnotor.CompactForms.FormStack.Session["selectedApp"] as Alnotor.Infrastructure.AppInstanceInfo;
                    RunApp(ai);
                }
                else
                    SelectApp(false);
            }
            //Вызывается после выполнения хэндлера при входе пользователя
            else if (sender.GetType() == typeof(ActionForm))
            {
                // The three flags are checked in this order, and each branch clears only its own
                // flag before continuing.
                if (startOnLoginHandler)
                {
                    startOnLoginHandler = false;
                    ShowAdScreens();
                    Alnotor.CompactForms.FormStack.Show(typeof(MainForm));
                    RemoveSplashScreen();
                    HideWaitMessage();
                }
                else if (startOnStartHandler)
                {
                    startOnStartHandler = false;
                    Login();
                }
                else if (startOnExitHandler)
                {
                    startOnExitHandler = false;
                    if (this.ChangingAppFlag)
                    {
                        MainApp.CurrentApp = null;
                        SelectApp(false);
                    }
                    else
                        Exit();
                }
            }
        }

        /// <summary>
        /// perform the postSelectApp actions
        /// </summary>
        private void PostSelectApp()
        {
            // A missing or non-AppInstanceInfo selectedApp is treated as no choice, and the whole
            // form closes.
            Alnotor.Infrastructure.AppInstanceInfo selectedApp = Alnotor.CompactForms.FormStack.Session["selectedApp"] as Alnotor.Infrastructure.AppInstanceInfo;
            if (selectedApp == null)
            {
                Exit();
                return;
            }
            RunApp(selectedApp);
        }

        /// <summary>
        /// Switches the MainApp to the app given in info, reloads the UI, refreshes files, and logs in if possible.
        /// If the selection does not fully succeed, this method shows an error or starts the updater and exits.
        /// </summary>
        /// <param name="info">The app selected by the user</param>
        /// <returns>True if app is fully ready to have a user log in, or false if the selection isn't complete</returns>
        private bool CallSelectApp(Alnotor.Infrastructure.AppInstanceInfo info)
        {
            // Each phase updates the wait label, which pumps messages with DoEvents so the text is
            // painted before the blocking call.
            ShowWaitMessage(Alnotor.LR.Get("...обновление информации о базе...\r\n...подождите..."));
            // The refreshed info returned by RefreshAppInfo replaces the caller's info for the
            // selection below.
            info = MainApp.RefreshAppInfo(info, false);
            
            ShowWaitMessage(Alnotor.LR.Get("...открытие базы...\r\n...подождите..."));
            if (MainApp.SelectApp(info))
            {
                return true;
            }

            // When selection failed and NeedUpdateApp is set, the updater next to MainPath starts
            // with UpdateServiceUrl as its argument and this form closes; OnClosed then skips the
            // autorun question because the same entry is set.
            if (Alnotor.CompactForms.FormStack.Session["NeedUpdateApp"] != null)
            {
                string updater = System.IO.Path.Combine(Alnotor.Warehouse.PathConfiguration.MainPath, @"Alnotor.UpdateClient.exe");
                System.Diagnostics.Process.Start(updater, MainApp.UpdateServiceUrl);
                Exit();
                return false;
            }

            
            // Closing the error form returns to FormStack_Closed, which retries a stored
            // selectedApp or shows app selection.
            Alnotor.CompactForms.FormStack.Show(typeof(ShowErrorForm));
            RemoveSplashScreen();
            return false;
        }

        public void ShowChangeUserUI()
        {
            // Does nothing unless multi-login is enabled; FormStack.Invoke runs the form show
            // through FormStack, so this can be called from outside the FormStack thread.
            if (MainApp.AllowMultiLogin)
            {
                Alnotor.CompactForms.FormStack.Invoke(new System.Threading.ThreadStart(delegate()
                    {
                        Alnotor.CompactForms.FormStack.Show(typeof(BarcodeLoginForm));
                    }));
                RemoveSplashScreen();
                HideWaitMessage();
            }
        }

        /// <summary>
        /// This method shows the login form
        /// </summary>
        private void Login()
        {
            //Проверки на приложение в дебаге и отсутствии типового логина
            if (MainApp.IsDebug)
            {
                // In debug mode the debug document's user is logged in with no form: Appointment
                // is tried as a user id first, then UserId.
                MainApp.Debugger.LoadDebugDocument();

                if (MainApp.Debugger.DebugDocument != null)
                {
                    // Debug login needs at least one of Appointment or UserName; with both null or
                    // empty an error balloon is shown and no login form follows.
                    if ((MainApp.Debugger.DebugDocument.Appointment == null || MainApp.Debugger.DebugDocument.Appointment == String.Empty) &&
                        (MainApp.Debugger.DebugDocument.UserName == null || MainApp.Debugger.DebugDocument.UserName == String.Empty))
                    {
                        Alnotor.Warehouse.Baloon.ShowError(Alnotor.LR.Get("Для отладочного документа не задан пользователь."));
                        return;
                    }

                    string userId = MainApp.Debugger.DebugDocument.Appointment;

                    User user = Environment.Users.FindById(userId);

                    if (user == null)
                    {
                        userId = MainApp.Debugger.DebugDocument.UserId;
                        user = Environment.Users.FindById(userId);
                    }

                    if (user == null)
                    {
                        // The message names the last id tried, which is UserId when Appointment
                        // matched nobody.
                        Alnotor.Warehouse.Baloon.ShowError(String.Format(Alnotor.LR.Get("Пользователь '{0}' отсутствует."), userId));
                        return;
                    }
                    
                    // PostLogin reads the user from the currentUser session entry, so every
                    // automatic path stores it there first.
                    Alnotor.CompactForms.FormStack.Session["currentUser"] = user;
                    PostLogin();
                    return;
                }
            }
            
            // A single user whose stored password is an empty string or the MD5 digest string of
            // an empty string or one space is logged in without a form.
            if (Environment.Users.Count == 1)
            {
                if (Environment.Users[0].Password == "" ||
                    Environment.Users[0].Password == MD5.Digest("").ToString() ||
                    Environment.Users[0].Password == MD5.Digest(" ").ToString())
                {
                    Alnotor.CompactForms.FormStack.Session["currentUser"] = Environment.Users[0];
                    PostLogin();
                    return;
                }
            }

            // If loginMode combined check Credentials from authorization screen
            if ((string.Compare(MainApp.Configuration["network"]["loginMode"], "combined", true) == 0) &&
                (MainApp.DataStorage.Credentials is System.Net.NetworkCredential))
            {
                // Combined mode reuses the storage's network credentials: users are narrowed by
                // the MD5 digest of the password, and the first whose Id equals the credential
                // user name is logged in. loginMode is compared ignoring case.
                string userName = (MainApp.DataStorage.Credentials as System.Net.NetworkCredential).UserName;
                string userPass = (MainApp.DataStorage.Credentials as System.Net.NetworkCredential).Password;

                string userPassHash = MD5.Digest(userPass).ToString();
                UserCollection users = Environment.Users.FindByPassword(userPassHash);
                foreach (User user in users)
                {
                    if (user.Id == userName)
                    {
                        Alnotor.CompactForms.FormStack.Session["currentUser"] = user;
                        PostLogin();
                        return;
                    }
                }
            }

            // sometimes (as result of an optimization) a shared storage may have different
            // credentials than we need (our own multi user login details) - then we overwrite 
            // credentials in storage.
            if (MainApp.AllowMultiLogin && !MultiUserManager.AfterBlock)
            {
                MultiUserManager.AfterBlock = false;

                // Both the stored name and password hash must be non-empty; the user must match
                // the hash and have a Name equal to the login, whereas the combined-mode check
                // above matches Id.
                string login = MultiUserManager.DomainUsername;
                string passwordHash = MultiUserManager.DomainPasswordHash;
                if (!string.IsNullOrEmpty(login) && !string.IsNullOrEmpty(passwordHash))
                {
                    var user = Environment.Users.FindByPassword(passwordHash).Find(u => u.Name == login);
                    if (user != null)
                    {
                        Alnotor.CompactForms.FormStack.Session["currentUser"] = user;
                        PostLogin();
                        return;
                    }
                }
            }
            // Every automatic path returns earlier; here BarcodeLoginForm is shown, and its close,
            // or LoginForm's, continues in PostLogin.
            Alnotor.CompactForms.FormStack.Show(typeof(BarcodeLoginForm));
            RemoveSplashScreen();
            HideWaitMessage();
        }

        public void UpdateMainForm()
        {
            // Acts once per restore: the flag is cleared first, and only the first MainForm found
            // in FormStack.Forms gets its user label refilled.
            if (MultiUserManager.AfterRestoreDomain)
            {
                MultiUserManager.AfterRestoreDomain = false;
                // we hope there is only one instance of it
                foreach (var form in Alnotor.CompactForms.FormStack.Forms)
                {
                    if (form is MainForm)
                    {
                        ((MainForm) form).FillUserLabelContent();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Perform the postLogin tasks, based on the <c>User</c> retrieved by the LoginForm
        /// </summary>
        private void PostLogin()
        {
            Alnotor.Warehouse.User currentUser = Alnotor.CompactForms.FormStack.Session["currentUser"] as Alnotor.Warehouse.User;
            // A null user, as after a cancelled login form, closes the whole form.
            if (currentUser == null)
            {
                Exit();
                return;
            }
            // With multi-login and a user already logged in, the change goes to
            // MultiUserManager.ChangeUser and nothing below runs, so CurrentUser and
            // CurrentWarehouse are not changed here.
            if (MainApp.AllowMultiLogin && MainApp.CurrentUser != null) 
            {
                MultiUserManager.ChangeUser(currentUser);
                return;
            }
            // The main domain's user name is recorded only when this code runs in the main domain.
            if (MultiUserManager.MainDomain.Id == AppDomain.CurrentDomain.Id)
                MultiUserManager.MainDomainUsername = currentUser.Name;
            // MainApp.CurrentApp is read without a null check, so PostLogin must run only after an
            // app has been selected.
            MultiUserManager.UpdateUserInfo(currentUser.Name, currentUser.Id, MainApp.CurrentApp.AppId);
            MultiUserManager.SetDomainUserInfo(currentUser.Name, currentUser.Password);
            
            MainApp.CurrentUser = currentUser;
            // The warehouse is reset so the previous user's choice does not carry over;
            // SelectWarehouse then picks or asks for one.
            MainApp.CurrentWarehouse = null;
            SelectWarehouse();
        }

        /// <summary>
        /// Find out whether we need to have the user select a warehouse, and go there
        /// </summary>
        private void SelectWarehouse()
        {
            // Zero warehouses shows a message and closes the form, one is chosen automatically,
            // and two or more open WarehouseSelectionForm, whose close continues in
            // FormStack_Closed.
            if (MainApp.CurrentUser == null)
                return;

            if (MainApp.CurrentUser.WarehouseIds.Count == 0)
            {
                Alnotor.CompactForms.MessageBox.Show(Alnotor.LR.Get("Для данного пользователя недоступен ни один склад."));
                Close();
                return;
            }

            if (MainApp.CurrentUser.WarehouseIds.Count == 1)
            {
                MainApp.CurrentWarehouse = MainApp.CurrentUser.GetWarehouse(0);
                // Starts operation which is called on login user, if opertion exists
                StartMainForm();
                return;
            }
            Alnotor.CompactForms.FormStack.Show(typeof(WarehouseSelectionForm));
            RemoveSplashScreen();
            HideWaitMessage();
        }

        private void PostSelectWarehouse()
        {
        }

        /// <summary>
        /// Loads document type descriptions from the current group, honoring hideDemoDocumentTypes,
        /// or from the whole environment when there is no group. Errors are logged and return
        /// false; silent only suppresses the message box.
        /// </summary>
        private bool PreloadDocs(bool silent)
        {
            bool res = true;
            try
            {
                if (MainApp.CurrentGroup != null)
                    DocumentStorage.UpdateDescriptions(MainApp.CurrentGroup.GetDocumentTypes(MainApp.Configuration.AppSettings.GetBoolean("hideDemoDocumentTypes")));
                else
                    DocumentStorage.UpdateDescriptions(MainApp.DataStorage.GetEnvironment().DocumentTypes);
            }
            catch (Exception e)
            {
                Alnotor.Log.Write(Alnotor.LR.Get("Ошибка в файлах документов."), e);
                if (!silent)
                    Alnotor.CompactForms.MessageBox.Show(Alnotor.LR.Get("Ошибка в файлах документов. ") + e.Message);
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Display the main form; also plays welcome screens if applicable
        /// </summary>
        private void StartMainForm()
        {
            try
            {
                // PreloadDocs catches its own exceptions, and a false result still continues to
                // MainForm; the catch below handles only what escapes it.
                PreloadDocs(true);
            }
            catch (Exception e)
            {
                Alnotor.Log.Write("MainForm.Login", e);
                // Lets create own error message because message of '.Net' exception doesn't contain needed hints.
                Alnotor.CompactForms.MessageBox.Show(Alnotor.LR.Get("Ошибка предзагрузки данных.") + e.Message);
                Close();
                return;
            }

            // When the group's login handler starts, MainForm is shown only after its ActionForm
            // closes, through startOnLoginHandler in FormStack_Closed.
            bool beginWaiting = BeginOnLoginUserHandler();
            if (!beginWaiting)
            {
                ShowAdScreens();
                Alnotor.CompactForms.FormStack.Show(typeof(MainForm));
                RemoveSplashScreen();
                HideWaitMessage();
            }
        }

        /// <summary>
        /// Runs the operation named by the current group's OnStartHandlerName after login. Any
        /// interactive action, or one whose Interactive check throws, shows the ActionForm for
        /// input; otherwise the operation runs behind the wait label. Returns false with the flag
        /// cleared when there is no group, name, operation or action.
        /// </summary>
        private bool BeginOnLoginUserHandler()
        {
            startOnLoginHandler = false;
            if (MainApp.CurrentGroup == null || String.IsNullOrEmpty(MainApp.CurrentGroup.OnStartHandlerName)) return false;
            Operation oper = Environment.Operations.FindByName(MainApp.CurrentGroup.OnStartHandlerName);

            if ((oper == null) || (oper.Actions == null) || (oper.Actions.Count == 0))
                return false;

            bool needForm = false;
            // The scan stops at the first interactive action, since one is enough to need the
            // form.
            foreach (Action action in oper.Actions)
            {
                try
                {
                    if (action.Interactive)
                    {
                        needForm = true;
                        break;
                    }
                }
                catch (Exception excp)
                {
                    Alnotor.Log.Write("BeginOnStartHandler", excp);
                    needForm = true;
                    break;
                }
            }
            oper.ParentActivity = null;
            startOnLoginHandler = true;

            // ActionForm takes its operation from the editedDocument session entry, so the entry
            // is set before Show.
            Alnotor.CompactForms.FormStack.Session["editedDocument"] = oper;
            if (!needForm)
            {
                // do not disable the app UI - keep operating within this form
                ShowWaitMessage(Alnotor.LR.Get("...вход пользователя...\r\n...подождите..."));
            }
            // The second argument is needForm; when true, this form is made visible and the splash
            // removed so the interactive actions can be seen.
            Alnotor.CompactForms.FormStack.Show(typeof(ActionForm), needForm);
            if (needForm)
            {
                // make sure to show progress
                this.Visible = true;
                RemoveSplashScreen();
            }
            return true;
        }

        private bool BeginOnStartHandler()
        {
            // Same pattern as BeginOnLoginUserHandler, but for Environment.OnStartHandler, which
            // runs after app selection and before login.
            startOnStartHandler = false;
            Operation oper = Environment.OnStartHandler;

            if ((oper == null) || (oper.Actions == null) || (oper.Actions.Count == 0))
                return false;

            bool needForm = false;
            foreach(Action action in oper.Actions)
            {
                try
                {
                    if (action.Interactive)
                    {
                        needForm = true; break;
                    }
                }
                catch (Exception excp)
                {
                    Alnotor.Log.Write("BeginOnStartHandler", excp);
                    needForm = true;
                    break;
                }
            }
            oper.ParentActivity = null;
            startOnStartHandler = true;

            if (!needForm)
            {
                // do not disable the app UI - keep operating within this form
                ShowWaitMessage(Alnotor.LR.Get("...обработка запуска...\r\n...подождите..."));
            }
            Alnotor.CompactForms.FormStack.Session["editedDocument"] = oper;
            Alnotor.CompactForms.FormStack.Show(typeof(ActionForm), needForm);
            if (needForm) 
            {
                // make sure to show progress
                this.Visible = true;
                RemoveSplashScreen();
            }
            return true;
        }

        private bool BeginOnExitHandler()
        {
            // The exit handler never scans for interactive actions: ActionForm is always shown
            // with false and no wait message is shown.
            startOnExitHandler = false;
            Operation oper = Environment.OnExitHandler;

            if ((oper == null) || (oper.Actions == null) || (oper.Actions.Count == 0))
                return false;

            oper.ParentActivity = null;
            startOnExitHandler = true;

            Alnotor.CompactForms.FormStack.Session["editedDocument"] = oper;

            Alnotor.CompactForms.FormStack.Show(typeof(ActionForm), false);
            
            return true;
        }

        protected override void ScaleControl(System.Drawing.SizeF factor, System.Windows.Forms.BoundsSpecified specified)
        {
            base.ScaleControl(factor, specified);
        }

        /// <summary>
        /// Show the Splash Screen. Should be invoked on a separate thread, because it
        /// will include Application.Run().
        /// </summary>
        public void ShowSplashScreen()
        {
            // Create a new Splash screen, and start the standard Windows Forms message loop
            this.splash = new Splash();
            // Application.Run blocks this thread until the splash form closes; RemoveSplashScreen
            // invokes KillMe on it and then disposes it.
            System.Windows.Forms.Application.Run(this.splash);
        }

        /// <summary>
        /// Invokes on the splash screen, telling the splash screen to die.
        /// </summary>
        public void RemoveSplashScreen()
        {
            if (this.splash == null)
                return;

            // Control.Invoke runs KillMe on the splash thread and waits for it; the field is then
            // cleared so later calls return at once.
            this.splash.Invoke(new EventHandler(this.splash.KillMe));
            this.splash.Dispose();
            this.splash = null;
        }

        private void Exit()
        {
            try
            {
                // Errors from Close are logged, not rethrown, so they do not spread into the
                // FormStack handler that called Exit.
                Close();
            }
            catch (Exception exc)
            {
                Alnotor.Log.Write("Exit", exc);
            }
        }

        /// <inheritdoc />
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // MainApp.DisposeAll runs before base.OnClosing raises the Closing event to
            // subscribers.
            MainApp.DisposeAll();
            base.OnClosing(e);
        }

        public System.Windows.Forms.Control FocusedControl
        {
            get
            {
                if (this.Focused)
                    return this;
                else
                    return FindFocusedControl(this.Controls);
            }
        }

        /// <summary>
        /// Depth-first: each control is checked before its children, and the first focused one is
        /// returned; null when nothing below has focus.
        /// </summary>
        private System.Windows.Forms.Control FindFocusedControl(System.Windows.Forms.Control.ControlCollection cols)
        {
            foreach (System.Windows.Forms.Control ctrl in cols)
            {
                if (ctrl.Focused)
                    return ctrl;
                System.Windows.Forms.Control focusedControl = FindFocusedControl(ctrl.Controls);
                if (focusedControl != null) return focusedControl;
            }
            return null;
        }

        public void ShowWaitMessage(string strText)
        {
            ShowWaitMessageFull(strText, System.Drawing.Color.DarkGray);
        }

        public void ShowWaitMessageFull(string strText, System.Drawing.Color foreColor)
        {
            // The label is added to Controls once and kept for every later message.
            if (waitLabel == null)
            {
                waitLabel = new Alnotor.CompactForms.Label();
                this.Controls.Add(waitLabel);
            }

            // The same settings are applied through Invoke from another thread or directly. Width
            // is set to Width - 8 before the text and Width - 4 after, and the label is centered
            // by RealHeight: on a 320-high form a 40-high label gets Y = (320 - 40) / 2 = 140.
            // SendToBack puts it behind other controls.
            if (waitLabel.InvokeRequired)
            {
                waitLabel.Invoke(new System.Threading.ThreadStart(delegate()
                    {
                        waitLabel.ForeColor = foreColor;
                        waitLabel.Font = new System.Drawing.Font("Tahoma", 8, System.Drawing.FontStyle.Bold);
                        waitLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
                        waitLabel.Width = Width - 8;
                        waitLabel.Text = strText;
                        waitLabel.Width = Width - 4;
                        waitLabel.Location = new System.Drawing.Point(2, (Height - waitLabel.RealHeight) / 2);
                        waitLabel.Visible = true;
                        waitLabel.SendToBack();
                    }));
            }
            else
            {
                waitLabel.ForeColor = foreColor;
                waitLabel.Font = new System.Drawing.Font("Tahoma", 8, System.Drawing.FontStyle.Bold);
                waitLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
                waitLabel.Width = Width - 8;
                waitLabel.Text = strText;
                waitLabel.Width = Width - 4;
                waitLabel.Location = new System.Drawing.Point(2, (Height - waitLabel.RealHeight) / 2);
                waitLabel.Visible = true;
                waitLabel.SendToBack();
            }
            // DoEvents paints the label before the caller continues with blocking work.
            System.Windows.Forms.Application.DoEvents();
        }

        public void HideWaitMessage()
        {
            // Hiding is a no-op when the label was never created or is already hidden; otherwise
            // DoEvents repaints at once.
            if ((waitLabel == null) || (!waitLabel.Visible))
                return;
            waitLabel.Visible = false;
            System.Windows.Forms.Application.DoEvents();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style defaults: DPI scaling at 96, window background, 640x480 client area and
        /// no border; KeyPreview lets the form see key events before its controls do.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.SystemColors.Window;
            ClientSize = new System.Drawing.Size(640, 480);
            ControlBox = false;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            KeyPreview = true;
            MinimizeBox = false;
            this.Name = "BaseForm";
            this.Text = "MobileSMARTS";
            this.ResumeLayout(false);
        }
    }
}
