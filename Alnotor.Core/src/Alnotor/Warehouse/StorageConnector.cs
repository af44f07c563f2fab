/*
 * Stores one app instance's data as XML files in that instance's data folder. A caller picks the
 * instance with SelectCurrentApp, and nearly every other member reaches the disk through
 * DataFolder, so they fail until then. Reads and writes go through the private Load and Save
 * helpers, which use one shared Serializer. Configuration and tables get an integer version file
 * in Versions that rises by one on each write; the product book's version lives in products.ver.
 * Documents have no fixed list: they are found by scanning the folder for XML files whose root
 * element is Document.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using Alnotor.DataCollection.DataAccess;
using Alnotor.DataCollection.Xml;
using Alnotor.Infrastructure;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Хранилище данных выбранного экземпляра приложения. Данные лежат файлами XML в папке
    /// данных экземпляра (AppInstance.Folders.MainDataFolder) под теми же именами, под
    /// которыми их передаёт на терминал синхронизатор: конфигурация, справочники
    /// (Alnotor.Warehouse.*.xml), документы (&lt;Id&gt;.xml с корнем Document), таблицы
    /// (&lt;Имя&gt;.xml с корнем DocumentTable), products.ver. Версии прочих данных — в
    /// подпапке Versions, сообщения терминалам — в подпапке Messages. Лицензии — в папке
    /// лицензий экземпляра.
    /// </summary>
    public class StorageConnector
    {
        /// <summary>
        /// File names inside the data folder; every XML name starting with "Alnotor." is skipped
        /// when scanning for documents.
        /// </summary>
        public const string EnvironmentFileName = "Alnotor.Warehouse.Environment.xml";
        public const string AuthorizationFileName = "Alnotor.Warehouse.Authorization.xml";
        public const string ProductsBookFileName = "Alnotor.Warehouse.ProductsBook.xml";
        public const string PalletsBookFileName = "Alnotor.Warehouse.PalletsBook.xml";
        public const string CellsBookFileName = "Alnotor.Warehouse.CellsBook.xml";
        public const string DevicesFileName = "Alnotor.Warehouse.Devices.xml";
        public const string ServerEventsFileName = "Alnotor.Warehouse.ServerEvents.xml";
        public const string ProductsIndexFileName = "productsIndex.txt";
        public const string ProductsVersionFileName = "products.ver";
        /// <summary>
        /// Never read or written here; DocumentFiles only skips a file with this name,
        /// case-insensitively.
        /// </summary>
        private const string NewProductsFileName = "NewProducts.xml";

        /// <summary>
        /// Shared by every StorageConnector and built on first use of Serializer.
        /// </summary>
        private static XmlSerializer serializer;
        private static readonly object serializerLock = new object();

        private AppInstance currentApp;

        /// <summary>
        /// Сериализатор, знающий все типы сборки модели склада.
        /// </summary>
        public static XmlSerializer Serializer
        {
            // The lock stops two threads that read this at the same time from each building a
            // serializer or adding the namespace twice. Every type in the assembly holding
            // WarehouseModelReference is registered, so any model object can be read back by its
            // XML element name.
            get
            {
                lock (serializerLock)
                {
                    if (serializer == null)
                    {
                        var ser = new XmlSerializer();
                        foreach (Type type in typeof(WarehouseModelReference).Assembly.GetTypes())
                            ser.TypeProvider.Add(type);
                        // TryOutNamespaces is static shared state, so the Contains check keeps the
                        // namespace from being added again.
                        if (!SerializationContext.TryOutNamespaces.Contains("Alnotor.Warehouse"))
                            SerializationContext.TryOutNamespaces.Add("Alnotor.Warehouse");
                        serializer = ser;
                    }
                    return serializer;
                }
            }
        }

        /// <summary>
        /// Учётные данные, с которыми открыто хранилище; null для хранилища в папке экземпляра.
        /// </summary>
        public System.Net.ICredentials Credentials { get; set; }

        public void SetExternalSystemInfo(Alnotor.Licensing.LicenseExternalSystem info)
        {
            // Nothing of the storage depends on the external system.
        }

        #region Экземпляр приложения

        /// <summary>
        /// Выбрать экземпляр приложения по идентификатору среди зарегистрированных.
        /// </summary>
        public void SelectCurrentApp(string appInstanceId)
        {
            // If no instance matches, the exception is thrown before the assignment, so the
            // instance chosen earlier stays selected.
            AppInstance app = new AppsManager().GetAppInstances(true).FindById(appInstanceId);
            if (app == null)
                throw new ArgumentException(string.Format("Экземпляр приложения '{0}' не найден.", appInstanceId));
            currentApp = app;
        }

        public AppInstance GetCurrentApp()
        {
            return currentApp;
        }

        /// <summary>
        /// Папка данных выбранного экземпляра.
        /// </summary>
        public string DataFolder
        {
            // Every path built by this class starts here, so this exception is what a call gets
            // when it comes before SelectCurrentApp.
            get
            {
                if (currentApp == null)
                    throw new InvalidOperationException("Не выбран экземпляр приложения.");
                return currentApp.Folders.MainDataFolder;
            }
        }

        /// <summary>
        /// Хранилище доступно: экземпляр выбран и его папка данных есть или создана.
        /// </summary>
        public bool CheckConnection()
        {
            if (currentApp == null)
                return false;
            try
            {
                // Directory.CreateDirectory does nothing if the folder exists, so this both checks
                // and creates it; any failure, such as denied access, is logged and turned into
                // false.
                Directory.CreateDirectory(DataFolder);
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("StorageConnector::CheckConnection failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Идентификатор подключенного терминала; null, если терминал не подключен.
        /// </summary>
        public string GetConnectedDeviceId()
        {
            // A Windows CE terminal over RAPI first: its id is in its registry, where 004's Terminal reads it.
            using (var manager = new System.Devices.RemoteDeviceManager())
            {
                // The remote device is checked first; if one is connected, its answer is returned
                // and no Android device is tried.
                System.Devices.RemoteDevice terminal = manager.Devices.FirstConnectedDevice;
                if (terminal != null)
                    using (terminal)
                    {
                        var key = terminal.DeviceRegistryLocalMachine.OpenSubKey(@"SOFTWARE\Apps\Alnotor MobileSMARTS");
                        // If the key is missing, or DeviceId is not a string, the result is an
                        // empty string, not null, so a caller can tell a connected device with no
                        // id from no device.
                        return key == null ? "" : key.GetValue("DeviceId", "") as string ?? "";
                    }
            }
            // Then the Android device stand-in.
            if (!AndroidDevice.IsAndroidDeviceConnected())
                return null;
            var device = new AndroidDevice();
            device.Connect();
            return device.GetDeviceId();
        }

        #endregion

        #region Конфигурация

        /// <summary>
        /// Конфигурация базы; пустая, если она ещё не загружена.
        /// </summary>
        public Environment GetEnvironment()
        {
            // A missing file gives a fresh Environment, but a file that fails to parse throws,
            // because Load does not catch errors.
            return Load<Environment>(EnvironmentFileName) ?? new Environment();
        }

        /// <summary>
        /// Записать конфигурацию; её версия увеличивается.
        /// </summary>
        public void SetEnvironment(Environment environment)
        {
            if (environment == null)
                throw new ArgumentNullException("environment");
            // The file is saved before the version is bumped, so a failed save leaves the version
            // as it was. Example: Versions/environment.ver holds "4", so it is rewritten as 5;
            // with no file the version becomes 1.
            Save(environment, EnvironmentFileName);
            WriteVersion(VersionFile("environment"), GetEnvironmentVersion() + 1);
        }

        /// <summary>
        /// Версия конфигурации; 0, пока конфигурация не записывалась.
        /// </summary>
        public int GetEnvironmentVersion()
        {
            int version;
            // A missing or non-numeric file leaves version at 0, because TryParse sets its out
            // value to 0 on failure.
            int.TryParse(ReadVersion(VersionFile("environment")), out version);
            return version;
        }

        public void SetProductSchema(ProductSchema schema)
        {
            // A read-modify-write of the whole configuration: other settings are kept, and the
            // configuration version rises through SetEnvironment.
            Environment environment = GetEnvironment();
            environment.ProductSchema = schema;
            SetEnvironment(environment);
        }

        #endregion

        #region Справочники

        /// <summary>
        /// Справочник номенклатуры; пустой, если он не загружен.
        /// </summary>
        public ProductsBook GetProducts()
        {
            return Load<ProductsBook>(ProductsBookFileName) ?? new ProductsBook();
        }

        /// <summary>
        /// Записать справочник номенклатуры с его индексом (productsIndex.txt); при newVersion
        /// увеличить версию справочника (products.ver).
        /// </summary>
        public void SetProducts(ProductsBook products, bool newVersion)
        {
            // SerializeWithIndex writes the file itself rather than through Save, so the folder
            // has to be created here.
            Directory.CreateDirectory(DataFolder);
            // The index maps each serialized object to its offset in the book file;
            // SaveProductsIndex writes one line per product found in it.
            var index = Serializer.SerializeWithIndex(products, Path.Combine(DataFolder, ProductsBookFileName));
            products.SaveProductsIndex(index, Path.Combine(DataFolder, ProductsIndexFileName));
            if (newVersion)
            {
                int version;
                // products.ver is in the data folder itself, not in Versions. A missing or
                // unreadable value counts as 0, so the first versioned write stores 1.
                int.TryParse(GetProductsVersion(), out version);
                WriteVersion(Path.Combine(DataFolder, ProductsVersionFileName), version + 1);
            }
            // The in-memory book is swapped only when product search is already on; otherwise
            // search stays off.
            if (ProductsBook.Current != null)
                ProductsBook.Current = products;
        }

        /// <summary>
        /// Версия справочника номенклатуры; пустая строка, пока он не загружался.
        /// </summary>
        public string GetProductsVersion()
        {
            return ReadVersion(Path.Combine(DataFolder, ProductsVersionFileName));
        }

        /// <summary>
        /// Открыть справочник номенклатуры для поиска товаров строками документов.
        /// </summary>
        public void EnableProductsSearch()
        {
            // Reads the book from disk each call; until this runs ProductsBook.Current is null and
            // ProductsSearchAvaible is false.
            ProductsBook.Current = GetProducts();
        }

        public void SetPallets(PalletCollection pallets)
        {
            // The pallets are copied into a new book, so the caller's collection is not kept by
            // it.
            var book = new PalletsBook();
            book.Pallets.AddRange(pallets);
            Save(book, PalletsBookFileName);
        }

        public CellCollection GetCells()
        {
            CellsBook book = Load<CellsBook>(CellsBookFileName);
            // With no file an empty collection is returned, so callers need not test for null.
            return book == null ? new CellCollection() : book.Cells;
        }

        public void SetCells(CellCollection cells)
        {
            var book = new CellsBook();
            book.Cells.AddRange(cells);
            Save(book, CellsBookFileName);
        }

        /// <summary>
        /// Таблица по имени; null, если её нет.
        /// </summary>
        public DocumentTable GetTable(string tableName)
        {
            // Unlike the books, a missing table gives null, not an empty table.
            return Load<DocumentTable>(TableFileName(tableName));
        }

        /// <summary>
        /// Записать таблицу; её версия увеличивается.
        /// </summary>
        public void SetTable(DocumentTable table)
        {
            // Table "Stock" is saved as Stock.xml, and its version goes to
            // Versions/table.Stock.ver, rising by one from its stored value (0 if none).
            Save(table, TableFileName(table.Name));
            string versionFile = VersionFile("table." + table.Name);
            int version;
            int.TryParse(ReadVersion(versionFile), out version);
            WriteVersion(versionFile, version + 1);
        }

        /// <summary>
        /// Версия таблицы; пустая строка, пока таблица не загружалась.
        /// </summary>
        public string GetTableVersion(string tableName)
        {
            // The raw trimmed text is returned, so "" means the table was never written, not
            // version 0.
            return ReadVersion(VersionFile("table." + tableName));
        }

        #endregion

        #region Документы

        /// <summary>
        /// Документы хранилища: все или данного типа (documentTypeName), все или только
        /// завершённые (finishedOnly).
        /// </summary>
        public DocumentCollection GetDocuments(string documentTypeName, bool finishedOnly)
        {
            var result = new DocumentCollection();
            // Files that fail to load are skipped, so one damaged document does not stop the
            // listing.
            foreach (string file in DocumentFiles())
            {
                Document doc = LoadDocument(file);
                if (doc == null)
                    continue;
                // An empty or null type name disables the type filter; otherwise the match ignores
                // case.
                if (!string.IsNullOrEmpty(documentTypeName) && string.Compare(doc.DocumentTypeName, documentTypeName, true) != 0)
                    continue;
                if (finishedOnly && !doc.Finished)
                    continue;
                result.Add(doc);
            }
            return result;
        }

        /// <summary>
        /// Записать документ (новый или заменить прежний с тем же идентификатором). Документ
        /// без идентификатора его получает.
        /// </summary>
        public void UploadDocument(Document doc)
        {
            if (doc == null)
                throw new ArgumentNullException("doc");
            // The new id is set on the caller's object, so the caller can read it after the call.
            if (string.IsNullOrEmpty(doc.Id))
                doc.Id = Guid.NewGuid().ToString();
            // An existing file holding this id is reused even if its name differs; otherwise the
            // name comes from the id, so id "A/7" gives A_7.xml. Only the file name is passed to
            // Save, which puts it back under DataFolder.
            string file = FindDocumentFile(doc.Id) ?? Path.Combine(DataFolder, SafeFileName(doc.Id) + ".xml");
            Save(doc, Path.GetFileName(file));
        }

        /// <summary>
        /// Удалить документ; false, если его не было.
        /// </summary>
        public bool RemoveDocument(string id)
        {
            // The document is found by the id stored inside the file, not only by the file name.
            string file = FindDocumentFile(id);
            if (file == null)
                return false;
            File.Delete(file);
            return true;
        }

        private string[] DocumentFiles()
        {
            // A data folder that does not exist yet means no documents, not an error.
            if (!Directory.Exists(DataFolder))
                return new string[0];
            var files = new System.Collections.Generic.List<string>();
            foreach (string file in Directory.GetFiles(DataFolder, "*.xml"))
            {
                string name = Path.GetFileName(file);
                // Configuration books and NewProducts.xml are skipped by name before any XML is
                // opened.
                if (name.StartsWith("Alnotor.", StringComparison.OrdinalIgnoreCase)
                    || string.Compare(name, NewProductsFileName, true) == 0)
                    continue;
                // Only the root element is read, so tables (root DocumentTable) and other XML
                // files are left out without full deserialization.
                if (RootElementName(file) == "Document")
                    files.Add(file);
            }
            return files.ToArray();
        }

        private string FindDocumentFile(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;
            // Quick path: the file named after the id is checked first. Different ids can turn
            // into the same safe name, so its stored Id must equal id exactly, case included.
            string direct = Path.Combine(DataFolder, SafeFileName(id) + ".xml");
            if (File.Exists(direct) && RootElementName(direct) == "Document")
            {
                Document doc = LoadDocument(direct);
                if (doc != null && doc.Id == id)
                    return direct;
            }
            // Fallback: every document is loaded until one has this id, which costs a full read of
            // each file.
            foreach (string file in DocumentFiles())
            {
                Document doc = LoadDocument(file);
                if (doc != null && doc.Id == id)
                    return file;
            }
            return null;
        }

        private Document LoadDocument(string file)
        {
            try
            {
                // A file that parses but holds another type gives null through the as cast, like a
                // failed read.
                return Serializer.Deserialize(File.ReadAllText(file)) as Document;
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("StorageConnector: не удалось прочитать документ '{0}'", file), ex);
                return null;
            }
        }

        private static string RootElementName(string file)
        {
            try
            {
                // Reading stops at the first element, so large files are not read in full.
                using (var reader = new XmlTextReader(file))
                {
                    // With no resolver, no external DTD or entity is fetched while looking for the
                    // root.
                    reader.XmlResolver = null;
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                            return reader.LocalName;
                    }
                }
            }
            catch (XmlException)
            {
            }
            // An XML error, or a file with no element, gives an empty string, which matches no
            // root name the callers test for.
            return "";
        }

        #endregion

        #region Устройства, пользователи, события

        /// <summary>
        /// Устройства; лицензировано то, для кого есть подписанный файл лицензии в папках лицензий.
        /// </summary>
        public DeviceInfoCollection GetDevices()
        {
            // The platform license folder and the instance license folder are both passed for each
            // device.
            DeviceInfoCollection devices = Load<DeviceInfoCollection>(DevicesFileName) ?? new DeviceInfoCollection();
            string[] folders = { currentApp.Folders.PlatformLicenseDir, currentApp.Folders.LicenseFolder };
            foreach (DeviceInfo device in devices)
            {
                try
                {
                    // Only MissingDeviceIdException is caught, and then Licensed keeps the value
                    // read from the file; any other exception from the check leaves this method.
                    Alnotor.Licensing.LicenseManager.CheckLicense(folders, device.DeviceId, currentApp, "", "", Alnotor.Licensing.LicenseManager.DeviceType.Full, false);
                    device.Licensed = true;
                }
                catch (Alnotor.Licensing.MissingDeviceIdException)
                {
                }
            }
            return devices;
        }

        /// <summary>
        /// Пользователи; их склады (User.GetWarehouse) берутся из конфигурации.
        /// </summary>
        public UserCollection GetUsers()
        {
            // With no authorization file the result is an empty collection, not null.
            Authorization auth = Load<Authorization>(AuthorizationFileName);
            if (auth == null)
                return new UserCollection();
            // Each user gets the warehouse list of the configuration read now, so the
            // configuration is loaded from disk on every call.
            WarehouseCollection warehouses = GetEnvironment().Warehouses;
            foreach (User user in auth.Users)
                user.SetWarehouses(warehouses);
            return auth.Users;
        }

        /// <summary>
        /// Группы пользователей; их типы документов (UserGroup.GetDocumentTypes) берутся из
        /// конфигурации.
        /// </summary>
        public UserGroupCollection GetUserGroups()
        {
            Authorization auth = Load<Authorization>(AuthorizationFileName);
            if (auth == null)
                return new UserGroupCollection();
            // As in GetUsers, groups get the document types of the configuration read during this
            // call.
            DocumentTypeCollection types = GetEnvironment().DocumentTypes;
            foreach (UserGroup group in auth.Groups)
                group.SetDocumentTypes(types);
            return auth.Groups;
        }

        public ServerEvents GetServerEvents()
        {
            return Load<ServerEvents>(ServerEventsFileName) ?? new ServerEvents();
        }

        public void SetServerEvents(ServerEvents serverEvents)
        {
            Save(serverEvents, ServerEventsFileName);
        }

        /// <summary>
        /// Оставить сообщение пользователю терминала (userId пустой — всем) в папке Messages.
        /// </summary>
        public void SendMessage(string text, string sender, string userId)
        {
            // Each message gets a new Guid id, so messages never overwrite each other; Created is
            // local time.
            var message = new DeviceMessage
            {
                Id = Guid.NewGuid().ToString(),
                Text = text,
                Sender = sender,
                UserId = userId,
                Created = DateTime.Now
            };
            // Save creates the Messages folder if it does not exist yet.
            Save(message, Path.Combine("Messages", message.Id + ".xml"));
        }

        #endregion

        #region Лицензии и терминал

        /// <summary>
        /// Установить файл лицензии в папку лицензий экземпляра под его именем. Существующий
        /// файл заменяется только при overwrite.
        /// </summary>
        public void AddLicenseFile(string path, string content, bool overwrite)
        {
            if (currentApp == null)
                throw new InvalidOperationException("Не выбран экземпляр приложения.");
            string folder = currentApp.Folders.LicenseFolder;
            Directory.CreateDirectory(folder);
            // Only the file name of path is kept, so "C:\x\dev.lic" is installed as dev.lic in the
            // instance license folder.
            string target = Path.Combine(folder, Path.GetFileName(path));
            if (File.Exists(target) && !overwrite)
                throw new IOException(string.Format("Файл лицензии '{0}' уже установлен.", Path.GetFileName(path)));
            // The content is written as UTF-8 without a byte order mark, the same encoding Save
            // uses.
            File.WriteAllText(target, content, new UTF8Encoding(false));
        }

        /// <summary>
        /// Выгрузить базу на подключенный терминал: синхронизатор платформы
        /// (Alnotor.MobileSMARTS.Synchronizer.dll в папке платформы) выгружает папку данных
        /// экземпляра вместе с её appInfo.xml. Ошибка выгрузки выбрасывается.
        /// </summary>
        public void UploadBase()
        {
            if (currentApp == null)
                throw new InvalidOperationException("Не выбран экземпляр приложения.");
            string library = Path.Combine(FolderInfo.GetPlatformInstallDir(), "Alnotor.MobileSMARTS.Synchronizer.dll");
            if (!File.Exists(library))
                throw new FileNotFoundException("Синхронизатор Mobile SMARTS не установлен.", library);
            // appInfo.xml is written into the data folder before the upload, so it goes to the
            // terminal with the data.
            AppsManager.SaveObjectToFile(currentApp.CreateAppInstanceInfo(true), Path.Combine(DataFolder, "appInfo.xml"));

            // The synchronizer is loaded by reflection; GetType with true throws if the type is
            // not in the library.
            Type type = System.Reflection.Assembly.LoadFrom(library).GetType("Alnotor.MobileSMARTS.Synchronizer", true);
            object synchronizer = Activator.CreateInstance(type);
            type.GetProperty("DefaultFolder").SetValue(synchronizer, DataFolder, null);
            var completed = new UploadCompleted();
            var workCompleted = type.GetEvent("WorkCompleted");
            // The handler is bound to OnWorkCompleted through the event's own delegate type, so it
            // fits whatever signature the event declares.
            workCompleted.AddEventHandler(synchronizer, Delegate.CreateDelegate(workCompleted.EventHandlerType, completed, typeof(UploadCompleted).GetMethod("OnWorkCompleted")));
            // The parameterless Upload overload is called directly; Error is read right after it
            // returns, so only a WorkCompleted raised before then counts.
            type.GetMethod("Upload", Type.EmptyTypes).Invoke(synchronizer, null);
            if (completed.Error != null)
                throw completed.Error;
        }

        /// <summary>
        /// Итог выгрузки, который синхронизатор сообщает событием WorkCompleted (WorkCompleteInfo.Result - ошибка или null).
        /// </summary>
        private class UploadCompleted
        {
            /// <summary>
            /// Set by OnWorkCompleted; it stays null when no error is reported.
            /// </summary>
            public Exception Error;

            public void OnWorkCompleted(object sender, EventArgs info)
            {
                // Result is read by reflection from the event data; a value that is not an
                // Exception counts as success.
                Error = info.GetType().GetProperty("Result").GetValue(info, null) as Exception;
            }
        }

        #endregion

        #region Файлы

        /// <summary>
        /// Returns null when the file is missing or holds another type; parse and read errors are
        /// not caught.
        /// </summary>
        private T Load<T>(string relativeName) where T : class
        {
            string path = Path.Combine(DataFolder, relativeName);
            if (!File.Exists(path))
                return null;
            return Serializer.Deserialize(File.ReadAllText(path)) as T;
        }

        private void Save(object obj, string relativeName)
        {
            string path = Path.Combine(DataFolder, relativeName);
            // Parent folders such as Messages are created first; an existing file is replaced.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, Serializer.Serialize(obj), new UTF8Encoding(false));
        }

        private string TableFileName(string tableName)
        {
            return SafeFileName(tableName) + ".xml";
        }

        private string VersionFile(string name)
        {
            // Name "environment" maps to Versions/environment.ver in the data folder.
            return Path.Combine(Path.Combine(DataFolder, "Versions"), SafeFileName(name) + ".ver");
        }

        private static string ReadVersion(string file)
        {
            // Whitespace and line endings are trimmed so the text parses as a number.
            return File.Exists(file) ? File.ReadAllText(file).Trim() : "";
        }

        private static void WriteVersion(string file, int version)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, version.ToString());
        }

        private static string SafeFileName(string name)
        {
            // Each character not allowed in a file name becomes '_', so "A/7" gives "A_7"; name
            // must not be null.
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name;
        }

        #endregion
    }
}
