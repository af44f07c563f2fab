/*
 * Shows the product reference-book settings for editing and writes them back. ProductsSettingsObj
 * holds the edited values, checks ranges in its setters and raises PropertyChanged on each change.
 * After the form loads, a background thread builds a ProductsSettingsObj from App.Environment's
 * product schema and App.AppSettings, then subscribes to it so that any later edit sets
 * HasChanges. The Close command then discards the edits, asks the user, or saves the schema and
 * app settings before closing. The help texts are recomputed from the edited modes and from the
 * app-wide ServerMode flag.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Alnotor.MobileSMARTS.Desktop
{
    /// <summary>
    /// Edited copy of the settings, kept apart from the environment until SaveSettingsObject copies
    /// it back; sizes are in megabytes.
    /// </summary>
    public class ProductsSettingsObj : INotifyPropertyChanged
    {
        ProductsMode mode;
        bool deviceMode;
        bool serverMode;
        bool erpMode;
        bool byWeight;
        bool bySerial;

        decimal bookSizeForUpdate = 5;
        decimal maxUpdateSize = 1;

        bool searchByName = true;

        //продвинутые настройки
        string weightPrfx = "21";
        int weightAfterComma = 3;
        int weightProductCodeLen = 5;

        public ProductsMode Mode { get { return mode; } set { mode = value; OnPropertyChanged(""); } }
        /// <summary>
        /// Clearing a flag while the other two are off turns another one on: DeviceMode and ErpMode
        /// fall back to ServerMode, and ServerMode falls back to DeviceMode. The check looks only
        /// at the other two fields, so it fires even if this flag was already off. Loading
        /// DeviceSide=false and then ServerSide=false into a fresh object first turns serverMode
        /// on, then turns deviceMode on, ending with only DeviceMode set.
        /// </summary>
        public bool DeviceMode { get { return deviceMode; } set { if (!value && !serverMode && !erpMode) serverMode = true; deviceMode = value; OnPropertyChanged(""); } }
        public bool ServerMode { get { return serverMode; } set { if (!value && !deviceMode && !erpMode) deviceMode = true; serverMode = value; OnPropertyChanged(""); } }
        public bool ErpMode { get { return erpMode; } set { if (!value && !deviceMode && !serverMode) serverMode = true; erpMode = value; OnPropertyChanged(""); } }
        bool productUpdatesAvaible;
        public bool ProductUpdatesAvaible
        {
            get { return productUpdatesAvaible; }
            set
            {
                // Enabling updates repairs the sizes so that the MaxUpdateSize bound holds. A
                // non-positive update size becomes 1, and a book size below it becomes five times
                // it, so 0 and 0 become 1 and 5. Disabling leaves both sizes untouched.
                if (value && maxUpdateSize <= 0)
                    maxUpdateSize = 1;
                if (value && bookSizeForUpdate < maxUpdateSize)
                    bookSizeForUpdate = maxUpdateSize * 5;

                productUpdatesAvaible = value;
                OnPropertyChanged("");
            }

        }
        public decimal BookSizeForUpdate { get { return bookSizeForUpdate; } set { if (value < 0) throw new Exception("Неверный размер справочника"); bookSizeForUpdate = value; OnPropertyChanged(""); } }
        /// <summary>
        /// The value must lie between 0 and the current BookSizeForUpdate, so set the book size
        /// first when both change. A failed check throws and keeps the old value.
        /// </summary>
        public decimal MaxUpdateSize { get { return maxUpdateSize; } set { if (value < 0 || value > BookSizeForUpdate) throw new Exception("Неверный размер обновления"); maxUpdateSize = value; OnPropertyChanged(""); } }
        /// <summary>
        /// Priority applies only when the device keeps a local copy and a server or ErpMode source
        /// is also on; writes are ignored.
        /// </summary>
        public bool SearchPriorityAvaible { get { return DeviceMode && (ServerMode || ErpMode); } set { } }
        int searchPriorityIndex;
        public int SearchPriorityIndex
        {
            // Reads as -1 whenever priority does not apply, and SaveSettingsObject then leaves the
            // stored priority alone; the field itself keeps its value.
            get { return SearchPriorityAvaible ? searchPriorityIndex : -1; }
            set { searchPriorityIndex = value; OnPropertyChanged(""); }
        }

        public bool SearchByName { get { return searchByName; } set { searchByName = value; OnPropertyChanged(""); } }

        public bool ByWeight { get { return byWeight; } set { byWeight = value; OnPropertyChanged(""); } }
        public string WeightPrfx { get { return weightPrfx; } set { if (String.IsNullOrEmpty(value)) throw new Exception("Неверный преффикс"); weightPrfx = value; OnPropertyChanged(""); } }
        /// <summary>
        /// The bound leaves room within 13 positions for the prefix, one final position and the
        /// product code. A two-character prefix and code length 5 allow 0 to 5. Because the check
        /// reads the current prefix and code length, those must be set before this one.
        /// </summary>
        public int WeightAfterComma { get { return weightAfterComma; } set { if (value < 0 || value > 13 - weightPrfx.Length - 1 - weightProductCodeLen) throw new Exception("Неверное число знаков после запятой"); weightAfterComma = value; OnPropertyChanged(""); } }
        public int WeightProductCodeLen { get { return weightProductCodeLen; } set { if (value < 2 || value > 9) throw new Exception("Неверная длина кода продукта"); weightProductCodeLen = value; OnPropertyChanged(""); } }
        public string WeightBarcodeExample
        {
            get
            {
                try
                {
                    // z is the number of integer-weight positions left out of 13. The defaults
                    // give 13-2-1-5-3 = 2, producing 21 KKKKK XX.XXX Y. A negative z, possible
                    // after the prefix or code length grows, lands in the catch and shows the
                    // invalid-barcode text.
                    var z = 13 - WeightPrfx.Length - 1 - weightProductCodeLen - WeightAfterComma;
                    if (z < 0)
                        throw new Exception("Неверный ШК");
                    var str = WeightPrfx + " " + new String('K', weightProductCodeLen)
                        + " " + new String('X', z) + "." + new String('X', WeightAfterComma) + " Y";
                    return str;
                }
                catch
                {
                    return "неверный ШК";
                }
            }
        }

        public bool BySerial { get { return bySerial; } set { bySerial = value; OnPropertyChanged(""); } }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Логика взаимодействия для ProductsBookSettingsForm.xaml
    /// </summary>
    public partial class ProductsBookSettingsForm : UserForm
    {
        public ProductsBookSettingsForm()
        {
            InitializeComponent();
        }

        bool wizard = false;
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
        /// Loading waits 100 ms on a below-normal background thread, which does not keep the
        /// process alive. FillSettingsObject therefore runs off the UI thread.
        /// </summary>
        protected override void OnLoaded(object sender, RoutedEventArgs e)
        {
            var t = new Thread(() =>
            {
                Thread.Sleep(100);
                FillSettingsObject();
            });
            t.IsBackground = true;
            t.Priority = ThreadPriority.BelowNormal;
            t.Start();
        }

        protected override void OnUnloaded(object sender, RoutedEventArgs e)
        {

        }

        bool IsValid(DependencyObject obj)
        {
            // The dependency object is valid if it has no errors, and all of its children (that are dependency objects) are error-free.
            return !Validation.GetHasError(obj) &&
                LogicalTreeHelper.GetChildren(obj).OfType<DependencyObject>().All(IsValid);
        }

        /// <summary>
        /// A true parameter means close with saving. In wizard mode it is enabled for valid data
        /// even without changes; otherwise changes are also required, and the event is handled in
        /// both modes. A null parameter is enabled only when there are changes. With no changes,
        /// with false, or with any non-bool parameter, the event is left unhandled and keeps
        /// routing to outer bindings.
        /// </summary>
        private void Close_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (e.Parameter != null && e.Parameter is bool)
            {
                if ((bool)e.Parameter == true)
                {
                    if (WizardMode)
                    {
                        if (IsCorrectData && IsValid(this))
                            e.CanExecute = true;
                        e.Handled = true;
                    }
                    else
                    {
                        if (HasChanges && IsCorrectData && IsValid(this))
                        {
                            e.CanExecute = true;
                            e.Handled = true;
                        }
                        else
                        {
                            e.CanExecute = false;
                            e.Handled = true;
                            return;
                        }
                    }
                }
            }
            else
            {
                if (e.Parameter == null && HasChanges)
                {
                    e.CanExecute = true;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// A null parameter asks whether to save: No closes the parent without saving, Cancel stays
        /// open, and Yes falls through to saving. False or a non-bool parameter closes without
        /// saving, and true saves. On success Close runs on the parent with true; on failure the
        /// error is logged and shown and the form stays open.
        /// </summary>
        private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!IsCorrectData)
            {
                e.Handled = true;
                return;
            }

            if (e.Parameter == null)
            {
                MessageBoxResult r = MessageBox.Show("Сохранить изменения?", "", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (r == MessageBoxResult.No)
                {
                    e.Handled = true;
                    ApplicationCommands.Close.Execute(null, this.Parent as IInputElement);
                    return;
                }
                else if (r == MessageBoxResult.Cancel)
                {
                    e.Handled = true;
                    return;
                }
            }
            else if (!(e.Parameter is bool) || ((bool)e.Parameter == false))
            {
                e.Handled = true;
                ApplicationCommands.Close.Execute(null, this.Parent as IInputElement);
                return;
            }

            bool ok = false;
            var err = "";
            if (HasChanges)
            {
                try
                {
                    SaveSettingsObject(settings);
                    ok = true;
                }
                catch (Exception ex)
                {
                    Log.Write("Сохранение настроек справочника номенклатуры", ex);
                    err = ex.Message;
                }
            }
            else ok = true;

            e.Handled = true;
            if (!ok)
            {
                MessageBox.Show("Не удалось сохранить настройки!\r\n" + err, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            ApplicationCommands.Close.Execute(true, this.Parent as IInputElement);
        }

        ProductsSettingsObj settings;
        public ProductsSettingsObj Settings { get { return this.settings; } }

        /// <summary>
        /// The lock keeps two loads from overlapping.
        /// </summary>
        void FillSettingsObject()
        {
            lock (this)
            {
                try
                {
                    var settings = new ProductsSettingsObj();

                    App.Refresh(true);
                    App.RefreshData();
                    var env = App.Environment;
                    // With no environment the form is marked not initialized and Settings stays
                    // unset.
                    if (env == null)
                    {
                        Initialized = false;
                        return;
                    }

                    // Device is assigned before Server so that the mode fallback resolves as
                    // traced at DeviceMode. ErpMode is read only when the app supports online
                    // calls; otherwise it stays off.
                    settings.DeviceMode = env.ProductSchema.DeviceSide;
                    settings.ServerMode = env.ProductSchema.ServerSide;

                    if(App.OnlineCallsSupportedByApp)
                        settings.ErpMode = env.ProductSchema.ErpSide;

                    settings.SearchPriorityIndex = env.ProductSchema.ServerSearchPriority == false ? 0 : 1;

                    // Updates count as enabled only when both stored sizes are positive. The book
                    // size is set before the update size because MaxUpdateSize is checked against
                    // it. A stored update size above the book size throws into the outer catch.
                    settings.ProductUpdatesAvaible = env.ProductSchema.ProductsXmlSizeForSupportUpdates > 0
                        && env.ProductSchema.UpdateMaxSize > 0;
                    // Bytes to megabytes, fractions kept, e.g. 1572864 bytes gives 1.5.
                    settings.BookSizeForUpdate = (decimal)env.ProductSchema.ProductsXmlSizeForSupportUpdates / 1048576;
                    settings.MaxUpdateSize = (decimal)env.ProductSchema.UpdateMaxSize / 1048576;

                    //настройки справочника
                    try
                    {
                        // Each app setting is read in its own try, so a failed read or cast keeps
                        // the object's default and the other reads still run. The prefix and code
                        // length come before the digits after the comma because that setter checks
                        // against them.
                        settings.SearchByName = (bool)App.AppSettings.TryGetValue("УстановитьПоискПоНаименованиюИАртикулу", false);
                    }
                    catch
                    {
                    }
                    try
                    {
                        settings.ByWeight = (bool)App.AppSettings.TryGetValue("ИспользоватьШаблоныВесовогоТовара", false);
                    }
                    catch
                    {
                    }
                    try
                    {
                        settings.WeightPrfx = (string)App.AppSettings.TryGetValue("ПрефиксВесовогоТовара", "21");
                    }
                    catch
                    {
                    }
                    try
                    {
                        settings.WeightProductCodeLen = (int)App.AppSettings.TryGetValue("ДлинаКодаВесовогоТовара", 5);
                    }
                    catch
                    {
                    }
                    try
                    {
                        settings.WeightAfterComma = (int)App.AppSettings.TryGetValue("ЧислоЗнаковПослеЗапятойВВесе", 3);
                    }
                    catch
                    {
                    }

                    // The object is assigned and subscribed only after all values are loaded, so
                    // the loading itself never sets HasChanges.
                    this.settings = settings;
                    settings.PropertyChanged += new PropertyChangedEventHandler(settings_PropertyChanged);

                    Initialized = true;
                }
                catch (Exception ex)
                {
                    Log.Write("Загрузка настроек справочника номенклатуры", ex);
                    MessageBox.Show("Не удалось загрузить настройки!\r\n" + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Writes the edits into App.Environment's product schema, pushes the schema through a
        /// StorageConnector for the current app, then stores the app settings. Any exception
        /// reaches Close_Executed, and steps already done are not undone.
        /// </summary>
        void SaveSettingsObject(ProductsSettingsObj settings)
        {
            var env = App.Environment;
            env.ProductSchema.DeviceSide = settings.DeviceMode;
            env.ProductSchema.ServerSide = settings.ServerMode;
            if (App.OnlineCallsSupportedByApp)
                env.ProductSchema.ErpSide = settings.ErpMode;
            if (settings.SearchPriorityIndex != -1)
                env.ProductSchema.ServerSearchPriority = settings.SearchPriorityIndex == 0 ? false : true;

            // Megabytes become bytes with truncation, so 1.5 gives 1572864. Sizes of 2048 MB or
            // more overflow int and throw. Disabling updates zeroes only UpdateMaxSize, which
            // makes the next load read updates as disabled.
            if (settings.ProductUpdatesAvaible)
            {
                env.ProductSchema.ProductsXmlSizeForSupportUpdates = (int)(settings.BookSizeForUpdate * 1048576);
                env.ProductSchema.UpdateMaxSize = (int)(settings.MaxUpdateSize * 1048576);
            }
            else
                env.ProductSchema.UpdateMaxSize = 0;

            var connector = new Warehouse.StorageConnector();
            connector.SelectCurrentApp(App.Instance.Id);

            connector.SetProductSchema(env.ProductSchema);

            //настройки справочника
            var appSett = App.AppSettings;
            appSett.SetValue("УстановитьПоискПоНаименованиюИАртикулу", settings.SearchByName);
            appSett.SetValue("ИспользоватьШаблоныВесовогоТовара", settings.ByWeight);
            appSett.SetValue("ПрефиксВесовогоТовара", settings.WeightPrfx);
            appSett.SetValue("ДлинаКодаВесовогоТовара", settings.WeightProductCodeLen);
            appSett.SetValue("ЧислоЗнаковПослеЗапятойВВесе", settings.WeightAfterComma);

            App.Instance.SaveSettings(appSett);
        }

        bool initialized;
        public bool Initialized { get { return this.initialized; } set { this.initialized = value; OnPropertyChanged(""); } }

        private bool hasChanges;
        public bool HasChanges { get { return this.hasChanges; } set { this.hasChanges = value; OnPropertyChanged(""); } }

        public bool IsCorrectData { get { return true; } }

        /// <summary>
        /// An edit marks the form changed and re-notifies the form's bindings, so the help texts
        /// and SearchPriorityAvaible refresh.
        /// </summary>
        void settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            HasChanges = true;
            OnPropertyChanged("");
        }

        /// <summary>
        /// Applies the ProductsSettingsObj rule through Settings, which is null until loading
        /// completes.
        /// </summary>
        public bool SearchPriorityAvaible { get { return Settings.DeviceMode && (Settings.ServerMode || Settings.ErpMode); } set { } }
        public bool VersionsLinkAvaible { get { return App.VersionsLinkAvaible; } }
        public bool OnlineCallsSupportedByApp { get { return App.OnlineCallsSupportedByApp; } }
        /// <summary>
        /// App-wide flag, separate from Settings.ServerMode. When it is false, each help text below
        /// returns its local-copy text whatever the edited modes are.
        /// </summary>
        public bool ServerMode { get { return App.AppSettings.ServerMode; } }

        private void AboutVersions_Click(object sender, RoutedEventArgs e)
        {
        }

        private void AboutSearchPriority_Click(object sender, RoutedEventArgs e)
        {
        }

        private void AboutNameSearch_Click(object sender, RoutedEventArgs e)
        {
            App.OpenPage("http://help.example/support/Поиск+по+наименованию+и+артикулу+на+ТСД/", "");
        }

        public string ExchangeHelpText
        {
            get
            {
                if (settings == null)
                    return "";

                // The checks run in order, so DeviceMode takes precedence. The ErpMode text
                // applies only when the device and server sides are both off.
                if (!ServerMode || settings.DeviceMode)
                    return "Номенклатура будет закачиваться на устройство с сервера Mobile SMARTS, чтобы на устройстве была локальная копия справочника.";
                else if (!settings.ServerMode && settings.ErpMode)
                    return "Номенклатура не будет закачиваться на устройство, она всегда будет запрашиваться с сервера Mobile SMARTS, а сервер Mobile SMARTS будет всегда запрашивать её во внешней базе. Если связь с базой утеряна, то будет выдана ошибка.";
                else return "Номенклатура не будет закачиваться на устройство, она всегда будет запрашиваться с сервера Mobile SMARTS.";
            }
        }

        public string ScanHelpText
        {
            get
            {
                if (settings == null)
                    return "";

                // Device alone gives local search and device off gives server-only search. With
                // the device plus another source, index 0 searches locally first and any other
                // index goes to the server first.
                if (!ServerMode || (settings.DeviceMode && !settings.ServerMode && !settings.ErpMode))
                    return "Программа всегда ищет номенклатуру только в локальной копии справочника на устройстве.";
                else if (!settings.DeviceMode)
                    return "При каждом сканировании программа отправляет запросы на сервер. Если связи нет, то будет выдана ошибка.";
                else if (settings.SearchPriorityIndex == 0)
                    return "Сначала программа поищет в локальной копии справочника на устройстве, если не найдет, то отправит запрос на сервер.";
                else return "Сначала программа сделает запрос на сервер.  Если связь нестабильная и запрос оборвался, то поищет в локальной копии справочника на устройстве.";
            }
        }

        public string ListHelpText
        {
            get
            {
                if (settings == null)
                    return "";

                // The local copy is shown when the device keeps one and either priority is
                // local-first or no other source is on. With the device off, only the server list
                // is shown.
                if (!ServerMode)
                    return "Будет показываться локальная копия справочника, закачанная на устройство.";
                else if (!settings.DeviceMode)
                    return "Если есть связь с сервером, то будет отображаться справочник с сервера Mobile SMARTS.  Если связи нет, то будет выведена ошибка, т.к. на устройстве нет локальной копии справочника для показа.";
                else if (settings.SearchPriorityIndex == 0 || (!settings.ServerMode && !settings.ErpMode))
                    return "Будет показываться локальная копия справочника, закачанная на устройство.";
                else return "Если есть связь с сервером, то будет отображаться справочник с сервера Mobile SMARTS.  Если связи нет, то будет показываться локальная копия справочника, закачанная на устройство.";
            }
        }

        private void AboutHybrid_Click(object sender, RoutedEventArgs e)
        {
            App.OpenPage("http://help.example/support//Гибридная+схема+работы+со+справочником+номенклатуры/", "");
        }

        private void SmartUploadAbout_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
