/*
 * Moves data between a desktop exchange folder and a connected handheld device, either a Windows
 * Mobile unit reached through Terminal or an Android device reached through AndroidDevice.
 * Download, Upload and Synchronize each follow the same path. They connect and read appInfo.xml
 * from the exchange folder to learn the database id, optionally check a license, and find the
 * application and documents folders on the device. They then copy files one way, skipping a copy
 * when file sizes match and minute-rounded write times do not call for it. Products book files
 * travel as ProductsBook.zip and are compared by the first line of products.ver. Progress
 * accumulates in ProgressChanged, each run ends with WorkCompleted, and the connected terminal,
 * cached device id, demo flag and busy flags are shared across these calls on one instance.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.Collections;
using System.Runtime.InteropServices;
using System.Net;
using System.Xml;
using Alnotor.DataCollection.Xml;

using Alnotor.Warehouse;
using Alnotor.DataCollection.DataAccess;
using Alnotor.Licensing;

using ICSharpCode.SharpZipLib.Zip;

using System.Collections.Generic;
using Alnotor.Infrastructure;
using System.Linq;


namespace Alnotor.MobileSMARTS
{
	public class Synchronizer 
	{
        /// <summary>
        /// File names of reference books kept both in the exchange folder and in the device
        /// database folder; UploadInternal passes the environment, pallets, classificators and
        /// authorization names to UploadFile, while the products book name goes through the
        /// zip-aware products path.
        /// </summary>
        public const string AUTH_FILENAME = "Alnotor.Warehouse.Authorization.xml";
        public const string PRODUCT_BOOK_FILENAME = "Alnotor.Warehouse.ProductsBook.xml";
        public const string UNITS_BOOK_FILENAME = "Alnotor.Warehouse.UnitsBook.xml";
        public const string PALLETS_BOOK_FILENAME = "Alnotor.Warehouse.PalletsBook.xml";
        public const string CLASSIFICATORS_BOOK_FILENAME = "Alnotor.Warehouse.ClassificatorsBook.xml";
        public const string ENVIRONMENT_FILENAME = "Alnotor.Warehouse.Environment.xml";
        /// <summary>
        /// Exchange folder used when the connected device id has no entry in _terminalFolders; may
        /// stay null, and CheckExchangeFolder rejects a run only when this is empty and the map is
        /// empty too.
        /// </summary>
        private string _defaultFolder = null;
        
        /// <summary>
        /// Built once on first use of Serializer and shared by every instance, so types registered
        /// there are registered a single time per process.
        /// </summary>
        private static Alnotor.DataCollection.Xml.XmlSerializer serializer;

        private ITerminal terminal;

        /// <summary>
        /// Windows shell check for UNC and mapped network paths; it is bound lazily, so a missing
        /// library surfaces only when PathIsNetworkPath first calls it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("shlwapi.dll", EntryPoint = "PathIsNetworkPath")]
        private static extern bool ShellPathIsNetworkPath(string pszPath);

        // Off Windows (Mono) there is no shlwapi to ask: a UNC path is a network path.
        private static bool PathIsNetworkPath(string pszPath)
        {
            // Either exception type means the shell function is unavailable, and both catches fall
            // back to the same prefix test below.
            try
            {
                return ShellPathIsNetworkPath(pszPath);
            }
            catch (DllNotFoundException)
            {
                // Both slash styles count, so \\server\share and //server/share give true, while a
                // drive path such as Z:\data gives false even if the drive is mapped to a share.
                return pszPath.StartsWith(@"\\") || pszPath.StartsWith("//");
            }
            catch (EntryPointNotFoundException)
            {
                return pszPath.StartsWith(@"\\") || pszPath.StartsWith("//");
            }
        }

        /// <summary>
        /// Maps a device id string to that device's exchange folder path; filled only through
        /// SetTerminalFolders and read by ExchangeFolder and CheckExchangeFolder.
        /// </summary>
        IDictionary _terminalFolders = new Hashtable();

        /// <summary>
        /// Starts true and is rewritten by CheckLicense on every license check; while true,
        /// DownloadInternalDocumentFile trims each downloaded document to three rows, so a run that
        /// never checks a license downloads in demo form.
        /// </summary>
        bool demo = true;

        /// <summary>
        /// The seven files that make up a products book; PackProductsToZip joins them with ';' into
        /// the FastZip file filter, and the same names are copied one by one by UploadProductFiles
        /// and CopyProductsFromTerminal and all required by NeedToCopyProductsBookToDevice.
        /// </summary>
        private readonly string[] _productsBookZipFiles =
            new string[]
                {
                    PRODUCT_BOOK_FILENAME,
                    "productsIndex.txt",
                    "products.trie",
                    "products.trie.1",
                    "products.trie.2",
                    "products.trie.3",
                    "products.ver"
                };

        /// <summary>
        /// Each new instance replaces the static curSync, so ShowOnProgress reports through
        /// whichever synchronizer was constructed last.
        /// </summary>
        public Synchronizer()
        {
            curSync = this;
        }

        /// <summary>
        /// The new-products file is downloaded on its own and then deleted from the device; both
        /// the document upload and download loops skip it by this name, compared
        /// case-insensitively.
        /// </summary>
        private const string NEW_PRODUCTS_XML_FILE_NAME = "NewProducts.xml";
        public string DefaultFolder
        {
            get
            {
                return _defaultFolder;
            }
            set
            {
                _defaultFolder = value;
            }
        }

        public IDictionary TerminalFolders
        {
            get { return _terminalFolders; }
        }

        /// <summary>
        /// Copies the entries instead of keeping the caller's dictionary, so later edits to the
        /// argument do not change the mapping; a null argument throws on enumeration.
        /// </summary>
        public void SetTerminalFolders(IDictionary folders)
        {
            _terminalFolders.Clear();
            foreach (DictionaryEntry entry in folders)
            {
                _terminalFolders.Add(entry.Key, entry.Value);
            }
        }

        /// <summary>
        /// Reading TerminalDeviceId here can trigger Connect when no terminal is open, so this
        /// getter may touch the device and can throw a connection error. The per-device folder wins
        /// over DefaultFolder, and a non-string value in the map reads as null through the as cast.
        /// </summary>
        private string ExchangeFolder
        {
            get
            {
                if (_terminalFolders.Contains(TerminalDeviceId))
                {
                    return _terminalFolders[TerminalDeviceId] as string;
                }
                return DefaultFolder;
            }
        }

        #region Файловые методы
        /// <summary>
        /// On first use, registers every type in the assembly that holds WarehouseModelReference
        /// with the type provider and adds three namespaces to
        /// SerializationContext.TryOutNamespaces; the null test keeps those namespaces from being
        /// added again on later reads.
        /// </summary>
        internal static Alnotor.DataCollection.Xml.XmlSerializer Serializer
        {
            get
            {
                if (serializer == null)
                {
                    serializer = new Alnotor.DataCollection.Xml.XmlSerializer();
                    
                    System.Reflection.Assembly asm = typeof(WarehouseModelReference).Assembly;
                    Type[] types = asm.GetTypes();
                    foreach (Type ptype in types)
                    {
                        serializer.TypeProvider.Add(ptype);
                    }

                    SerializationContext.TryOutNamespaces.Add("Alnotor.Warehouse");
                    SerializationContext.TryOutNamespaces.Add("Alnotor.DataCollection");
                    SerializationContext.TryOutNamespaces.Add("Alnotor.Infrastructure");
                }
                return serializer;
            }
        }

        /// <summary>
        /// Null maps to an empty string, which LoadObjectFromString maps back to null, so a null
        /// object survives a save and load round trip as null.
        /// </summary>
        static string SaveObjectToString(object obj)
        {
            if (obj == null) return "";
            return Serializer.Serialize(obj);
        }
        static object LoadObjectFromString(string objectXml)
        {
            if (objectXml == null || objectXml == "") return null;
            return Serializer.Deserialize(objectXml);
        }
        /// <summary>
        /// Overwrites any existing file; StreamWriter with Encoding.UTF8 writes a byte order mark
        /// before the content.
        /// </summary>
        static void SaveXmlContent(string filename, string content)
        {
            using (System.IO.StreamWriter writer = new System.IO.StreamWriter(filename, false, System.Text.Encoding.UTF8))
            {
                writer.Write(content);
            }
        }
        /// <summary>
        /// A missing file yields an empty string rather than an exception, which
        /// LoadObjectFromString turns into null, so LoadObjectFromFile on an absent file returns
        /// null quietly.
        /// </summary>
        static string LoadXmlContent(string filename)
        {
            if (!System.IO.File.Exists(filename)) return "";
            string result = "";
            using (StreamReader reader = new System.IO.StreamReader(filename))
            {
                result = reader.ReadToEnd();
            }
            return result;
        }
        /// <summary>
        /// Only deserialization failures are reported here: the progress message names the file,
        /// adds 0 to the running progress, and the original exception is rethrown unchanged.
        /// </summary>
        internal object LoadObjectFromFile(string fileName)
        {
            string fileData = LoadXmlContent(fileName);
            try
            {
                return LoadObjectFromString(fileData);
            }
            catch (Exception)
            {
                OnProgress(0, string.Format(LR.Get("Не удалось загрузить файл {0}"), fileName), true);
                throw;
            }
        }
        static void SaveObjectToFile(object obj, string fileName)
        {
            string fileData = SaveObjectToString(obj);
            SaveXmlContent(fileName, fileData);
        }
        /// <summary>
        /// Writes the products book through SerializeWithIndex and passes the object-to-number map
        /// it returns to ProductsBook.SaveProductsIndex for productsIndex.txt; the index depends on
        /// that serialization, so the book must be written first.
        /// </summary>
        static void SaveProducts(ProductsBook products, string folder)
        {
            string productsBookFile = System.IO.Path.Combine(folder, PRODUCT_BOOK_FILENAME);
            IDictionary<object, uint> refIndex = Serializer.SerializeWithIndex(products, productsBookFile);

            string productsIndexFile = System.IO.Path.Combine(folder, "productsIndex.txt");
            products.SaveProductsIndex(refIndex, productsIndexFile);
        }
        #endregion

        /// <summary>
        /// Cached device id; Connect sets it back to null, so each new connection reads the id
        /// again.
        /// </summary>
        string _terminalDeviceId;
        private string TerminalDeviceId
        {
            get
            {
                // A failed Connect throws out of this getter, and through it out of ExchangeFolder
                // and every method that reads the exchange folder.
                if (string.IsNullOrEmpty(_terminalDeviceId))
                {
                    if (terminal == null)
                    {
                        Connect();
                    }
                    if (terminal == null) return "";
                    _terminalDeviceId = terminal.GetDeviceId();
                }
                return _terminalDeviceId; 
            }
        }

        /// <summary>
        /// Disposes any open terminal and clears the cached id before probing, so state from a
        /// previous device never carries over. A Windows Mobile connection is preferred over an
        /// Android one when both are possible.
        /// </summary>
        private void Connect()
        {
            try
            {
                if (terminal != null)
                {
                    terminal.Dispose();
                    terminal = null;
                }
                _terminalDeviceId = null;
                if (Terminal.CanConnect())
                {
                    terminal = new Terminal();
                }
                else if (AndroidDevice.DeviceWithMobileSMARTSConnected())
                {
                    terminal = new AndroidDevice();
                }
                if (terminal == null)
                    throw new Exception(LR.Get("Не найдно ни одного подключенного через Центр мобильных устройств Windows устройства или портативного Android-устройства c установленным Mobile SMARTS."));
                // Connecting and copying licenses sit in one try, so a failure in
                // CopyLicensesFromTerminal, including a missing application folder, also ends up
                // as the connection error below with the cause as inner exception.
                terminal.Connect();

                CopyLicensesFromTerminal();
            }
            catch (Exception ex)
            {
                throw new Exception(LR.Get("Не удалось установить соединение с терминалом. Установите терминал в док, выполните соединение при помощи Центра устройств Windows (или ActiveSync) или подключите Android-устройство и повторите попытку."), ex);
            }
        }

        /// <summary>
        /// Pulls every lic*.xml file from the device application folder into
        /// SyncFolders.LicenseAppFolder, which CheckLicense later searches. GetRemoteAppPath throws
        /// SyncException when the folder cannot be found.
        /// </summary>
        private void CopyLicensesFromTerminal()
        {
            string termLicDir = GetRemoteAppPath(terminal);
            string localLicDir = SyncFolders.LicenseAppFolder;

            string[] termLicFiles = terminal.EnumFiles(termLicDir, "lic*.xml");
            foreach (var termLicFile in termLicFiles)
            {
                // Only the file name is taken and recombined with the folder, so this works
                // whether EnumFiles returns bare names or full paths.
                string licFileName = Path.GetFileName(termLicFile);
                string termLicFileName = Path.Combine(termLicDir, licFileName);
                string localLicFileName = Path.Combine(localLicDir, licFileName);

                // The only sameness test is length: a local file of 2048 bytes and a device file
                // of 2048 bytes count as equal, and the copy is skipped even if the contents
                // differ.
                if (File.Exists(localLicFileName))
                {
                    long termLicFileSize = terminal.GetDeviceFileSize(termLicFileName);
                    var localLicFileInfo = new FileInfo(localLicFileName);
                    if (localLicFileInfo.Length == termLicFileSize) continue;
                }

                try
                {
                    terminal.CopyFileFromDevice(localLicFileName, termLicFileName, true);
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Не удалось скопировать файл лицензии {0} в  локальный файл {1}",
                    termLicFileName, localLicFileName), ex);
                }
            }
        }

        #region global terminal work

        /// <summary>
        /// Tries the copy at most twice with a 2 second pause between tries. The first failure sets
        /// attempt to 1 and retries; the second sets it to 2, logs and returns false instead of
        /// throwing, so callers continue after a failed copy.
        /// </summary>
        private bool SafeCopy(string from, string to)
        {
            int attempt = 0;
            while (true)
            {
                try
                {
                    File.Copy(from, to, true);
                }
                catch (Exception ex)
                {
                    attempt++;
                    if (attempt == 2)
                    {
                        Log.Write(string.Format("Ошибка копирования {0} в {1}. Возможно, выполняется чтение из файла или он захвачен другим процессом.",
                            from, to), ex);
                        return false;
                    }
                    Thread.Sleep(2000);
                    continue;
                }
                break;
            }
            return true;
        }

        /// <summary>
        /// Disposes and drops the terminal while swallowing any error, so it can run inside catch
        /// and finally blocks without replacing the exception being handled.
        /// </summary>
        private void CloseTerminalSave()
        {
            try
            {
                if (terminal != null)
                {
                    terminal.Dispose();
                    terminal = null;
                }
            }
            catch
            {
            }
        }

        private bool CheckLicInfoForCurrentTerminal(LicensingInfo licInfo, AppInstanceInfo appInfo)
        {
            return !IsNeedUploadLicense(licInfo, appInfo) && false;
        }

        /// <summary>
        /// Sets demo to true, then scans license files from the license folder, the license
        /// application folder and the exchange folder. The first file that lists the current device
        /// id clears demo and ends the scan. Files that fail to load are logged and skipped, and if
        /// none matches the method throws; CheckLicenseForConnectedTerminal turns that into a
        /// demo-mode message.
        /// </summary>
        private void CheckLicense(AppInstanceInfo appInfo)
        {
            demo = true;

            IEnumerable<string> licFiles = LicenseManager.GetLicenseFiles(SyncFolders.LicenseFolder, 
                SyncFolders.LicenseAppFolder,
                ExchangeFolder);

            foreach(string file in licFiles)
            {
                try
                {
                    LicensingInfo licInfo = LicenseManager.GetLicensingInfo(file);
                    var devLic = licInfo.GetDevice(TerminalDeviceId);
                    if (devLic == null)
                        continue;
                    demo = false;
                    break;
                }
                catch (Exception ex)
                {
                    Log.Write(string.Format("Ошибка загрузки файла лицензии '{0}'", file), ex);
                }
            }

            if (demo)
            {
                throw new Exception(string.Format("Лицензия для терминала '{0}' не обнаружена.", TerminalDeviceId));
            }
        }
        #endregion

        #region Upload
        /// <summary>
        /// Writes the current local time as dd.MM.yyyy HH:mm:ss to update.txt in the local temp
        /// folder and copies it into the given device folder, overwriting. Upload calls it with the
        /// database folder after all data files; download calls it only when checking a license.
        /// </summary>
        private void WriteUpdateFile(string configFolder, string terminalDocsFolder)
        {
            string fileName = Path.Combine(GetTempPath(), "update.txt");
            using (StreamWriter writer = new StreamWriter(fileName, false))
            {
                writer.Write(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            }
            try
            {
                terminal.CopyFileToDevice(fileName, System.IO.Path.Combine(terminalDocsFolder, "update.txt"), true);
            }
            catch
            {
                OnProgress(1, string.Format("Ошибка при копировании '{0}' в '{1}'.", fileName, System.IO.Path.Combine(terminalDocsFolder, "update.txt")), false);
                throw;
            }
        }
        #region Путь к клиенту
        /// <summary>
        /// Picks the lookup by the runtime type of the device. A Windows Mobile path must be
        /// non-empty and exist on the device, checked through the terminal field, which every shown
        /// caller also passes in; an Android path need only be non-empty. Any other device type
        /// gets an empty string back.
        /// </summary>
        private string GetRemoteAppPath(ITerminal terminal)
        {
            string remoteAppPath = "";
            var pockPc = terminal as Terminal;
            if (pockPc != null)
            {
                remoteAppPath = GetRemoteAppPath(pockPc);
                if ((remoteAppPath == null) || (remoteAppPath == String.Empty))
                {
                    throw new SyncException("Не найдена папка MobileSMARTS на терминале. Если терминал не подключен, выполните подключение через ActiveSync (Центр устройств Windows Mobile). Возможно, отсутствует запись пути в реестре терминала, установите и запустите приложение на терминале.");
                }
                if (!this.terminal.DeviceDirectoryExists(remoteAppPath))
                {
                    throw new SyncException(String.Format("Папка MobileSMARTS на терминале по пути '{0}' не найдена.", remoteAppPath));
                }
                return remoteAppPath;
            }

            var android = terminal as AndroidDevice;
            if (android != null)
            {
                remoteAppPath = GetRemoteAppPath(android);
                if ((remoteAppPath == null) || (remoteAppPath == String.Empty))
                {
                    throw new SyncException("Не найдена папка MobileSMARTS на Android устройстве. Проверьте, установлено ли приложение MobileSMARTS на него.");
                }
                return remoteAppPath;
            }

            return remoteAppPath;
        }

        private string GetRemoteAppPath(AndroidDevice device)
        {
            return device.GetMobileSMARTSPath();
        }

        /// <summary>
        /// Searches for the application folder in three stages: a first registry subkey, then a
        /// second one, reading ProgDir before InstallDir in each, and finally a fixed list of
        /// folders. Any unexpected error is logged, and whatever path was found so far, possibly
        /// empty, is returned.
        /// </summary>
        private string GetRemoteAppPath(Terminal rapi)
        {
            string remoteAppPath = "";
            try
            {
                object key = null;
                try
                {
                    key = rapi.OpenRegistryLMSubKey(@"SOFTWARE\Apps\MC Sync");
                    if (key != null)
                    {
                        try
                        {
                            remoteAppPath = rapi.GetRegistryKeyValue(key, "ProgDir", "") as string;
                        }
                        catch { }
                        if (string.IsNullOrEmpty(remoteAppPath))
                        {
                            try
                            {
                                remoteAppPath = rapi.GetRegistryKeyValue(key, "InstallDir", "") as string;
                            }
                            catch { }
                        }
                        // A registry value that is not a string comes back null through the as
                        // cast, and a folder that does not exist on the device is discarded as
                        // well, so only a verified path leaves this stage.
                        if (remoteAppPath == null || !rapi.DeviceFileExists(remoteAppPath))
                            remoteAppPath = ""; //не найдена папка приложения
                    }
                }
                catch
                {
                }

                // The second registry subkey is consulted only when the first gave no verified
                // folder.
                if (remoteAppPath == "")
                {
                    try
                    {
                        key = rapi.OpenRegistryLMSubKey(@"SOFTWARE\Apps\Alnotor MobileSMARTS");
                        if (key != null)
                        {
                            try
                            {
                                remoteAppPath = rapi.GetRegistryKeyValue(key, "ProgDir", "") as string;
                            }
                            catch { }
                            if (string.IsNullOrEmpty(remoteAppPath))
                            {
                                try
                                {
                                    remoteAppPath = rapi.GetRegistryKeyValue(key, "InstallDir", "") as string;
                                }
                                catch { }
                            }
                            if (remoteAppPath == null || !rapi.DeviceFileExists(remoteAppPath))
                                remoteAppPath = ""; //не найдена папка приложения
                        }
                    }
                    catch
                    {
                    }
                }

                // Fallback candidates are tried in order and the first existing folder wins; if
                // none exists the result stays empty and the ITerminal overload turns that into a
                // SyncException.
                if (string.IsNullOrEmpty(remoteAppPath))
                {
                    if (rapi.DeviceFileExists(@"\Application\MobileSMARTS"))
                        remoteAppPath = @"\Application\MobileSMARTS";
                    else if (rapi.DeviceFileExists(@"\Application\Alnotor MobileSMARTS"))
                        remoteAppPath = @"\Application\Alnotor MobileSMARTS";
                    else if (rapi.DeviceFileExists(@"\FlashDisk\MobileSMARTS"))
                        remoteAppPath = @"\FlashDisk\MobileSMARTS";
                    else if (rapi.DeviceFileExists(@"\FlashDisk\Alnotor MobileSMARTS"))
                        remoteAppPath = @"\FlashDisk\Alnotor MobileSMARTS";
                    else if (rapi.DeviceFileExists(@"\Flash Disk\MobileSMARTS"))
                        remoteAppPath = @"\Flash Disk\MobileSMARTS";
                    else if (rapi.DeviceFileExists(@"\Flash Disk\Alnotor MobileSMARTS"))
                        remoteAppPath = @"\Flash Disk\Alnotor MobileSMARTS";
                    else if (rapi.DeviceFileExists(@"\Program Files\MobileSMARTS"))
                        remoteAppPath = @"\Program Files\MobileSMARTS";
                    else if (rapi.DeviceFileExists(@"\Program Files\Alnotor MobileSMARTS"))
                        remoteAppPath = @"\Program Files\Alnotor MobileSMARTS";
                }
            }
            catch (Exception ex)
            {
                Log.Write("Ошибка определения пути к MobileSMARTS на ТСД", ex);
            }

            return remoteAppPath;
        }
        #endregion

        #region Запуск приложения
        const string TELNET_SERVER_UPLOADED = "<MobileSMARTS TELNET-Server uploaded>";
        /// <summary>
        /// Starts the client application only on a Windows Mobile device; Android devices return
        /// false. It also returns false when a client process is already running, when the folder
        /// listing is null, or when no matching executable is in the folder. True means a process
        /// was started, and any error is rethrown wrapped.
        /// </summary>
        private bool RunClient(string clientDir)
        {
            try
            {
                Terminal pocketPc = terminal as Terminal;
                if(pocketPc == null) return false;
                
                ProcessInfo[] processes = pocketPc.GetProcessInfo();
                foreach (var proc in processes)
                {
                    // Process and file names are compared exactly, so the match is case-sensitive.
                    if (proc.ExeFile == "WHClient.exe" || proc.ExeFile == "MobileSMARTS.exe")
                        return false;
                }
                string[] files = pocketPc.EnumFiles(clientDir, "*.exe");
                if(files == null) { OnProgress(0, "Список файлов = null", false); return false; }

                string exeFile = null;
                // Takes the first matching executable in listing order, so when both names are
                // present the one listed first is launched.
                foreach (string f in files)
                {
                    string fname = Path.GetFileName(f);
                    if (fname == "WHClient.exe" || fname == "MobileSMARTS.exe")
                    {
                        exeFile = fname;
                        break;
                    }
                }
                if (string.IsNullOrEmpty(exeFile)) return false;

                pocketPc.RunProcess(Path.Combine(clientDir, exeFile), "");
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception("Ошибка при запуске приложения на терминале. ", ex);
            }
        }
        #endregion

        #endregion

        #region Methods

        #region MobileSMARTSTree
        /// <summary>
        /// When true, uploaded documents are copied to UploadArchiveFolder and downloaded documents
        /// to DownloadArchiveFolder.
        /// </summary>
        private bool sustainArchive = false;
        public bool SustainArchive
        {
            get
            {
                return sustainArchive;
            }
            set
            {
                sustainArchive = value;
            }
        }
        private string uploadArchiveFolder = null;
        public string UploadArchiveFolder
        {
            get
            {
                return uploadArchiveFolder;
            }
            set
            {
                uploadArchiveFolder = value;
            }
        }

        private string downloadArchiveFolder = null;
        public string DownloadArchiveFolder
        {
            get
            {
                return downloadArchiveFolder;
            }
            set
            {
                downloadArchiveFolder = value;
            }
        }
        /// <summary>
        /// When true, downloaded finished documents and their description files stay on the device
        /// instead of being deleted after download.
        /// </summary>
        private bool notDeleteDocs = false;
        public bool NotDeleteDocs
        {
            get
            {
                return notDeleteDocs;
            }
            set
            {
                notDeleteDocs = value;
            }
        }
        #endregion
        #region Event OnProgress
        /// <summary>
        /// Running progress for the current operation; OnProgress adds each increment to it and
        /// OnWorkCompleted resets it to null.
        /// </summary>
        private ProgressInfo currentProgressInfo;
        public ProgressInfo CurrentProgressInfo
        {
            get
            {
                return currentProgressInfo;
            }
        }
        /// <summary>
        /// Private delegate behind the ProgressChanged event; the accessors combine and remove
        /// handlers explicitly, producing a new delegate each time.
        /// </summary>
        private ProgressEventHandler ProgressEvent;
        public event ProgressEventHandler ProgressChanged
        {
            add
            {
                ProgressEvent = (ProgressEventHandler)System.Delegate.Combine(ProgressEvent, value);
            }
            remove
            {
                ProgressEvent = (ProgressEventHandler)System.Delegate.Remove(ProgressEvent, value);
            }
        }

        /// <summary>
        /// Static route for code that has no reference to the instance; it does nothing until some
        /// Synchronizer has been constructed.
        /// </summary>
        internal static void ShowOnProgress(int progress, string message, bool iserror)
        {
            if (curSync != null)
            {
                curSync.OnProgress(progress, message, iserror);
            }
        }

        /// <summary>
        /// Progress is cumulative: starting from null, calls with 0, 10, 1 and 1 report totals of
        /// 0, 10, 11 and 12, each time with the newest message. Handlers run synchronously on the
        /// calling thread, which is the worker thread when a Begin method started the run.
        /// </summary>
        public void OnProgress(int progress, string message, bool iserror)
        {
            if (currentProgressInfo == null)
            {
                currentProgressInfo = new ProgressInfo(progress, message, iserror);
            }
            else
            {
                currentProgressInfo = new ProgressInfo(currentProgressInfo.Progress + progress, message, iserror);
            }
            if (ProgressEvent != null)
            {
                ProgressEvent(this, currentProgressInfo);
            }
        }
        #endregion
        #region Event WorkCompleted
        private WorkCompletedEventHandler WorkCompletedEvent;
        public event WorkCompletedEventHandler WorkCompleted
        {
            add
            {
                WorkCompletedEvent = (WorkCompletedEventHandler)Delegate.Combine(WorkCompletedEvent, value);
            }
            remove
            {
                WorkCompletedEvent = (WorkCompletedEventHandler)Delegate.Remove(WorkCompletedEvent, value);
            }
        }
        /// <summary>
        /// Clears the running progress so the next operation counts from its first increment. The
        /// result passed on is an exception on failure, null on success, or the device id for
        /// GetTerminalId.
        /// </summary>
        private void OnWorkCompleted(object result, string description)
        {
            currentProgressInfo = null;
            if (WorkCompletedEvent != null)
            {
                WorkCompletedEvent(this, new WorkCompleteInfo(result, description));
            }
        }
        #endregion
        /// <summary>
        /// Set by the public Download, Upload and Synchronize methods around their whole run, while
        /// isDownloading and isUploading cover only the internal phases.
        /// </summary>
        private bool isBusy;
        public bool IsBusy
        {
            get
            {
                return isBusy;
            }
        }
        private bool isDownloading;
        public bool IsDownloading
        {
            get
            {
                return isDownloading;
            }
        }
        private bool isUploading;
        public bool IsUploading
        {
            get
            {
                return isUploading;
            }
        }
        #region BackupUpload
        /// <summary>
        /// Returns quietly when no archive folder is set and creates the folder on demand. The name
        /// prefix has minute resolution, so archiving the same file twice within one minute
        /// overwrites the earlier copy; unlike BackupFile, errors propagate.
        /// </summary>
        private void BackupUpload(string file)
        {
            if (string.IsNullOrEmpty(UploadArchiveFolder))
                return;
            if (!Directory.Exists(UploadArchiveFolder))
                Directory.CreateDirectory(UploadArchiveFolder);
            File.Copy(file, Path.Combine(UploadArchiveFolder, DateTime.Now.ToString("dd.MM.yy HH.mm") + " " + Path.GetFileName(file)), true);
        }
        #endregion
        #region BackupFile
        /// <summary>
        /// Same naming as BackupUpload, but static and it swallows every error, so a failed archive
        /// copy never interrupts a download.
        /// </summary>
        public static void BackupFile(string archiveFolder, string file)
        {
            try
            {
                if (archiveFolder == null || archiveFolder == "")
                    return;
                if (!Directory.Exists(archiveFolder))
                    Directory.CreateDirectory(archiveFolder);
                File.Copy(file, Path.Combine(archiveFolder, DateTime.Now.ToString("dd.MM.yy HH.mm") + " " + Path.GetFileName(file)), true);
            }
            catch
            {
            }
        }
        #endregion
        #region CheckName
        /// <summary>
        /// Splits names on '|' and compares each part with testName case-insensitively through
        /// ToLower; for example, names "a.xml|B.XML" with testName "b.xml" gives true. An empty
        /// segment, as in "a||b", matches an empty testName, and a null argument throws.
        /// </summary>
        public static bool CheckName(string names, string testName)
        {
            string[] nameList = names.Split(new char[] { '|' });
            testName = testName.ToLower();
            foreach (string item in nameList)
            {
                if (item.ToLower() == testName)
                    return true;
            }
            return false;
        }
        #endregion
        #region LoadDeviceTextFile
        /// <summary>
        /// Throws SyncException when the device file is absent; otherwise copies it to a local temp
        /// file and reads it whole. The temp file is deleted in finally, and a failed delete is
        /// ignored so it cannot hide the read result or error.
        /// </summary>
        private string LoadDeviceTextFile(string deviceFilePath)
        {
            if (!terminal.DeviceFileExists(deviceFilePath))
                throw new SyncException(string.Format("Файл '{0}' на терминале не найден.", deviceFilePath));

            string tempFileName = Path.GetTempFileName();
            try
            {
                terminal.CopyFileFromDevice(tempFileName, deviceFilePath, true);
                return File.ReadAllText(tempFileName);
            }
            finally
            {
                try
                {
                    File.Delete(tempFileName);
                }
                catch
                {
                }
            }
        }
        #endregion
        #region GetTerminalDatabaseFolder
        private string[] GetTerminalDatabaseFolderArray(string documentPath)
        {
            return terminal.EnumDirectories(documentPath, "*");
        }
        #endregion
        #region GetDatabaseInfo
        /// <summary>
        /// Reads appInfo.xml from a device database folder through LoadDeviceTextFile, so a missing
        /// file raises SyncException before deserialization.
        /// </summary>
        private AppInstanceInfo GetDatabaseInfo(string databaseFolder)
        {
            string appInfoFile = System.IO.Path.Combine(databaseFolder, "appInfo.xml");
            string appInfoData = LoadDeviceTextFile(appInfoFile);

            return AppInstanceInfo.Deserialize(appInfoData);
        }
        #endregion
        #region GetTerminalDocumentsFolder
        /// <summary>
        /// Needs the application's config file on the device, copies it to a local folder, and
        /// reads the documentsPath setting. When that setting or its value is missing or empty, the
        /// path becomes the Documents folder under appPath. The resulting folder is created on the
        /// device if absent, and the path is returned.
        /// </summary>
        private string GetTerminalDocumentsFolder(string appPath)
        {
            string tempFolder;
            string configPath = System.IO.Path.Combine(appPath, "MobileSMARTS.exe.config");
            if (!terminal.DeviceFileExists(configPath))
                throw new Exception("Файл настроек не найден на терминале по пути: " + configPath);

            // The local copy goes to the exchange folder when it exists, otherwise to a subfolder
            // of the synchronizer temp folder created on demand.
            tempFolder = ExchangeFolder;
            
            if(string.IsNullOrEmpty(tempFolder) || !Directory.Exists(tempFolder))
                tempFolder = System.IO.Path.Combine(GetTempPath(), "MsDownloadDocuments");
            if(!Directory.Exists(tempFolder))
                Directory.CreateDirectory(tempFolder);

            string tempConfig = System.IO.Path.Combine(tempFolder, "MobileSMARTS.exe.config");
            terminal.CopyFileFromDevice(tempConfig, configPath, true);

            string downloadFolder = null;
            try
            {
                XmlDocument configFile = new XmlDocument();
                // With no resolver, Load does not fetch external DTDs or entities while parsing
                // the device config.
                configFile.XmlResolver = null;
                configFile.Load(tempConfig);
                // Matches an element of the form <add key="documentsPath" value="..."/> under
                // configuration/appSettings; the key comparison is exact.
                XmlNode docsPathSetting = configFile.SelectSingleNode("configuration/appSettings/add[@key='documentsPath']");
                if (docsPathSetting == null)
                {
                    downloadFolder = Path.Combine(appPath, "Documents");
                }
                else
                {
                    XmlAttribute valueAttr = docsPathSetting.Attributes["value"];
                    if (valueAttr == null || string.IsNullOrEmpty(valueAttr.Value))
                    {
                        downloadFolder = Path.Combine(appPath, "Documents");
                    }
                    else
                    {
                        downloadFolder = valueAttr.Value;
                    }
                }
            }
            finally
            {
                // The local copy is removed even when parsing fails, so no stray config copy
                // remains in the exchange folder.
                File.Delete(tempConfig);
            }

            // DeviceFileExists is used as the folder test here.
            if (!terminal.DeviceFileExists(downloadFolder))
            {
                terminal.CreateDeviceDirectory(downloadFolder);
            }

            return downloadFolder;
        }
        #endregion

        /// <summary>
        /// At most two tries 2 seconds apart; the second failure throws a new exception that keeps
        /// the copy error as its inner exception.
        /// </summary>
        private void TryCopyFileToTerminal(string sourceFileName, string destFileName)
        {
            int attempt = 0;
            while (true)
            {
                try
                {
                    terminal.CopyFileToDevice(sourceFileName, destFileName, true);
                }
                catch (Exception ex)
                {
                    attempt++;
                    if (attempt == 2)
                    {
                        throw new Exception("Ошибка доступа к файлу: " + sourceFileName + " Возможно, выполняется чтение из файла, немного подождите и попробуйте снова.", ex);
                    }
                    Thread.Sleep(2000);
                    continue;
                }
                break;
            }
        }
        /// <summary>
        /// Source is looked up by name in the exchange folder and skipped quietly when absent; the
        /// copy runs only when IsNeedCopyToTerminal says the device copy is missing, differs in
        /// size or is older.
        /// </summary>
        private void UploadFile(string sourceFileName, string destFolder)
        {
            string sourceFile = Path.Combine(ExchangeFolder, sourceFileName);
            string destFile = System.IO.Path.Combine(destFolder, sourceFileName);
            if (!File.Exists(sourceFile)) return;

            if (IsNeedCopyToTerminal(sourceFile, destFile))
            {
                try
                {
                    TryCopyFileToTerminal(sourceFile, destFile);
                }
                catch
                {
                    OnProgress(1, string.Format("Ошибка при копировании '{0}' в '{1}'.", sourceFile, destFile), false);
                    throw;
                }
            }
        }
        /// <summary>
        /// Creates each missing folder in array order, so a parent must come before its child, as
        /// with the documents folder before the database folder. The folder being handled at the
        /// time of an error is named in the report before rethrowing.
        /// </summary>
        private void VerifyTerminalFolders(string[] folders)
        {
            string folder = "";
            try
            {
                foreach (string f in folders)
                {
                    folder = f;
                    if (!terminal.DeviceDirectoryExists(folder))
                        terminal.CreateDeviceDirectory(folder);
                }
            }
            catch (Exception ex)
            {
                OnProgress(1, "Ошибка при создании папки на терминале. Путь: '" + folder + "'. Ошибка: " + ex.Message, true);
                throw;
            }
        }
        /// <summary>
        /// A ProductsBook.zip in the exchange folder takes precedence over a plain products book
        /// file. In both branches the version check runs first, so an unchanged book is neither
        /// unpacked nor copied.
        /// </summary>
        private void UploadProductsBook(string remoteDatabaseFolder)
        {
            bool prodBookZipExists = File.Exists(Path.Combine(ExchangeFolder, "ProductsBook.zip"));
            if (prodBookZipExists)
            {
                if (NeedToCopyProductsBookToDevice(remoteDatabaseFolder))
                {
                    try
                    {
                        string unpackFolder = UnpackProductsFromZip();
                        UploadProductFiles(unpackFolder, remoteDatabaseFolder);
                    }
                    catch (Exception ex)
                    {
                        OnProgress(1, string.Format("Ошибка при копировании номенклатуры на терминал (режим с запаковкой). {0}", ex.Message), false);
                        throw;
                    }
                }
            }
            else if (File.Exists(Path.Combine(ExchangeFolder, PRODUCT_BOOK_FILENAME)))
            {
                if (NeedToCopyProductsBookToDevice(remoteDatabaseFolder))
                {
                    try
                    {
                        UploadProductFiles(ExchangeFolder, remoteDatabaseFolder);
                    }
                    catch (Exception ex)
                    {
                        OnProgress(1, string.Format("Ошибка при копировании номенклатуры на терминал. {0}", ex.Message), false);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the name of the first element node, normally the root, or an empty string for a
        /// file with no elements. A file that is not well-formed XML makes Read throw, and the
        /// exception reaches the caller.
        /// </summary>
        string GetLocalXMLFileRootElementName(string fileName)
        {
            using (XmlTextReader reader = new XmlTextReader(fileName))
            {
                reader.XmlResolver = null;
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        return reader.Name;
                    }
                }
            }
            return "";
        }
        
        /// <summary>
        /// Matches a root element named Document, ignoring case.
        /// </summary>
        bool CheckLocalFileIsDocumentFile(string fileName)
        {
            return (string.Compare(GetLocalXMLFileRootElementName(fileName), "Document", true) == 0);
        }
        /// <summary>
        /// Requires an .xml extension, compared case-insensitively, before opening the file, so
        /// other files are never parsed here.
        /// </summary>
        bool CheckLocalFileIsXMLTableFile(string fileName)
        {            
            string ext = Path.GetExtension(fileName);
            if (string.Compare(ext, ".xml", true) != 0) return false;
            return string.Compare(GetLocalXMLFileRootElementName(fileName), "DocumentTable", true) == 0;
        }

        /// <summary>
        /// Returns null both for files whose root is not Document and for files that deserialize to
        /// some other type.
        /// </summary>
        Document LoadLocalDocumentSafe(string fileName)
        {
            if (!CheckLocalFileIsDocumentFile(fileName)) return null;
            return LoadObjectFromFile(fileName) as Document;
        }
        /// <summary>
        /// Walks every *.xml file in the exchange folder. It skips reference books with the special
        /// prefix, the new-products file, non-documents and finished documents. Each remaining
        /// unfinished document is sent only when the local file differs and the device copy has no
        /// newer edits.
        /// </summary>
        private void UploadDocuments(string remoteDatabasePath)
        {
            string[] localFiles = Directory.GetFiles(ExchangeFolder, "*.xml");
            foreach (string localFile in localFiles)
            {
                string fileName = System.IO.Path.GetFileName(localFile);
                if (fileName.StartsWith("Alnotor.", StringComparison.InvariantCultureIgnoreCase)) continue;
                if (string.Compare(fileName, NEW_PRODUCTS_XML_FILE_NAME, true) == 0) continue;

                var localDoc = LoadLocalDocumentSafe(localFile);
                if (localDoc == null) continue;
                // Only unfinished documents go out; the download path brings documents back only
                // once they are finished, so a document travels out while open and returns when
                // done.
                if (localDoc.Finished) continue;

                string remoteFile = System.IO.Path.Combine(remoteDatabasePath, fileName);

                if (IsNeedCopyToTerminal(localFile, remoteFile))
                {
                    // Second guard: even when the local file looks newer, the device copy is kept
                    // if one of its states was modified at or after its own write time, so edits
                    // made on the device are not overwritten.
                    if (IsNeedCopyDocumentToTerminal(remoteFile))
                    {
                        try
                        {
                            terminal.CopyFileToDevice(localFile, remoteFile, true);
                        }
                        catch
                        {
                            OnProgress(1, string.Format("Ошибка при копировании '{0}' в '{1}'.", localFile, remoteFile), false);
                            throw;
                        }
                        OnProgress(1, string.Format("Файл '{0}' скопирован на терминал.", fileName), false);
                    }
                    else
                    {
                        OnProgress(1, string.Format("Файл '{0}' не требует обновления.", fileName), false);
                    }
                }
                else
                {
                    OnProgress(1, string.Format("Файл '{0}' не требует обновления.", fileName), false);
                }

                // Archiving runs for every document that reached this point, including ones
                // reported as not needing an update.
                if (sustainArchive)
                {
                    BackupUpload(localFile);
                }
            }
        }
        /// <summary>
        /// Sends document description files, named with the d_ prefix, to the database folder,
        /// copying each only when IsNeedCopyToTerminal reports a difference.
        /// </summary>
        private void UploadDocumentDescriptions(string remoteDatabasePath)
        {
            string[] localFiles = Directory.GetFiles(ExchangeFolder, "d_*.xml");
            foreach (string localFile in localFiles)
            {
                string fileName = System.IO.Path.GetFileName(localFile);
                string remoteFile = Path.Combine(remoteDatabasePath, fileName);

                if (IsNeedCopyToTerminal(localFile, remoteFile))
                {
                    try
                    {
                        terminal.CopyFileToDevice(localFile, remoteFile, true);
                    }
                    catch
                    {
                        OnProgress(1, string.Format("Ошибка при копировании файла описания документа '{0}' в '{1}'.", localFile, remoteFile), false);
                        throw;
                    }
                    OnProgress(1, string.Format("Файл описания документа '{0}' скопирован на терминал.", fileName), false);
                }
                else
                {
                    OnProgress(1, string.Format("Файл описания документа '{0}' не требует обновления.", fileName), false);
                }
            }
        }
        /// <summary>
        /// Sends table files to a Tables subfolder of the database folder, created first. A file
        /// qualifies when its extension is exactly .sqlite, compared case-sensitively, or when it
        /// is an .xml file whose root element is DocumentTable.
        /// </summary>
        private void UploadTables(string remoteDatabasePath)
        {
            var filesXml = Directory.GetFiles(ExchangeFolder, "*.xml");
            var filesSqlite = Directory.GetFiles(ExchangeFolder, "*.sqlite");
            var files = filesXml.Union(filesSqlite);

            string tableFolder = Path.Combine(remoteDatabasePath, "Tables");

            VerifyTerminalFolders(new string[] { tableFolder });
            foreach (var localFile in files)
            {
                var fileName = System.IO.Path.GetFileName(localFile);
                var ext = System.IO.Path.GetExtension(localFile);

                if (String.Compare(ext, ".sqlite") == 0 || CheckLocalFileIsXMLTableFile(localFile))
                {
                    var remoteFile = System.IO.Path.Combine(tableFolder, fileName);

                    if (IsNeedCopyToTerminal(localFile, remoteFile))
                    {
                        try
                        {
                            terminal.CopyFileToDevice(localFile, remoteFile, true);
                        }
                        catch
                        {
                            OnProgress(1, string.Format("Ошибка при копировании файла таблицы '{0}' в '{1}'.", localFile, remoteFile), false);
                            throw;
                        }
                        OnProgress(1, string.Format("Файл таблицы '{0}' скопирован на терминал.", fileName), false);
                    }
                    else
                    {
                        OnProgress(1, string.Format("Файл таблицы '{0}' не требует обновления.", fileName), false);
                    }
                    continue;
                }
            }
        }
        /// <summary>
        /// A license is sent only when it is compatible with the database's application id and
        /// lists the current device id, compared case-insensitively.
        /// </summary>
        private bool IsNeedUploadLicense(LicensingInfo licInfo, AppInstanceInfo appInfo)
        {
            if (!licInfo.IsCompatibleByAppId(appInfo.AppId))
                return false;
            var licDevices = licInfo.GetSupportedDevices();
            foreach (var device in licDevices)
            {
                if (string.Compare(device.DeviceId, TerminalDeviceId, true) == 0)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Takes license files from the exchange folder only and copies each one meant for this
        /// device and application into the device application folder. Files that fail to load are
        /// logged and skipped without stopping the upload.
        /// </summary>
        private void UploadLicenses(string remoteLicenseFolder, AppInstanceInfo appInfo)
        {
            IEnumerable<string> licFiles = LicenseManager.GetLicenseFiles(ExchangeFolder);
            foreach(string file in licFiles)
            {
                try
                {
                    LicensingInfo licInfo = LicenseManager.GetLicensingInfo(file);
                    if (!IsNeedUploadLicense(licInfo, appInfo)) continue;
                }
                catch (Exception ex)
                {
                    Log.Write(string.Format("Ошибка загрузки файла лицензии '{0}'", file), ex);
                    continue;
                }

                string fileName = System.IO.Path.GetFileName(file);
                string remoteFile = System.IO.Path.Combine(remoteLicenseFolder, fileName);

                if (IsNeedCopyToTerminal(file, remoteFile))
                {
                    try
                    {
                        terminal.CopyFileToDevice(file, remoteFile, true);
                    }
                    catch
                    {
                        OnProgress(1, string.Format("Ошибка при копировании файла лицензии '{0}' в '{1}'.", file, remoteFile), false);
                        throw;
                    }
                    OnProgress(1, string.Format("Файл лицензии '{0}' скопирован на терминал.", fileName), false);
                }
                else
                {
                    OnProgress(1, string.Format("Файл лицензии '{0}' не требует обновления.", fileName), false);
                }
            }
        }
        /// <summary>
        /// The appInfo.xml path is added even though it was not found by the pattern;
        /// IsNeedCopyToTerminal returns false for a missing local file, so an absent file is only
        /// reported as not needing an update.
        /// </summary>
        private void UploadCommonFiles(string remoteDatabasePath)
        {
            //Копируем файл с трансляциями и файл свойств
            List<string> localFiles = Directory.GetFiles(ExchangeFolder, "*.resources").ToList();
            localFiles.Add(Path.Combine(ExchangeFolder, "appInfo.xml"));
            foreach (string localFile in localFiles)
            {
                string fileName = System.IO.Path.GetFileName(localFile);
                string remoteFile = System.IO.Path.Combine(remoteDatabasePath, fileName);

                if (IsNeedCopyToTerminal(localFile, remoteFile))
                {
                    try
                    {
                        terminal.CopyFileToDevice(localFile, remoteFile, true);
                    }
                    catch
                    {
                        OnProgress(1, string.Format("Ошибка при копировании файла '{0}' в '{1}'.", localFile, remoteFile), false);
                        throw;
                    }
                    OnProgress(1, string.Format("Файл '{0}' скопирован на терминал.", fileName), false);
                }
                else
                {
                    OnProgress(1, string.Format("Файл '{0}' не требует обновления.", fileName), false);
                }
            }
        }

        #region UploadInternal
        /// <summary>
        /// Runs the whole upload on a fresh connection. Returning early for a missing exchange
        /// folder or appInfo ends without an error, and the outer finally clears isUploading on
        /// every path. The connection stays open after success, and the caller decides when to
        /// close it.
        /// </summary>
        private void UploadInternal(bool checkLicense)
        {
            try
            {
                AppInstanceInfo appInfo;
                string termMainFolder, termDocFolder, termDatabaseFolder;

                try
                {
                    if (!CheckExchangeFolder()) 
                        return;

                    isUploading = true;

                    OnProgress(0, "Выгрузка документов...", false);

                    // Reconnecting clears the cached device id, so ExchangeFolder below resolves
                    // the folder for the device that is connected now.
                    Connect();
                    if (terminal == null)
                        OnProgress(0, "Не удалось подключить терминал", true);

                    appInfo = GetAppInfoForConnectedTerminal();
                    if (appInfo == null)
                        return;

                    if(checkLicense)
                        CheckLicenseForConnectedTerminal(appInfo);

                    termMainFolder = GetRemoteAppPath(terminal);
                    if (string.IsNullOrEmpty(termMainFolder))
                        throw new SyncException("Не найдена папка MobileSMARTS на терминале.");

                    termDocFolder = GetTerminalDocumentsFolder(termMainFolder);
                    // The database id from appInfo.xml names the subfolder of the documents
                    // folder; for example, documents folder \Documents and id db1 give
                    // \Documents\db1.
                    termDatabaseFolder = System.IO.Path.Combine(termDocFolder, appInfo.Id);

                    VerifyTerminalFolders(new string[] { termDocFolder, termDatabaseFolder});

                    UploadFile(ENVIRONMENT_FILENAME, termDatabaseFolder);
                    UploadFile(PALLETS_BOOK_FILENAME, termDatabaseFolder);
                    UploadFile(CLASSIFICATORS_BOOK_FILENAME, termDatabaseFolder);
                    UploadFile(AUTH_FILENAME, termDatabaseFolder);

                    // Reference books go first, then documents and their descriptions, tables,
                    // common files and licenses; licenses go to the application folder rather than
                    // the database folder.
                    UploadProductsBook(termDatabaseFolder);

                    UploadDocuments(termDatabaseFolder);
                    UploadDocumentDescriptions(termDatabaseFolder);

                    UploadTables(termDatabaseFolder);
                    UploadCommonFiles(termDatabaseFolder);
                    UploadLicenses(termMainFolder, appInfo);

                    // update.txt is written after every data file, so its new timestamp follows
                    // all copies made in this run.
                    WriteUpdateFile(ExchangeFolder, termDatabaseFolder);

                    if(RunClient(termMainFolder))
                        OnProgress(10, "Запуск клиента.", false);
                }
                catch (Exception ex)
                {
                    // Reports the message and stack trace of the exception and of each inner
                    // exception in turn, then closes the terminal and rethrows for Upload or
                    // Synchronize to turn into a WorkCompleted result.
                    OnProgress(0, ex.Message + ex.StackTrace, true);
                    for (Exception ex2 = ex.InnerException; ex2 != null; ex2 = ex2.InnerException)
                    {
                        OnProgress(0, ex2.Message + ex2.StackTrace, true);
                    }
                    CloseTerminalSave();
                    throw;
                }
            }
            finally
            {
                isUploading = false;
            }
        }
        #endregion

        /// <summary>
        /// Unpacks ProductsBook.zip and returns the folder holding the extracted files for
        /// UploadProductFiles. For a network exchange folder, the zip is first copied to the local
        /// temp folder and extracted there, so the exchange folder is not written to. Otherwise it
        /// is extracted next to the zip, overwriting earlier files.
        /// </summary>
        private string UnpackProductsFromZip()
        {
            bool network = PathIsNetworkPath(ExchangeFolder);

            string temp, exchangeFolder;
            if (network)
            {
                temp = GetTempPath();
                SafeCopy(Path.Combine(ExchangeFolder, "ProductsBook.zip"), Path.Combine(temp, "ProductsBook.zip"));
                exchangeFolder = temp;
            }
            else
            {
                exchangeFolder = ExchangeFolder;
            }

            FastZip zipper = new FastZip();
            zipper.ExtractZip(System.IO.Path.Combine(exchangeFolder, "ProductsBook.zip"), exchangeFolder, FastZip.Overwrite.Always,
                    null, "", "", true);

            return exchangeFolder;
        }

        /// <summary>
        /// Builds ProductsBook.zip from the seven product files in from. For a local target the zip
        /// is written directly into to; for a network target it is built in from and then copied
        /// across with SafeCopy.
        /// </summary>
        private void PackProductsToZip(string @from, string to)
        {
            bool network = PathIsNetworkPath(to);
            string mask = string.Join(";", _productsBookZipFiles);

            if (!network)
            {
                string thisZip = Path.Combine(to, "ProductsBook.zip");
                FastZip zipper = new FastZip();
                zipper.CreateZip(thisZip, @from, false, mask);
            }
            else
            {
                string localZip = Path.Combine(from, "ProductsBook.zip");
                FastZip zipper = new FastZip();
                zipper.CreateZip(localZip, @from, false, mask);

                SafeCopy(localZip, Path.Combine(to, "ProductsBook.zip"));
            }

            // products.ver is also placed beside the zip when the folders differ, because
            // NeedToCopyProductsBookToDevice reads the plain version file from the exchange
            // folder.
            if (from != to)
            {
                SafeCopy(Path.Combine(from, "products.ver"), Path.Combine(to, "products.ver"));
            }
        }

        /// <summary>
        /// Copies without any difference check. The products book file is mandatory, and a missing
        /// one fails after two tries; the index, trie parts and version file are copied only when
        /// present.
        /// </summary>
        private void UploadProductFiles(string sourceFolder, string destFolder)
        {
            TryCopyFileToTerminal(System.IO.Path.Combine(sourceFolder, PRODUCT_BOOK_FILENAME), System.IO.Path.Combine(destFolder, PRODUCT_BOOK_FILENAME));

            if (File.Exists(Path.Combine(sourceFolder, "productsIndex.txt")))
                TryCopyFileToTerminal(Path.Combine(sourceFolder, "productsIndex.txt"), System.IO.Path.Combine(destFolder, "productsIndex.txt"));

            if (File.Exists(Path.Combine(sourceFolder, "products.trie")))
                TryCopyFileToTerminal(Path.Combine(sourceFolder, "products.trie"), System.IO.Path.Combine(destFolder, "products.trie"));

            if (File.Exists(Path.Combine(sourceFolder, "products.trie.1")))
                TryCopyFileToTerminal(Path.Combine(sourceFolder, "products.trie.1"), System.IO.Path.Combine(destFolder, "products.trie.1"));
            
            if (File.Exists(Path.Combine(sourceFolder, "products.trie.2")))
                TryCopyFileToTerminal(Path.Combine(sourceFolder, "products.trie.2"), System.IO.Path.Combine(destFolder, "products.trie.2"));
            
            if (File.Exists(Path.Combine(sourceFolder, "products.trie.3")))
                TryCopyFileToTerminal(Path.Combine(sourceFolder, "products.trie.3"), System.IO.Path.Combine(destFolder, "products.trie.3"));

            if (File.Exists(Path.Combine(sourceFolder, "products.ver")))
                TryCopyFileToTerminal(Path.Combine(sourceFolder, "products.ver"), System.IO.Path.Combine(destFolder, "products.ver"));
        }
        /// <summary>
        /// Returns a Synchronizer subfolder of the system temp path, created on demand; files
        /// placed there, such as update.txt and the version copies, stay between runs.
        /// </summary>
        string GetTempPath()
        {
            string temp = Path.Combine(System.IO.Path.GetTempPath(), "Synchronizer");
            if (!Directory.Exists(temp))
                Directory.CreateDirectory(temp);
            return temp;
        }
        /// <summary>
        /// Returns false when the device file is absent and true when the local file is missing or
        /// the sizes differ. Otherwise it returns true only if the device write time, truncated to
        /// the minute, is later than the local one.
        /// </summary>
        private bool IsNeedCopyFromTerminal(string strLocalFile, string strRemoteFile)
        {
            if (!terminal.DeviceFileExists(strRemoteFile)) return false;
            if (!File.Exists(strLocalFile)) return true;

            FileInfo localFileInfo = new FileInfo(strLocalFile);
            long localFileSize = localFileInfo.Length;
            long remoteFileSize = terminal.GetDeviceFileSize(strRemoteFile);
            if (localFileSize != remoteFileSize) return true;

            // Seconds are dropped before comparing: local 10:15:40 and device 10:15:05 both become
            // 10:15, so no copy is made, while device 10:16:01 triggers one. DateTime comparison
            // uses ticks only, so the Kind kept here does not affect the result.
            DateTime localTime = File.GetLastWriteTimeUtc(strLocalFile);
            localTime = new DateTime(localTime.Year, localTime.Month, localTime.Day,
                localTime.Hour, localTime.Minute, 0, localTime.Kind);

            DateTime remoteTime = terminal.GetLastWriteTime(strRemoteFile);
            remoteTime = new DateTime(remoteTime.Year, remoteTime.Month, remoteTime.Day,
                remoteTime.Hour, remoteTime.Minute, 0, remoteTime.Kind);

            if (remoteTime > localTime) return true;

            return false;
        }

        /// <summary>
        /// Reports whether a local document may replace the device copy. It may when the device has
        /// no file or when its copy does not load as a Document. If any state of the device copy is
        /// Modified with a ModifiedDate at or after the file's write time, it returns false; for
        /// example, a file written at 10:00 with a state modified at 10:05 is kept. The temp copy
        /// is always deleted.
        /// </summary>
        bool IsNeedCopyDocumentToTerminal(string strRemoteFile)
        {
            string tempFile = null;
            try
            {
                if (!terminal.DeviceFileExists(strRemoteFile))
                {
                    return true;
                }
                
                tempFile = Path.GetTempFileName();
                terminal.CopyFileFromDevice(tempFile, strRemoteFile, true);

                Document doc = LoadLocalDocumentSafe(tempFile);
                if (doc == null) return true;

                DateTime remoteTime = terminal.GetLastWriteTime(strRemoteFile);

                foreach (Alnotor.Warehouse.DocumentState state in doc.States)
                {
                    if (state.Modified && state.ModifiedDate >= remoteTime)
                        return false;
                }

                return true;
            }
            finally
            {
                if (!String.IsNullOrEmpty(tempFile))
                {
                    File.Delete(tempFile);
                }
            }

        }

        /// <summary>
        /// Mirror of IsNeedCopyFromTerminal for the upload direction: a missing local file means no
        /// copy, a missing device file or a size difference means copy, and otherwise the local
        /// file must be newer at minute resolution.
        /// </summary>
        private bool IsNeedCopyToTerminal(string strLocalFile, string strRemoteFile)
        {
            if (!File.Exists(strLocalFile)) return false;
            if (!terminal.DeviceFileExists(strRemoteFile)) return true;

            FileInfo localFileInfo = new FileInfo(strLocalFile);
            long localFileSize = localFileInfo.Length;
            long remoteFileSize = terminal.GetDeviceFileSize(strRemoteFile);
            if (localFileSize != remoteFileSize) return true;

            DateTime localTime = File.GetLastWriteTimeUtc(strLocalFile);
            localTime = new DateTime(localTime.Year, localTime.Month, localTime.Day,
                localTime.Hour, localTime.Minute, 0, localTime.Kind);

            DateTime remoteTime = terminal.GetLastWriteTime(strRemoteFile);
            remoteTime = new DateTime(remoteTime.Year, remoteTime.Month, remoteTime.Day,
                remoteTime.Hour, remoteTime.Minute, 0, remoteTime.Kind);

            if (localTime > remoteTime) return true;

            return false;
        }

        #region NeedToUploadProductsBook
        /// <summary>
        /// Returns true, meaning send the book, when any of the seven product files is missing on
        /// the device, when the local version file is missing, or when either version file cannot
        /// be copied to the temp folder. Only a matching version line leads to false.
        /// </summary>
        private bool NeedToCopyProductsBookToDevice(string docsFolder)
        {
            if (!terminal.DeviceFileExists(Path.Combine(docsFolder, PRODUCT_BOOK_FILENAME))
                || !terminal.DeviceFileExists(System.IO.Path.Combine(docsFolder, "productsIndex.txt"))
                || !terminal.DeviceFileExists(System.IO.Path.Combine(docsFolder, "products.trie"))
                || !terminal.DeviceFileExists(System.IO.Path.Combine(docsFolder, "products.trie.1"))
                || !terminal.DeviceFileExists(System.IO.Path.Combine(docsFolder, "products.trie.2"))
                || !terminal.DeviceFileExists(System.IO.Path.Combine(docsFolder, "products.trie.3"))
                || !terminal.DeviceFileExists(System.IO.Path.Combine(docsFolder, "products.ver")))
            {
                return true;
            }

            if (!File.Exists(Path.Combine(ExchangeFolder, "products.ver"))) return true;

            string localVerFile = Path.Combine(GetTempPath(), "productsLocal.ver");
            string deviceVerFile = Path.Combine(GetTempPath(), "productsDevice.ver");

            try
            {
                TryCopyFileFromTerminal(deviceVerFile, Path.Combine(docsFolder, "products.ver"));
            }
            catch
            {
                return true;
            }

            // The local version file is copied rather than read in place, with the same two-try, 2
            // second rule as SafeCopy, and a second failure is treated as a need to upload.
            int attempt = 0;
            while (true)
            {
                try
                {
                    File.Copy(Path.Combine(ExchangeFolder, "products.ver"), localVerFile, true);
                }
                catch
                {
                    attempt++;
                    if (attempt == 2)
                    {
                        return true;
                    }
                    Thread.Sleep(2000);
                    continue;
                }
                break;
            }

            string localFileData = "";
            using (StreamReader stream = File.OpenText(localVerFile))
            {
                localFileData = stream.ReadLine();
                if (localFileData == null) localFileData = "";
            }
            string deviceFileData = "";
            using (StreamReader stream = File.OpenText(deviceVerFile))
            {
                deviceFileData = stream.ReadLine();
                if (deviceFileData == null) deviceFileData = "";
            }
            // Only the first line of each file is compared after trimming, so "v42" and " v42 "
            // match and skip the upload, while two empty version lines still force a copy.
            if (localFileData.Trim() == deviceFileData.Trim() && localFileData.Trim() != "")
            {
                return false;
            }

            return true;
        }
        #endregion

        #endregion

        #region Download
        /// <summary>
        /// Checks IsNeedCopyFromTerminal first, so a local file of the same size and no older than
        /// the device file is left as is. Otherwise the copy gets two tries 2 seconds apart, and
        /// the second failure throws with the cause as inner exception.
        /// </summary>
        private void TryCopyFileFromTerminal(string localFileName, string remoteFileName)
        {
            if (!IsNeedCopyFromTerminal(localFileName, remoteFileName))
                return;
            
            int attempt = 0;
            while (true)
            {
                try
                {
                    terminal.CopyFileFromDevice(localFileName, remoteFileName, true);
                }
                catch (Exception ex)
                {
                    attempt++;
                    if (attempt == 2)
                    {
                        throw new Exception("Ошибка доступа к файлу: " + remoteFileName + " Возможно, выполняется чтение из файла, немного подождите и попробуйте снова.", ex);
                    }
                    Thread.Sleep(2000);
                    continue;
                }
                break;
            }
        }
        /// <summary>
        /// Creates the local folder if needed; a creation failure is reported with its path and
        /// rethrown.
        /// </summary>
        private void VerifyLocalFolder(string localDatabaseFolder)
        {
            if (!Directory.Exists(localDatabaseFolder))
            {
                try
                {
                    Directory.CreateDirectory(localDatabaseFolder);
                }
                catch (Exception ex)
                {
                    OnProgress(1, "Ошибка при создании папки загрузки базы данных Mobile SMARTS. Путь: '" + localDatabaseFolder + "'. Ошибка: " + ex.Message, true);
                    throw;
                }
            }
        }

        /// <summary>
        /// Downloads the products book only when the exchange folder has neither the book file nor
        /// its zip and the device has the book. For a network folder the files are gathered in the
        /// local temp folder, and only the zip and version file are copied across.
        /// </summary>
        private void DownloadInternalProductsBook(string remoteDatabaseFolder)
        {
            string downloadFolder = ExchangeFolder;

            VerifyLocalFolder(downloadFolder);

            if (File.Exists(Path.Combine(downloadFolder, PRODUCT_BOOK_FILENAME))) return;
            if (File.Exists(Path.Combine(downloadFolder, "ProductsBook.zip"))) return;
            if (!terminal.DeviceFileExists(System.IO.Path.Combine(remoteDatabaseFolder, PRODUCT_BOOK_FILENAME))) return;

            bool network = PathIsNetworkPath(downloadFolder);
            string temp = "";
            if (network)
            {
                temp = GetTempPath();
                CopyProductsFromTerminal(remoteDatabaseFolder, GetTempPath());
            }
            else
            {
                temp = downloadFolder;
                CopyProductsFromTerminal(remoteDatabaseFolder, downloadFolder);
            }
            PackProductsToZip(temp, downloadFolder);
        }

        /// <summary>
        /// The device copy is deleted right after it is copied down, so the same new products are
        /// not collected again; when the local file already matches, nothing is copied or deleted.
        /// </summary>
        private void DownloadInternalNewProducts(string remoteDatabaseFolder)
        {
            string downloadFolder = ExchangeFolder;

            VerifyLocalFolder(downloadFolder);

            string localPath = Path.Combine(downloadFolder, NEW_PRODUCTS_XML_FILE_NAME);
            string remotePath = Path.Combine(remoteDatabaseFolder, NEW_PRODUCTS_XML_FILE_NAME);

            if (!IsNeedCopyFromTerminal(localPath, remotePath)) return;

            TryCopyFileFromTerminal(localPath, remotePath);
            terminal.DeleteDeviceFile(remotePath);
        }

        /// <summary>
        /// Removes rows from the end of both item lists until at most three remain; for example,
        /// five declared items lose indexes 4 and 3. The file is rewritten only when something was
        /// removed.
        /// </summary>
        void MakeDemoDocument(Document document, string fileName)
        {
            bool modified = false;
            while (document.DeclaredItems.Count > 3)
            {
                document.DeclaredItems.RemoveAt(document.DeclaredItems.Count - 1);
                modified = true;
            }

            while (document.CurrentItems.Count > 3)
            {
                document.CurrentItems.RemoveAt(document.CurrentItems.Count - 1);
                modified = true;
            }

            if (modified)
                SaveObjectToFile(document, fileName);
        }

        /// <summary>
        /// Downloads one device document if it is finished. The file first goes to a GUID-named
        /// temp file in the exchange folder, so an unfinished or foreign device file never
        /// overwrites a local file of the same name. Non-documents and unfinished documents are
        /// discarded. A file that loads as nothing raises an error. A finished document replaces
        /// the local file, is trimmed in demo mode, optionally archived, and is then removed from
        /// the device with its description.
        /// </summary>
        private void DownloadInternalDocumentFile(string remoteDatabaseFolder, string remoteDocumentFileName)
        {
            string fileName = Path.GetFileName(remoteDocumentFileName);
            // Skips reference books, description files, appInfo.xml and the new-products file; the
            // d_ test is case-sensitive while the others ignore case.
            if (fileName.StartsWith("Alnotor.", StringComparison.InvariantCultureIgnoreCase) ||
                fileName.StartsWith("d_") ||
                fileName.StartsWith("appInfo.xml",StringComparison.InvariantCultureIgnoreCase) ||
                string.Compare(fileName, NEW_PRODUCTS_XML_FILE_NAME, true) == 0)
                return;

            string downloadFolder = ExchangeFolder;

            VerifyLocalFolder(downloadFolder);

            string tempFilePath = Path.Combine(downloadFolder, Guid.NewGuid().ToString() + ".xml");
            string remoteFilePath = Path.Combine(remoteDatabaseFolder, fileName);

            // The GUID name never exists locally, so this check passes whenever the device file
            // exists.
            if (IsNeedCopyFromTerminal(tempFilePath, remoteFilePath))
            {
                try
                {
                    TryCopyFileFromTerminal(tempFilePath, remoteFilePath);
                }
                catch
                {
                    OnProgress(1, string.Format("Ошибка при копировании '{0}' в '{1}'.", remoteFilePath, tempFilePath), false);
                    throw;
                }
                
            }
            // If the device file was absent, no temp file was written and the load returns null,
            // which leads to the error below.
            object doc = LoadObjectFromFile(tempFilePath);
            if (doc != null && !(doc is Document))
            {
                File.Delete(tempFilePath);
                return;
            }
            var localDoc = doc as Document;

            if (localDoc == null)
            {
                File.Delete(tempFilePath);
                throw new Exception("Не удалось загрузить документ '" + fileName + "'");
            }

            if (!localDoc.Finished)
            {
                File.Delete(tempFilePath);
                return;
            }

            string finalFilePath = Path.Combine(downloadFolder, Path.GetFileName(fileName));
            // The existing local file is deleted first because File.Move with two arguments does
            // not overwrite a target.
            if (File.Exists(finalFilePath))
            {
                File.Delete(finalFilePath);
            }
            File.Move(tempFilePath, finalFilePath);
            tempFilePath = finalFilePath;
          
            if (demo) MakeDemoDocument(localDoc, tempFilePath);

            if (sustainArchive)
                BackupFile(downloadArchiveFolder, tempFilePath);
            
            if (!notDeleteDocs)
            {
                terminal.DeleteDeviceFile(remoteFilePath);
                // The description sits beside the document with a d_ prefix, so Order.xml pairs
                // with d_Order.xml in the same device folder.
                string remoteDescPath = "d_" + fileName;
                remoteDescPath = Path.Combine(remoteDatabaseFolder, remoteDescPath);
                if (terminal.DeviceFileExists(remoteDescPath))
                {
                    terminal.DeleteDeviceFile(remoteDescPath);
                }
            }

            OnProgress(1, string.Format("Документ '{0}' загружен в '{1}'.", fileName, downloadFolder), false);
        }
        
        /// <summary>
        /// Downloads in a fixed order: products book, new products, then every *.xml file in the
        /// device database folder. Any error is logged and reported as a folder without a database,
        /// but not rethrown, so the calling download still ends normally.
        /// </summary>
        private void DownloadInternalDatabaseFolder(string remoteDatabaseFolder, bool checkLicense)
        {
            try
            {
                DownloadInternalProductsBook(remoteDatabaseFolder);
                DownloadInternalNewProducts(remoteDatabaseFolder);
                string[] dirFiles = terminal.EnumFiles(remoteDatabaseFolder, "*.xml");
                if (dirFiles != null)
                {
                    foreach (string file in dirFiles)
                    {
                        DownloadInternalDocumentFile(remoteDatabaseFolder, file);
                    }
                }
                if (checkLicense)
                    WriteUpdateFile(ExchangeFolder, remoteDatabaseFolder);
            }
            catch (Exception ex)
            {
                Log.Write("DownloadInternalDatabaseFolder", ex);
                OnProgress(1, string.Format("Папка терминала '{0}' не содержит базы данных Mobile SMARTS.", remoteDatabaseFolder), true);
            }
        }

        /// <summary>
        /// Passes when either a default folder or at least one per-device mapping exists; whether
        /// the connected device actually resolves to a folder is checked later by
        /// GetAppInfoForConnectedTerminal.
        /// </summary>
        private bool CheckExchangeFolder()
        {
            if(string.IsNullOrEmpty(DefaultFolder) && _terminalFolders.Count <= 0)
            {
                OnProgress(100, "Не задана ни одна папка для обмена.", true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null after reporting an error when no exchange folder resolves, when it lacks
        /// appInfo.xml, or when anything throws, including a connection failure while resolving the
        /// folder. A file holding another type also yields null, and callers then stop quietly.
        /// </summary>
        private AppInstanceInfo GetAppInfoForConnectedTerminal()
        {
            try
            {
                string exchFolder = ExchangeFolder;
                if (string.IsNullOrEmpty(exchFolder))
                {
                    OnProgress(10, "Для подключенного терминала не указана папка обмена.", true);
                    return null;
                }

                string appInfoFile = Path.Combine(exchFolder, "appInfo.xml");
                if (!File.Exists(appInfoFile))
                {
                    OnProgress(10, "Папка обмена для подключенного терминала не содержит файла appInfo.xml.", true);
                    return null;
                }
                return LoadObjectFromFile(appInfoFile) as AppInstanceInfo;
            }catch(Exception ex) 
            {
                OnProgress(100, "Ошибка определения папки обмена для подключенного ТСД. " + ex.Message, true);
                return null;
            }
        }

        /// <summary>
        /// A missing license does not stop the run; CheckLicense leaves demo true, so downloads are
        /// trimmed to three rows per list.
        /// </summary>
        private void CheckLicenseForConnectedTerminal(AppInstanceInfo appInfo)
        {
            try
            {
                CheckLicense(appInfo);
                OnProgress(10, "Лицензия проверена.", false);
            }
            catch (Exception ex)
            {
                OnProgress(10, "Режим ДЕМО. Загружаются только три строки документа. " + ex.Message, true);
            }
        }

        #region DownloadInternal
        /// <summary>
        /// Download counterpart of UploadInternal: it connects, reads appInfo, optionally checks
        /// the license, and finds the device database folder the same way. Errors close the
        /// terminal and are rethrown, and isDownloading is cleared on every path.
        /// </summary>
        private void DownloadInternal(bool checkLicense)
        {
            try
            {
                if (!CheckExchangeFolder()) 
                    return;

                isDownloading = true;

                OnProgress(0, "Загрузка документов...", false);

                Connect();

                AppInstanceInfo appInfo = GetAppInfoForConnectedTerminal();
                if (appInfo == null)
                    return;

                if (checkLicense)
                    CheckLicenseForConnectedTerminal(appInfo);
                
                string termMainFolder = GetRemoteAppPath(terminal);
                if (string.IsNullOrEmpty(termMainFolder))
                    throw new SyncException("Не найдена папка MobileSMARTS на терминале.");
                
                string termDocFolder = GetTerminalDocumentsFolder(termMainFolder);
                
                string termDatabaseFolder = System.IO.Path.Combine(termDocFolder, appInfo.Id);
                
                DownloadInternalDatabaseFolder(termDatabaseFolder, checkLicense);
            }
            catch (Exception)
            {
                CloseTerminalSave();
                throw;
            }
            finally
            {
                isDownloading = false;
            }
        }

        #endregion
        #region CopyProductsFromTerminal
        /// <summary>
        /// from is the device folder and to the local one; TryCopyFileFromTerminal takes the local
        /// path first. The products book is required, the other files are copied only if present,
        /// and a failure is reported and rethrown.
        /// </summary>
        private void CopyProductsFromTerminal(string from, string to)
        {
            try
            {
                TryCopyFileFromTerminal(System.IO.Path.Combine(to, PRODUCT_BOOK_FILENAME), System.IO.Path.Combine(from, PRODUCT_BOOK_FILENAME));

                if (terminal.DeviceFileExists(Path.Combine(from, "productsIndex.txt")))
                    TryCopyFileFromTerminal(System.IO.Path.Combine(to, "productsIndex.txt"), System.IO.Path.Combine(from, "productsIndex.txt"));
                
                if (terminal.DeviceFileExists(Path.Combine(from, "products.trie")))
                    TryCopyFileFromTerminal(System.IO.Path.Combine(to, "products.trie"), System.IO.Path.Combine(from, "products.trie"));
                
                if (terminal.DeviceFileExists(Path.Combine(from, "products.trie.1")))
                    TryCopyFileFromTerminal(System.IO.Path.Combine(to, "products.trie.1"), System.IO.Path.Combine(from, "products.trie.1"));
                
                if (terminal.DeviceFileExists(Path.Combine(from, "products.trie.2")))
                    TryCopyFileFromTerminal(System.IO.Path.Combine(to, "products.trie.2"), System.IO.Path.Combine(from, "products.trie.2"));

                if (terminal.DeviceFileExists(Path.Combine(from, "products.trie.3")))
                    TryCopyFileFromTerminal(System.IO.Path.Combine(to, "products.trie.3"), System.IO.Path.Combine(from, "products.trie.3"));

                if (terminal.DeviceFileExists(Path.Combine(from, "products.ver")))
                    TryCopyFileFromTerminal(System.IO.Path.Combine(to, "products.ver"), System.IO.Path.Combine(from, "products.ver"));
            }
            catch(Exception ex)
            {
                OnProgress(1, string.Format("Ошибка при копировании номенклатуры с терминала {0} - {1}. {2}", from, to, ex.Message), false);
                throw;
            }
        }
        #endregion
        #region Download
        /// <summary>
        /// Never throws for download failures: an exception becomes the WorkCompleted result, while
        /// success and the early exits inside DownloadInternal both complete with null.
        /// </summary>
        public void Download()
        {
            try
            {
                isBusy = true;
                DownloadInternal(true);
            }
            catch (Exception exc)
            {
                OnWorkCompleted(exc, "Download");
                return;
            }
            finally
            {
                isBusy = false;
            }
            OnWorkCompleted(null, "Download");
        }
        #endregion
        #region Upload
        /// <summary>
        /// Same contract as Download for the upload direction, with the license checked by
        /// UploadInternal.
        /// </summary>
        public void Upload()
        {
            try
            {
                isBusy = true;
                UploadInternal(true);
            }
            catch (Exception exc)
            {
                OnWorkCompleted(exc, "Upload");
                return;
            }
            finally
            {
                isBusy = false;
            }
            OnWorkCompleted(null, "Upload");
        }
        #endregion
        #region Synchronize
        /// <summary>
        /// Checks the license once on its own connection, then reconnects and runs download before
        /// upload with license checks off, so the demo flag from this check applies to both and
        /// update.txt is written only by the upload. The terminal is closed in finally whatever the
        /// outcome.
        /// </summary>
        public void Synchronize()
        {
            try
            {
                if (!CheckExchangeFolder()) 
                {
                    OnWorkCompleted(null, "Synchronize");
                    return;
                }
                
                isBusy = true; 
                
                Connect();
                AppInstanceInfo appInfo = GetAppInfoForConnectedTerminal();
                if (appInfo == null)
                {
                    OnWorkCompleted(null, "Synchronize");
                    return;
                }
                
                CheckLicenseForConnectedTerminal(appInfo);
                
                CloseTerminalSave();
                Connect();
                DownloadInternal(false);
                UploadInternal(false);
            }
            catch (Exception exc)
            {
                OnWorkCompleted(exc, "Synchronize");
                return;
            }
            finally
            {
                CloseTerminalSave();
                isBusy = false;
            }
            OnWorkCompleted(null, "Synchronize");
        }
        #endregion
        #region GetTerminalId
        /// <summary>
        /// Connects, reads the device id and reports it through WorkCompleted. On error it reports
        /// the exception and returns an empty string, and the connection stays open after success.
        /// </summary>
        public string GetTerminalId()
        {
            try
            {
                Connect();
                string terminalId = terminal.GetDeviceId();
                OnWorkCompleted(terminalId, "GetTerminalId");
                return terminalId;
            }
            catch(Exception exc)
            {
                OnWorkCompleted(exc, "GetTerminalId");
                return "";
            }
        }
        private void GetTerminalIdInternal()
        {
            GetTerminalId();
        }
        #endregion

        #region Synchronous methods
        /// <summary>
        /// Each call starts a new thread running the matching method; results and errors reach the
        /// caller only through the ProgressChanged and WorkCompleted events, raised on that thread.
        /// </summary>
        public void BeginSynchronize()
        {
            Thread thread = new Thread(new ThreadStart(Synchronize));
            thread.Start();
        }
        public void BeginUpload()
        {
            Thread thread = new Thread(new ThreadStart(Upload));
            thread.Start();
        }
        public void BeginDownload()
        {
            Thread thread = new Thread(new ThreadStart(Download));
            thread.Start();
        }
        public void BeginGetTerminalId()
        {
            Thread thread = new Thread(new ThreadStart(GetTerminalIdInternal));
            thread.Start();
        }
        #endregion

        #endregion
        /// <summary>
        /// Last constructed instance, set by the constructor and used by ShowOnProgress.
        /// </summary>
        public static Synchronizer curSync = null;
    }
}
