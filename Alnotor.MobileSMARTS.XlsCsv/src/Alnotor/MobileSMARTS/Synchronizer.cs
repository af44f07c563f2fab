/*
 * Moves warehouse data between local folders and a storage connector. Upload reads the
 * environment, products, pallets, tables, cells and documents through the input converter and
 * pushes them to the connector. Download pulls finished documents from the connector, writes them
 * through the output converters and removes them from the connector. SelectApp must run first,
 * because it creates the connector and sets the app instance that both paths use. Progress goes
 * through OnProgress, which accumulates a running total and raises ProgressChanged; Download,
 * Upload, Synchronize and GetTerminalId finish by raising WorkCompleted with null, a caught
 * exception or the terminal id. The Begin* methods run the same entry points on a new thread, and
 * the static curSync lets static helpers report through the most recently constructed instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Threading;
using Alnotor.DataCollection;
using Alnotor.DataCollection.DataAccess;
using Alnotor.DataCollection.Xml;


namespace Alnotor.MobileSMARTS
{
    #region *.Synchronizer.cs

    /// <summary>
    ///	Синхронизатор
    /// </summary>
    public partial class Synchronizer
    {
        /// <summary>
        /// Shared by every instance and created lazily on first access to Serializer.
        /// </summary>
        private static Alnotor.DataCollection.Xml.XmlSerializer serializer = null;
        internal static XmlSerializer Serializer
        {
            get
            {
                if (serializer == null)
                {
                    serializer = new XmlSerializer();
                    // Every type in the assembly that holds WarehouseModelReference is registered,
                    // so deserialization can resolve any warehouse model type by name.
                    Assembly assembly = typeof(Alnotor.Warehouse.WarehouseModelReference).Assembly;

                    Type[] types = assembly.GetTypes();
                    foreach (Type type in types)
                    {
                        serializer.TypeProvider.Add(type);
                    }

                    SerializationContext.TryOutNamespaces.Add("Alnotor.Warehouse");
                    SerializationContext.TryOutNamespaces.Add("Alnotor.DataCollection");
                }
                return serializer;
            }
        }

        /// <summary>
        /// Static and shared by all instances; Download, Upload and Synchronize assign it to the
        /// executing thread's CurrentCulture before doing any work, and it is not restored
        /// afterwards.
        /// </summary>
        public static CultureInfo CultureInfo = CultureInfo.CurrentCulture;
        /// <summary>
        /// Overwritten by every constructor call; ShowOnProgress reports through whichever instance
        /// was created last.
        /// </summary>
        public static Synchronizer curSync = null;

        public Synchronizer()
        {
            curSync = this;
        }

        /// <summary>
        /// A null object becomes an empty string, which LoadObjectFromString maps back to null, so
        /// null survives a save and load round trip.
        /// </summary>
        private static string SaveObjectToString(Object obj)
        {
            if (obj == null)
            {
                return "";
            }
            return Serializer.Serialize(obj);
        }

        private static Object LoadObjectFromString(string objectXml)
        {
            if (objectXml == null || objectXml == "")
            {
                return null;
            }
            return Serializer.Deserialize(objectXml);
        }

        /// <summary>
        /// Overwrites any existing file (append is false); Encoding.UTF8 makes StreamWriter write a
        /// byte order mark before the content.
        /// </summary>
        private static void SaveXmlContent(string filename, string content)
        {
            using (StreamWriter sw = new StreamWriter(filename, false, System.Text.Encoding.UTF8))
            {
                sw.Write(content);
            }
        }

        /// <summary>
        /// A missing file yields "", which LoadObjectFromString turns into null, so callers cannot
        /// tell a missing file from a saved null object.
        /// </summary>
        private static string LoadXmlContent(string filename)
        {
            if (!File.Exists(filename))
            {
                return "";
            }
            string result = "";

            using (StreamReader sr = new StreamReader(filename))
            {
                result = sr.ReadToEnd();
            }

            return result;
        }

        /// <summary>
        /// Read errors from LoadXmlContent are outside the try and propagate. Only deserialization
        /// failures are caught: they are shown as an error progress message, logged, and turned
        /// into null. A missing file returns null with no message. Callers use an "as" cast, so a
        /// wrong type also ends as null.
        /// </summary>
        internal object LoadObjectFromFile(string fileName)
        {
            string objectXml = LoadXmlContent(fileName);
            try
            {
                return LoadObjectFromString(objectXml);
            }
            catch (Exception exc)
            {
                OnProgress(0, string.Format("Не удалось загрузить файл {0}", fileName), true);
                Log.Write("Syncronizer::LoadObjectFromFile failed", exc);

                return null;
            }
        }

        private static void SaveObjectToFile(Object obj, string fileName)
        {
            string objectXml = SaveObjectToString(obj);
            SaveXmlContent(fileName, objectXml);
        }

        private static void SaveProducts(Alnotor.Warehouse.ProductsBook products, string folder)
        {
            
        }

        /// <summary>
        /// These are plain paths with no checks here; UploadInternal and DownloadInternal only
        /// require UploadFolder and DownloadFolder to be non-empty.
        /// </summary>
        string uploadFolder = null;
        string downloadFolder = null;
        /// <summary>
        /// When empty, BackupUpload leaves the file in place. UploadDocuments passes this folder to
        /// ExchangeHelper.BackupFile after each successful document.
        /// </summary>
        string uploadArchiveFolder = null;
        string downloadArchiveFolder = null;
        string licenseFolder = null;
        string secondlicenseFolder = null;

        /// <summary>
        /// Папка с выгружаемыми документами
        /// </summary>
        public string UploadFolder
        {
            get { return uploadFolder; }
            set { uploadFolder = value; }
        }

        /// <summary>
        /// Папка для принимаемых документов
        /// </summary>
        public string DownloadFolder
        {
            get { return downloadFolder; }
            set { downloadFolder = value; }
        }

        /// <summary>
        /// Папка для сохранения выгруженных файлов
        /// </summary>
        public string UploadArchiveFolder
        {
            get { return uploadArchiveFolder; }
            set { uploadArchiveFolder = value; }
        }

        /// <summary>
        /// Папка для сохранения загруженных файлов
        /// </summary>
        public string DownloadArchiveFolder
        {
            get { return downloadArchiveFolder; }
            set { downloadArchiveFolder = value; }
        }

        /// <summary>
        /// Папка с лицензионными файлами
        /// </summary>
        public string LicenseFolder
        {
            get { return licenseFolder; }
            set { licenseFolder = value; }
        }

        /// <summary>
        /// Папка со вторыми лицензионными файлами
        /// </summary>
        public string SecondLicenseFolder
        {
            get { return secondlicenseFolder; }
            set { secondlicenseFolder = value; }
        }

        /// <summary>
        /// Получение из папки с данными файла Количественных политик (если такой есть)
        /// </summary>
        /// <returns></returns>
        public string GetQuantityPoliciesFileName()
        {
            // The static name is a pipe-separated list of base names tried in order. For
            // "QuantityPolicies|qty_pol", QuantityPolicies.xml is checked first and qty_pol.xml
            // second, both inside uploadFolder. The first file that exists wins, and null is
            // returned when none exists. Path.Combine throws if uploadFolder is null.
            string prefered = quantityPoliciesFileName;
            string[] files = prefered.Split('|');

            string used = null;

            foreach (var item in files)
            {
                string filename = Path.Combine(uploadFolder, item + ".xml");
                if (File.Exists(filename))
                {
                    used = filename;
                    break;
                }
            }

            return used;
        }

        /// <summary>
        /// Получение количественных политик (если они есть)
        /// </summary>
        /// <returns></returns>
        public Alnotor.Warehouse.QuantityPolicyCollection GetQuantityPolicies()
        {
            string fileName = GetQuantityPoliciesFileName();

            if (fileName == null || fileName == "")
            {
                return null;
            }

            // Null also comes back when the file fails to deserialize or holds another type.
            return LoadObjectFromFile(fileName) as Alnotor.Warehouse.QuantityPolicyCollection;
        }

        #region Licensing

        /// <summary>
        /// Passes both license folders, the connected device id, the app instance and the
        /// environment id to LicenseManager. The environment id is empty while no environment is
        /// loaded. Any failure is logged with the device id and rethrown, and callers turn it into
        /// a demo-mode message.
        /// </summary>
        private void CheckLicense()
        {
            string connectedDeviceId = "";

            try
            {
                // Reading the id inside the try means a connector failure here is logged too, with
                // an empty device id.
                connectedDeviceId = _connector.GetConnectedDeviceId();


                Alnotor.Licensing.LicenseManager.CheckLicense(new[] { LicenseFolder, SecondLicenseFolder }, connectedDeviceId, _appInstance, "", environment == null ? "" : environment.Id, Alnotor.Licensing.LicenseManager.DeviceType.Full, false);
            }
            catch (Exception exception)
            {
                Log.Write(string.Format("Ошибка проверки лицензии для терминала '{0}'",connectedDeviceId),exception);
                // A bare throw keeps the original stack trace for the caller's catch.
                throw;
            }
        }

        #endregion

    }
    #endregion

    #region *.Synchronizer.Event.cs
    /// <summary>
    ///	Синхронизатор
    /// </summary>
    public partial class Synchronizer
    {
        /// <summary>
        /// Holds the running progress total. OnWorkCompleted resets it to null, so the next
        /// operation starts counting from zero.
        /// </summary>
        ProgressInfo currentProgressInfo = null;

        /// <summary>
        /// Последняя протоколированная информация
        /// </summary>
        public ProgressInfo CurrentProgressInfo
        {
            get { return currentProgressInfo; }
        }

        /// <summary>
        /// Событие получения протоколированной информации
        /// </summary>
        public event ProgressEventHandler ProgressChanged;

        /// <summary>
        /// Протоколирование информации для оперативного вывода на экран
        /// </summary>
        /// <param name="progress">Полезность/важность протоколируемой информации</param>
        /// <param name="message">Выводимая на экран информация</param>
        /// <param name="iserror">Была ли ошибка</param>
        internal static void ShowOnProgress(int progress, string message, bool iserror)
        {
            // If no Synchronizer has been constructed yet, the message is dropped.
            if (curSync != null)
            {
                curSync.OnProgress(progress, message, iserror);
            }
        }

        /// <summary>
        /// Протоколирование информации для оперативного вывода на экран
        /// </summary>
        /// <param name="progress">Полезность/важность протоколируемой информации</param>
        /// <param name="message">Выводимая на экран информация</param>
        /// <param name="iserror">Была ли ошибка</param>
        /// <param name="ex">Ошибка</param>
        public void OnProgress(int progress, string message, bool iserror, Exception ex = null)
        {

            // The exception text is appended on a new line after the caller's message.
            if (ex != null)
            {
                message = string.Format("{0}\r\n{1}", message, ex.Message);
            }

            if (currentProgressInfo == null)
            {
                currentProgressInfo = new ProgressInfo(progress, message, iserror);
            }
            else
            {
                // A new ProgressInfo is built with the step added to the previous total. For
                // example, a total of 10 plus OnProgress(10, ...) gives 20, while OnProgress(0,
                // ...) only changes the message.
                currentProgressInfo = new ProgressInfo(currentProgressInfo.Progress + progress, message, iserror);
            }

            // Handlers run synchronously on the calling thread, which is a worker thread when a
            // Begin* method started the work, so UI subscribers must marshal.
            if (ProgressChanged != null)
            {
                ProgressChanged(this, currentProgressInfo);
            }
        }

        /// <summary>
        /// Событие окончания работы
        /// </summary>
        public event WorkCompletedEventHandler WorkCompleted;

        /// <summary>
        /// Clears the progress total before notifying. The result is null on success, the caught
        /// exception on failure, or the id string from GetTerminalId.
        /// </summary>
        private void OnWorkCompleted(Object result, string description)
        {
            currentProgressInfo = null;

            if (WorkCompleted != null)
            {
                WorkCompleted(this, new WorkCompleteInfo(result, description));
            }
        }

    }
    #endregion

    #region *.Synchronizer.Fields.cs
    /// <summary>
    ///	Синхронизатор.
    /// </summary>
	public partial class Synchronizer
	{
        /// <summary>
        /// Set and cleared by Download, Upload and Synchronize; GetTerminalId does not touch it.
        /// </summary>
        bool isBusy = false;

        public bool IsBusy
        {
            get { return isBusy; }
        }

        IDataConverter dataConverter;
        /// <summary>
        /// Конвертер для входных данных
        /// </summary>
        public IDataConverter DataConverter
        {
            get { return dataConverter; }
            set { dataConverter = value; }
        }

        /// <summary>
        /// When this list is empty, DownloadInternal exports through dataConverter instead;
        /// otherwise only the converters in the list are used.
        /// </summary>
        List<IDataConverter> outputDataConverters = new List<IDataConverter>();

        /// <summary>
        /// Коллекция конвертеров для выходных данных
        /// </summary>
        public List<IDataConverter> OutputDataConverters
        {
            get { return outputDataConverters; }
        }

        /// <summary>
        /// Copies the file into the archive folder under a "dd.MM.yy HH.mm " prefix and then
        /// deletes the original. The delete runs only if the copy did not throw. Overwrite is true,
        /// so a second backup of the same name within the same minute replaces the first.
        /// </summary>
        void BackupUpload(string file)
        {
            if (uploadArchiveFolder == null || uploadArchiveFolder == "")
            {
                return;
            }

            File.Copy(file, Path.Combine(uploadArchiveFolder, DateTime.Now.ToString("dd.MM.yy HH.mm") + " " + Path.GetFileName(file)),true);
            File.Delete(file);
        }

        /// <summary>
        /// Built on first access around the connector that exists at that moment, so that first
        /// access should come after SelectApp.
        /// </summary>
        Alnotor.Warehouse.IStorageAccessProvider exchangeProvider = null;
        internal Alnotor.Warehouse.IStorageAccessProvider ExchangeProvider
		{
			get
			{
				if (exchangeProvider == null)
				{
                    exchangeProvider = new Alnotor.Warehouse.ComBasedStorageAccessProvider(_connector);
				}
				return exchangeProvider;
			}
		}

        /// <summary>
        /// Null means no configuration has been loaded yet: UploadDocuments then does nothing and
        /// CheckDocumentType accepts any document.
        /// </summary>
        Alnotor.Warehouse.Environment environment = null;

        /// <summary>
        /// Set by SelectApp. UploadInternal and DownloadInternal dereference it for the license
        /// check, and DownloadInternal also does so for each finished document, so SelectApp must
        /// precede them.
        /// </summary>
        Alnotor.Infrastructure.AppInstance _appInstance = null;

        Alnotor.Warehouse.StorageConnector _connector;
        /// <summary>
        /// Объект коннектора
        /// </summary>
        public Alnotor.Warehouse.StorageConnector Connector
        {
            get
            {
                return _connector;
            }
        }

        /// <summary>
        /// Failures are reported as progress errors and not rethrown, so the upload goes on to
        /// pallets.
        /// </summary>
        void UploadProductsBook()
        {
            try
            {
                string filename = dataConverter.GetProductsFileName();

                // The import runs only when ExchangeInfo asks for it for this file and the
                // connector's products version. The version is recorded only after
                // ImportProductsAndUpload returns without throwing.
                if (ExchangeInfo.IsNeedConvertXml(filename, _connector.GetProductsVersion()))
                {
                    OnProgress(0, "Обработка справочника номенклатуры: " + filename, false);
                    dataConverter.ImportProductsAndUpload(OverwriteExistingProducts);
                    ExchangeInfo.SetConvertInfoXml(filename, _connector.GetProductsVersion());
                }
            }
            catch (Exception exc)
            {
                OnProgress(0, "Ошибка при загрузке номенклатуры из файла.", true, exc);
            }
        }

        void UploadPallets()
        {
            try
            {
                string filename = dataConverter.GetPalletsFileName();

                // Pallets are checked against an empty version, so only the file itself decides
                // whether they are converted.
                if (ExchangeInfo.IsNeedConvertXml(filename, String.Empty))
                {
                    OnProgress(0, "Обработка справочника паллет", false);
                    dataConverter.ImportPalletsAndUpload();
                    ExchangeInfo.SetConvertInfoXml(filename, String.Empty);
                    OnProgress(0, "Выгрузка паллет успешно завершена.", false);
                }
            }
            catch (Exception exc)
            {
                // Unlike the other reference uploads, a pallet failure is wrapped and rethrown.
                // This stops UploadInternal before tables, cells, the license check and documents,
                // and Upload reports it through WorkCompleted.
                throw new Exception("При загрузке паллет из файла возникла ошибка: " + exc.Message, exc);
            }
        }

        void UploadTables()
        {
            // Kept outside the loop so the catch can name the table file that was being processed
            // when the error happened.
            string filename = String.Empty;
            try
            {
                if (environment == null)
                {
                    // UploadInternal has already run UploadEnvironment, so this branch matters
                    // only if environment is still null at this point.
                    UploadEnvironment();
                }
                bool tablesWasFound = false;
                // The try wraps the whole loop, so one failing table skips every table after it in
                // environment.Tables.
                foreach (Alnotor.Warehouse.DocumentTableInfo table in environment.Tables)
                {
                    filename = dataConverter.GetTableFilename(table.Name);
                    // A table is imported only if its file exists and ExchangeInfo asks for
                    // conversion at the connector's version for that table. The "Обработка таблиц"
                    // header is shown once, before the first table that qualifies.
                    if ((File.Exists(filename)) && (ExchangeInfo.IsNeedConvertXml(filename, this._connector.GetTableVersion(table.Name))))
                    {
                        if (!(tablesWasFound))
                        {
                            OnProgress(0, "Обработка таблиц", false);
                            tablesWasFound = true;
                        }
                        OnProgress(0, "Обработка таблицы: \t" + table.Name, false);
                        dataConverter.ImportTableAndUpload(table);
                        OnProgress(0, "Таблица успешно выгружена: \t" + table.Name, false);
                        ExchangeInfo.SetConvertInfoXml(filename, this._connector.GetTableVersion(table.Name));
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Write("UploadTable error", exc);
                OnProgress(0, string.Format("Ошибка при загрузке таблицы: '{0}'.", filename), true);
            }
        }

        void UploadEnvironment()
        {
            // A configuration file in the upload folder takes precedence and is pushed to the
            // connector. If the file is missing or fails to load, the connector's own environment
            // is used and nothing is pushed.
            string envfile = Path.Combine(uploadFolder, environmentFileName);
            if (File.Exists(envfile))
            {
                environment = LoadObjectFromFile(envfile) as Alnotor.Warehouse.Environment;
                if (environment != null)
                {
                    _connector.SetEnvironment(environment);
                    OnProgress(0, "Конфигурация выгружена.", false);
                    return;
                }
            }
            environment = _connector.GetEnvironment();
            OnProgress(0, "Выгрузка конфигурации пропущена.", false);
        }

        /// <summary>
        /// A version of 0 becomes an empty string; any other value becomes its decimal text, so 7
        /// becomes "7".
        /// </summary>
        private string EnvironmentVersionString()
        {
            string result = string.Empty;
            var envVersion = _connector.GetEnvironmentVersion();
            
            if (envVersion != 0)
            {
                result = envVersion.ToString();
            }
            
            return result;
        }

        void UploadCells()
        {
            try
            {
                string filename = dataConverter.GetCellsFileName();
                // Cells are gated on the environment version, not on a version of their own.
                if (ExchangeInfo.IsNeedConvertXml(filename, this.EnvironmentVersionString()))
                {
                    OnProgress(0, "Выгрузка ячеек", false);
                    dataConverter.ImportCellsAndUpload(OverwriteExistingCells);
                    OnProgress(0, "Выгрузка ячеек успешно завершена.", false);
                    ExchangeInfo.SetConvertInfoXml(filename, this.EnvironmentVersionString());
                }
            }
            catch (Exception exc)
            {
                Log.Write("UploadCells error.", exc);
                OnProgress(0, "При выгрузке ячеек произошла ошибка: " + exc.Message, true);
            }
        }

        /// <summary>
        /// The per-file try lets the loop go on after a failed document; the failure is reported
        /// and logged. Files that do not exist are skipped and not counted. Only documents imported
        /// without error are archived and counted. For example, with 3 files where one fails, the
        /// summary says 2 were uploaded and is flagged as an error. Errors never leave this method,
        /// so Upload still completes with a null result.
        /// </summary>
        void UploadDocuments()
        {   
            if (environment == null)
            {
                return;
            }

            string[] files = dataConverter.GetDocumentFilenames();

            if (files != null)
            {

                OnProgress(0, "Найдено " + files.Length + " документов для выгрузки.",false);
                bool hasError = false;
                int loaded = 0;
                foreach (string file in files)
                {
                    try
                    {
                        if (File.Exists(file))
                        {
                            OnProgress(0, "Выгрузка документа: " + file, false);
                            dataConverter.ImportDocumentAndUpload(file);
                            OnProgress(0, "Документ выгружен успешно: " + file, false);
                            ExchangeHelper.BackupFile(uploadArchiveFolder, file);
                            loaded++;
                        }
                    }
                    catch (Exception exc)
                    {
                        Log.Write("UploadDocuments failed", exc);
                        OnProgress(0, "При загрузке документа " + file + " из файла произошла ошибка: " + exc.Message, true);
                        hasError = true;
                    }
                }
                string message = hasError ? "Выгрузка документов завершена с ошибками. " + loaded + " документов выгружено." : "Выгрузка документов успешно завершена. " + loaded + " документов выгружено.";
                OnProgress(0, message, hasError);
            }

        }

        /// <summary>
        /// Assigned only inside GetProductsBook, so once loaded it is returned as is on every later
        /// call.
        /// </summary>
        Alnotor.Warehouse.ProductsBook productsBook = null;

        public Alnotor.Warehouse.ProductsBook GetProductsBook()
        {
            if (productsBook != null)
            {
                return productsBook;
            }

            // The local file is preferred. If it is absent, or LoadObjectFromFile returns null,
            // the book is taken from the connector.
            string filename = Path.Combine(UploadFolder, "Alnotor.Warehouse.ProductsBook.xml");
            if (File.Exists(filename))
            {
                productsBook = LoadObjectFromFile(filename) as Alnotor.Warehouse.ProductsBook;
            }
            if (productsBook == null)
            {
                productsBook = _connector.GetProducts();
            }
            return productsBook;
        }

        public void SetLocalProductsTrie()
        {
            var productsFile = Path.Combine(UploadFolder, "Alnotor.Warehouse.ProductsBook.xml");
            var trieLocal = Path.Combine(UploadFolder, "products.trie");
		}

        Alnotor.Warehouse.PalletsBook palletsBook = null;

        /// <summary>
        /// A missing file leaves any previously loaded book in place, while a file that fails to
        /// load replaces it with null.
        /// </summary>
        public void PreloadPallets()
        {
            string filename = Path.Combine(UploadFolder, palletsBookFileName);
            if (File.Exists(filename))
            {
                palletsBook = LoadObjectFromFile(filename) as Alnotor.Warehouse.PalletsBook;
            }
        }

        /// <summary>
        /// With no environment loaded, every document type is accepted; otherwise DocumentTypeName
        /// must be found in environment.DocumentTypes.
        /// </summary>
        public bool CheckDocumentType(Alnotor.Warehouse.Document doc)
        {
            if (environment == null)
            {
                return true;
            }

            if (environment.DocumentTypes.FindByName(doc.DocumentTypeName) == null)
            {
                return false;
            }

            return true;
        }
	}

    #endregion
    #region *.Synchronizer.Methods.cs

    /// <summary>
    /// Синхронизатор.
    /// </summary>
    public partial class Synchronizer
    {

        /// <summary>
        /// The order matters. The environment comes first because tables read environment.Tables
        /// and documents require environment. The license is checked after the reference data and
        /// before documents. A missing UploadFolder throws SyncException, but a lost connection
        /// only reports an error and returns, so Upload then completes with a null result.
        /// </summary>
        void UploadInternal(bool checkLicense)
        {
            if (String.IsNullOrEmpty(UploadFolder))
            {
                throw new SyncException("Не задана папка с выгружаемыми документами.");
            }

            if (dataConverter != null)
            {
                // The NotReadFirstString setter reaches only the converter assigned at that
                // moment, so the value is copied again here in case DataConverter was replaced
                // afterwards.
                dataConverter.NotReadFirstString = notReadFirstString;
            }

            if (!_connector.CheckConnection())
            {
                OnProgress(0, "Отсутствует подключение", true);
                return;
            }

            UploadEnvironment();
            UploadProductsBook();
            UploadPallets();
            UploadTables();
            UploadCells();

            // The license is checked only when requested, the settings exist and DeviceMode is on.
            // A failure becomes a demo-mode error message and documents are still uploaded; both
            // outcomes add 10 to the progress total.
            if (checkLicense && _appInstance.CacheSettings != null && _appInstance.CacheSettings.DeviceMode)
            {
                try
                {
                    CheckLicense();
                    OnProgress(10, "Лицензия проверена.", false);
                }
                catch (Exception exc)
                {
                    OnProgress(10, "Режим ДЕМО. Загружаются только три строки документа. " + exc.Message, true);
                }
            }

            OnProgress(0, "Обработка документов", false);
            UploadDocuments();
        }

        /// <summary>
        /// Reads only until the first element and returns its name, or "" if there is none. A null
        /// XmlResolver keeps external resources such as DTDs from being fetched. Malformed XML or a
        /// missing file throws from Read.
        /// </summary>
        string GetLocalXMLFileRootElementName(string fileName)
        {
            using (System.Xml.XmlTextReader textreader = new System.Xml.XmlTextReader(fileName))
            {
                textreader.XmlResolver = null;
                while (textreader.Read())
                {
                    if (textreader.NodeType == System.Xml.XmlNodeType.Element)
                    {
                        return textreader.Name;
                    }
                }
            }

            return "";
        }

        bool CheckLocalFileIsXMLTableFile(string fileName)
        {
            string ext = Path.GetExtension(fileName);
            // The extension check ignores case, so "a.XML" passes; the root must then be
            // "DocumentTable", also ignoring case.
            if (string.Compare(ext, ".xml", true) != 0)
            {
                return false;
            }

            return string.Compare(GetLocalXMLFileRootElementName(fileName), "DocumentTable", true) == 0;
        }

        bool CheckLocalFileIsDocumentFile(string fileName)
        {
            // No extension check here, unlike the table check: only the root element name
            // "Document" decides.
            return string.Compare(GetLocalXMLFileRootElementName(fileName), "Document", true) == 0;
        }

        Alnotor.Warehouse.Document LoadLocalDocumentSafe(string fileName)
        {
            // The root-name read happens outside LoadObjectFromFile's try, so a malformed or
            // missing file throws here instead of returning null.
            if (!CheckLocalFileIsDocumentFile(fileName))
            {
                return null;
            }

            return LoadObjectFromFile(fileName) as Alnotor.Warehouse.Document;
        }

        /// <summary>
        /// Defaults to false, so documents exported without error are removed from the connector.
        /// </summary>
        private bool notDeleteCompletedDocuments = false;
        /// <summary>
        /// Удалять ли с сервера обработанные документы. true - не удалять, false - удалить
        /// </summary>
        public bool NotDeleteCompletedDocuments
        {
            get
            {
                return notDeleteCompletedDocuments;
            }

            set
            {
                notDeleteCompletedDocuments = value;
            }
        }

        private bool notReadFirstString;

        public bool NotReadFirstString
        {
            get { return notReadFirstString; }
            // Forwards the value to the current converter; both internal runs copy it again before
            // starting.
            set
            {
                notReadFirstString = value;
                if (dataConverter != null)
                {
                    dataConverter.NotReadFirstString = value;
                }
            }
        }

        // Перезаписывать ли существующие товары при выгрузке справочника товаров. Рекомендуется обновлять редко (т.к. от этого тормозит поиск товаров).
        public bool OverwriteExistingProducts { get; set; }

        // Перезаписывать ли существующие Ячейки при выгрузке таблиц ячеек. Рекомендуется обновлять редко (т.к. от этого тормозит работа).
        public bool OverwriteExistingCells { get; set; }

        // Проверка наличия в папке установлленных файлов справочника номенклатуры и тома с файлами справочника
        private bool IsTerminalProductsDifferent()
        {
            // Returns true if any of these eight files is missing from the upload folder.
            if (!File.Exists(Path.Combine(UploadFolder, "Alnotor.Warehouse.ProductsBook.xml")) ||
                !File.Exists(Path.Combine(UploadFolder, "productsIndex.txt")) ||
                !File.Exists(Path.Combine(UploadFolder, "products.ver")) ||
                !File.Exists(Path.Combine(UploadFolder, "products.trie")) ||
                !File.Exists(Path.Combine(UploadFolder, "products.trie.1")) ||
                !File.Exists(Path.Combine(UploadFolder, "products.trie.2")) ||
                !File.Exists(Path.Combine(UploadFolder, "products.trie.3")) ||
                !File.Exists(Path.Combine(UploadFolder, "update.txt"))
                )
            {
                return true;
            }
            else
            {
                // Otherwise the first line of products.ver is compared with the connector's
                // products version, both trimmed. " 42 " against "42" gives false; an empty file
                // gives true, because an empty version never counts as a match.
                string test_string = "";
                using (StreamReader local_text = File.OpenText(Path.Combine(UploadFolder, "products.ver")))
                {
                    test_string = local_text.ReadLine();
                    if (test_string == null) test_string = "";
                }
                string base_string = _connector.GetProductsVersion();
                if ((test_string.Trim() == base_string.Trim()) && (test_string.Trim() != ""))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Export failures do not stop the loop. The last caught exception is kept and rethrown
        /// after every document has been handled, so Download still reports failure. Earlier
        /// failures are only logged and shown as progress.
        /// </summary>
        void DownloadInternal(bool checkLicense)
        {
            Exception exception = null;

            try
            {
                if (string.IsNullOrEmpty(DownloadFolder))
                {
                    throw new SyncException("Не задана папка для загрузки документов.");
                }

                if (dataConverter != null)
                {
                    dataConverter.NotReadFirstString = notReadFirstString;
                }

                if (!_connector.CheckConnection())
                {
                    OnProgress(0, "Отсутствует подключение", true);
                    return;
                }

                // Download always takes the environment from the connector and ignores any local
                // configuration file.
                environment = _connector.GetEnvironment();

                OnProgress(0, "Обработка справочника номенклатуры", false);

                _connector.EnableProductsSearch(); 

                OnProgress(0, "Обработка документов", false);

                // A second EnableProductsSearch call is made only if the static flag still reports
                // search as unavailable after the first call.
                if (!Alnotor.Warehouse.ProductsBook.ProductsSearchAvaible)
                {
                    _connector.EnableProductsSearch();
                }

                var documents = this._connector.GetDocuments(null, false);

                // Same license gate as in UploadInternal: a failure adds 10 progress with a
                // demo-mode message and the download continues.
                if (checkLicense && _appInstance.CacheSettings != null && _appInstance.CacheSettings.DeviceMode)
                {
                    try
                    {
                        CheckLicense();
                        OnProgress(10, "Лицензия проверена.", false);
                    }
                    catch (Exception exc)
                    {
                        OnProgress(10, "Режим ДЕМО. Загружаются только три строки документа. " + exc.Message, true);
                    }
                }

                foreach (Alnotor.Warehouse.Document doc in documents)
                {
                    // Unfinished documents are skipped and stay on the connector.
                    if (doc.Finished)
                    {
                        // In server mode, documents stored under a count restriction are flagged
                        // with the device id, but they are still exported.
                        if (doc.LicenseStatus == Alnotor.Warehouse.LicenseStatus.CountRestriction && _appInstance.GetSettings().ServerMode)
                        {
                            OnProgress(0, string.Format("Документ был загружен на сервер с обрезкой до трёх строк, так как не прошла проверку лицензия для терминала '{0}'!", doc.DeviceId),true);
                        }

                        var isError = false;
                        if (outputDataConverters.Count == 0)
                        {
                            try
                            {
                                dataConverter.ExportDocument(doc);
                                OnProgress(0, string.Format("Загрузка документа '{0}' в формат '{1}'", doc.Name, dataConverter.GetExtension()), false);
                            }
                            catch (Exception exc)
                            {
                                Log.Write(string.Format("Загрузка документа '{0} - {1}'", doc.Id, doc.Name), exc);
                                OnProgress(0, string.Format("Загрузка документа '{0}' в формат '{1}' не удалась! {2}\r\nПодробнее смотрите файл лога ошибок!", doc.Name, dataConverter.GetExtension(), exc.Message), true);
                                isError = true;
                                exception = exc;
                            }
                        }
                        else
                        {
                            // Every output converter is tried even after an earlier one fails for
                            // the same document.
                            foreach (IDataConverter converter in outputDataConverters)
                            {
                                try
                                {
                                    converter.ExportDocument(doc);
                                    OnProgress(0, string.Format("Загрузка документа '{0}' в формат '{1}'", doc.Name, converter.GetExtension()), false);
                                }
                                catch (Exception exc)
                                {
                                    Log.Write(string.Format("Загрузка документа '{0} - {1}' в формат '{2}'", doc.Id, doc.Name, converter.GetExtension()), exc);
                                    OnProgress(0, string.Format("Загрузка документа '{0}' в формат '{1}' не удалась! {2}\r\nПодробнее смотрите файл лога ошибок!", doc.Name, converter.GetExtension(), exc.Message), true);
                                    isError = true;
                                    exception = exc;
                                }
                            }
                        }
                       
                        // The document is removed only if no converter failed and deletion is not
                        // disabled. With two converters where the second throws, the document
                        // stays on the connector and its exception is recorded.
                        if (!isError && !notDeleteCompletedDocuments)
                        {
                            _connector.RemoveDocument(doc.Id);
                        }
                    }
                }
            }
            catch
            {
                throw;
            }

            if (exception != null)
            {
                throw exception;
            }

        }

        /// <summary>
        /// With no connector yet, an empty id selects the only installed app or asks the user in a
        /// dialog; cancelling returns null and creates no connector. The connector is then created,
        /// registered as the "excel" external system with remote calls off, and pointed at the
        /// chosen app. If a connector already exists, strId is ignored.
        /// </summary>
        public Alnotor.Infrastructure.AppInstance SelectApp(string strId)
        {
            if (_connector == null)
            {
                if (string.IsNullOrEmpty(strId))
                {
                    var appsMan = new Alnotor.Infrastructure.AppsManager();
                    var apps = appsMan.GetAppInstances(true);
                    // Any count other than one, including zero, goes to the selection dialog.
                    if (apps.Count == 1)
                    {
                        _appInstance = apps[0];
                    }
                    else
                    {
                        var frmSelectInfoBase = new Alnotor.Infrastructure.AppSelectForm();
                        frmSelectInfoBase.InstancesForShowing = apps;
                        var result = frmSelectInfoBase.ShowDialog();
                        if (result != System.Windows.Forms.DialogResult.OK)
                        {
                            return null;
                        }
                        else
                        {
                            _appInstance = frmSelectInfoBase.SelectedAppInstance;
                        }
                    }
                    strId = _appInstance.Id;
                }
                _connector = new Warehouse.StorageConnector();
                Alnotor.Licensing.LicenseExternalSystem xl = new Licensing.LicenseExternalSystem();
                xl.Type = "excel";
                xl.RemoteCallsEnabled = false;
                _connector.SetExternalSystemInfo(xl);
                _connector.SelectCurrentApp(strId);
            }

            _connector.EnableProductsSearch();
            // The current app is read back from the connector, so the result reflects its
            // selection rather than the strId argument.
            _appInstance = _connector.GetCurrentApp();
            return _appInstance;
        }


        /// <summary>
        /// If a connector already exists, the given instance is only stored and the connector is
        /// not switched, so _appInstance can differ from the connector's current app. Products
        /// search is enabled only when the connector is created here.
        /// </summary>
        public Alnotor.Infrastructure.AppInstance SelectApp(Alnotor.Infrastructure.AppInstance appInstance)
        {

            if (_connector == null)
            {
                _connector = new Warehouse.StorageConnector();
                Alnotor.Licensing.LicenseExternalSystem xl = new Licensing.LicenseExternalSystem();
                xl.Type = "excel";
                xl.RemoteCallsEnabled = false;
                _connector.SetExternalSystemInfo(xl);
                _connector.SelectCurrentApp(appInstance.Id);
                _connector.EnableProductsSearch();
            }

            _appInstance = appInstance;
            return appInstance;
        }

        /// <summary>
        /// Errors are passed to WorkCompleted but, unlike Upload and Synchronize, are not logged
        /// here. On failure WorkCompleted fires inside the catch, before finally clears isBusy. On
        /// success it fires after isBusy is cleared.
        /// </summary>
        public void Download()
        {
            try
            {
                isBusy = true;
                System.Threading.Thread.CurrentThread.CurrentCulture =  CultureInfo;
                DownloadInternal(true);
            }
            catch (Exception e)
            {
                OnWorkCompleted(e, "Download");
                return;
            }
            finally
            {
                isBusy = false;
            }

            OnWorkCompleted(null,"Download");
        }

        /// <summary>
        /// Same completion order as Download: on failure the exception is logged and WorkCompleted
        /// fires while IsBusy is still true.
        /// </summary>
        public void Upload()
        {
            try
            {
                isBusy = true;
                System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo;
                UploadInternal(true);
            }
            catch (Exception e)
            {
                Log.Write(e);
                OnWorkCompleted(e, "Upload");
                return;
            }
            finally
            {
                isBusy = false;
            }

            OnWorkCompleted(null, "Upload");
        }

        /// <summary>
        /// Reports through WorkCompleted as well as by return value, giving the id on success or
        /// the exception on failure; the return value is "" on failure.
        /// </summary>
        public string GetTerminalId()
        {
            try
            {
                string result = _connector.GetConnectedDeviceId();
                OnWorkCompleted(result, "GetTerminalId");
                return result;
            }
            catch (Exception exception)
            {
                OnWorkCompleted(exception, "GetTerminalId");
                return "";
            }

        }

        private void GetTerminalIdInternal()
        {
            GetTerminalId();
        }
                
        public void BeginSynchronize()
        {
            // A new Thread is a foreground thread by default, so the process waits for it, and
            // event handlers run on it.
            System.Threading.Thread thread = new Thread(new ThreadStart(Synchronize));
            thread.Start();
        }

        /// <summary>
        /// Выгрузка, затем загрузка; WorkCompleted один раз, по окончании обеих.
        /// </summary>
        public void Synchronize()
        {
            try
            {
                isBusy = true;
                System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo;
                // When UploadInternal returns early for lack of a connection, DownloadInternal
                // still runs and checks the connection again. An exception from the upload skips
                // the download entirely.
                UploadInternal(true);
                DownloadInternal(true);
            }
            catch (Exception e)
            {
                Log.Write(e);
                OnWorkCompleted(e, "Synchronize");
                return;
            }
            finally
            {
                isBusy = false;
            }

            OnWorkCompleted(null, "Synchronize");
        }

        public void BeginUpload()
        {
            System.Threading.Thread thread = new Thread(new ThreadStart(Upload));
            thread.Start();
        }

        public void BeginDownload()
        {
            System.Threading.Thread thread = new Thread(new ThreadStart(Download));
            thread.Start();
        }

        public void BeginGetTerminalId()
        {
            System.Threading.Thread thread = new Thread(new ThreadStart(GetTerminalIdInternal));
            thread.Start();
        }
    }
    #endregion

    #region Файлы синхронизации

    /// <summary>
    /// Синхронизатор
    /// </summary>
    public partial class Synchronizer
    {
        /// <summary>
        /// Public static and mutable. UploadEnvironment uses environmentFileName and PreloadPallets
        /// uses palletsBookFileName, each combined with UploadFolder.
        /// </summary>
        public static string productsBookFileName = "Alnotor.Warehouse.ProductsBook.xml";
        public static string unitsBookFileName = "Alnotor.Warehouse.UnitsBook.xml";
        public static string palletsBookFileName = "Alnotor.Warehouse.PalletsBook.xml";
        public static string environmentFileName = "Alnotor.Warehouse.Environment.xml";
        /// <summary>
        /// Pipe-separated candidate base names, tried left to right by GetQuantityPoliciesFileName.
        /// </summary>
        static string quantityPoliciesFileName = "QuantityPolicies|qty_pol";
    }

    #endregion

}///Namespace
