/*
 * Keeps the exchange settings for the XLS/CSV module, persists them in a config file inside the
 * XLS/CSV folder and builds the folder tree that the exchange uses. The constructor resolves the
 * folders and opens the config file, copying a config found next to the executable the first time.
 * Load then reads each key and creates the directories, and Save writes the values back. Typed
 * properties report changes through PropertyChanged, but the folder paths are plain fields that
 * stay null until Load runs.
 */
using System;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Globalization;
using Special.Configuration;
using Alnotor.Infrastructure;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Настройки системы.
    /// </summary>
    public class Settings
    {
        #region Свойства

        #region PropertyChangedCallback

        /// <summary>
        /// Перечень свойств, содержащихся в настройках. Используется в PropertyChangedCallback.
        /// </summary>
        public enum Property
        {
            /// <summary>Формат документов экспорта и импорта.</summary>
            ExchangeFormat,
            /// <summary>Кодировка.</summary>
            Encoding,
            /// <summary>Текущая культурная информация (если отличается от текущей системной).</summary>
            CultureInfo,
			/// <summary>Строка с шаблоном кассового чека.</summary>
			CheckLine,
            /// <summary>Не удалять загруженные документы.</summary>
            NotDeleteCompletedDocuments,
            /// <summary>Не считывать первую строку при импорте.</summary>
            NotReadFirstString,

            /// <summary>Перезагружать товары при загрузке документов.</summary>
            OverwriteProducts,
            /// <summary>Перезагружать ячейки при загрузке документов.</summary>
            OverwriteCells,

            /// <summary>Выгрузочная папка (На терминал)</summary>
            UploadFolder,
            /// <summary>Загрузочная папка (С терминала)</summary>
            DownloadFolder,

            /// <summary>Архив выгрузки</summary>
            UploadArchiveFolder,
            /// <summary>Архив загрузки</summary>
            DownloadArchiveFolder,

            /// <summary>Папка с шаблонами выгрузки</summary>
            UploadTemplatesFolder,
            /// <summary>Папка с шаблонами загрузки</summary>
            DownloadTemplatesFolder,
        }

        /// <summary>
        /// Вызывается при изменении значения свойства.
        /// Переопределяет событие PropertyChanged.
        /// </summary>
        /// <param name="property">Свойство, значение которого изменилось.</param>
        /// <param name="oldValue">Старое значение свойства.</param>
        /// <param name="newValue">Новое значение свойства.</param>
        public delegate void PropertyChangedCallback(Property property, object oldValue, object newValue);
        /// <summary>
        /// Вызывается при изменении значения свойства.
        /// </summary>
        public event PropertyChangedCallback PropertyChanged;

        #endregion

        /// <summary>
        /// Backing field for Format; it holds the enum's default value until Load or a caller
        /// assigns one.
        /// </summary>
        private ExchangeFormat _format;
        /// <summary>
        /// Формат документов экспорта и импорта.
        /// </summary>
        public ExchangeFormat Format
        {
            get { return _format; }
            set
            {
                if (_format == value)
                    return;
                // The event is raised before the field is updated, so a handler that reads Format
                // from this object still sees the old value and has to use newValue instead.
                OnPropertyChanged(Property.ExchangeFormat, _format, value);
                _format = value;
            }
        }

        /// <summary>
        /// Кодировка.
        /// </summary>
        private Encoding _encoding = Encoding.UTF8; 
        public Encoding Encoding
        {
            get { return _encoding; }
            set
            {
                // Encoding has no overloaded ==, so this is a reference check: two separately
                // obtained Encoding objects for the same code page count as a change and raise the
                // event.
                if (_encoding == value)
                    return;
                OnPropertyChanged(Property.Encoding, _encoding, value);
                _encoding = value;
            }
        }

        /// <summary>
        /// Текущая культурная информация (если отличается от текущей системной).
        /// </summary>
        private CultureInfo _cultureInfo = CultureInfo.CurrentCulture;
        public CultureInfo CultureInfo
        {
            get { return _cultureInfo; }
            set
            {
                if (_cultureInfo == value)
                    return;
                OnPropertyChanged(Property.CultureInfo, _cultureInfo, value);
                _cultureInfo = value;
            }
        }

		/// <summary>
		/// Строка с шаблоном кассового чека.
		/// </summary>
		private string _strCheckLine = string.Empty;
		public string CheckLine
		{
			get { return _strCheckLine; }
			set
			{
				// Strings compare by content here, so assigning an equal text raises no event.
				if (_strCheckLine == value)
					return;
				OnPropertyChanged(Property.CheckLine, _strCheckLine, value);
				_strCheckLine = value;
			}
		}

		/// <summary>
		/// Не удалять загруженные документы.
		/// </summary>
        private bool _fNotDeleteCompletedDocuments;
        public bool NotDeleteCompletedDocuments
        {
            get { return _fNotDeleteCompletedDocuments; }
            set
            {
                if (_fNotDeleteCompletedDocuments == value)
                    return;
                OnPropertyChanged(Property.NotDeleteCompletedDocuments, _fNotDeleteCompletedDocuments, value);
                _fNotDeleteCompletedDocuments = value;
            }
        }

        /// <summary>
        /// Не считывать первую строку при импорте.
        /// </summary>
        private bool _fNotReadFirstString;
        public bool NotReadFirstString
        {
            get { return _fNotReadFirstString; }
            set
            {
                if (_fNotReadFirstString == value)
                    return;
                OnPropertyChanged(Property.NotReadFirstString, _fNotReadFirstString, value);
                _fNotReadFirstString = value;
            }
        }

        /// <summary>
        /// Перезагружать товары при загрузке документов.
        /// </summary>
        private bool _fOverwriteProducts = true;
        public bool OverwriteProducts
        {
            get { return _fOverwriteProducts; }
            set
            {
                if (_fOverwriteProducts == value)
                    return;
                OnPropertyChanged(Property.OverwriteProducts, _fOverwriteProducts, value);
                _fOverwriteProducts = value;
            }
        }

        /// <summary>
        /// Перезагружать ячейки при загрузке документов.
        /// </summary>
        private bool _fOverwriteCells = true;
        public bool OverwriteCells
        {
            get { return _fOverwriteCells; }
            set
            {
                if (_fOverwriteCells == value)
                    return;
                OnPropertyChanged(Property.OverwriteCells, _fOverwriteCells, value);
                _fOverwriteCells = value;
            }
        }

        /// <summary>
        /// Unlike the properties above, these paths are public fields, so assigning them never
        /// raises PropertyChanged, even though the Property enum names them. Load fills the six
        /// exchange folders.
        /// </summary>
        public string UploadFolder;
        public string DownloadFolder;

        public string UploadArchiveFolder;
        public string DownloadArchiveFolder;

        public string UploadTemplatesFolder;
        public string DownloadTemplatesFolder;

        /// <summary>
        /// Set once in the constructor from the application's folder list; Load and Save do not
        /// touch them.
        /// </summary>
        public string PlatformLicenseFolder;
        public string LicenseFolder;


        /// <summary>
        /// Папка с XLS/CSV.
        /// </summary>
        private string _strXlsCsvPath;

        /// <summary>
        /// Opened in the constructor and used by Load and Save. It is the only store of persisted
        /// values.
        /// </summary>
        ConfigurationFile _cf;
        #endregion


        #region Инициализация

        /// <summary>
        /// Создание настроек.
        /// </summary>
        public Settings(AppInstance app)
        {
            // The XLS/CSV folder is the root for the config file and for every folder that Load
            // creates.
            _strXlsCsvPath = app.Folders.XlsCsvFolder;
            PlatformLicenseFolder = app.Folders.PlatformLicenseDir;
            LicenseFolder = app.Folders.LicenseFolder;

            // The config file is named after the executable but lives in the XLS/CSV folder. For
            // an executable App.exe this gives <XlsCsvFolder>\App.exe.config.
            string exeConfigPath = Path.Combine(_strXlsCsvPath, Path.GetFileName(Application.ExecutablePath) + ".config");

            // тупо мигрируем со старого конфиг-файла
            if ( !File.Exists( exeConfigPath ) )
            {
                // A config file next to the executable is copied only when the target is absent,
                // so File.Copy never meets an existing file and later runs keep their own copy.
                string legacyFile = Application.ExecutablePath + ".config";
                if ( File.Exists( legacyFile ) )
                    File.Copy( legacyFile, exeConfigPath );
            }

			_cf = new ConfigurationFile( exeConfigPath );
        }

        #endregion

        /// <summary>
        /// These names are the keys in AppSettings. Changing one makes Load miss values that were
        /// saved under the old name.
        /// </summary>
        const string KEY_EXCHANGE_FORMAT = "exchangeformat";
        const string KEY_ENCODING = "encoding";
        const string KEY_CULTURE_INFO = "cultureInfo";
		const string KEY_CHECK_LINE = "checkLine";
        const string KEY_NOT_DELETE_COMPLETED_DOCUMENTS = "notDeleteCompletedDocuments";
        const string KEY_NOT_READ_FIRST_STRING = "notReadFirstString";
        const string KEY_OVERWRITE_PRODUCTS = "overwriteProducts";
        const string KEY_OVERWRITE_CELLS = "overwriteCells";


        #region Загрузка и сохранение настроек

        /// <summary>
        /// These relative names are combined with the XLS/CSV root. The archive folder is nested
        /// inside both the upload and the download folder.
        /// </summary>
        const string FOLDER_UPLOAD = "На терминал";
        const string FOLDER_DOWNLOAD = "С терминала";
        const string FOLDER_ARCHIVE = "Архив";
        const string FOLDER_TEMPLATES_UPLOAD = @"Templates\Upload";
        const string FOLDER_TEMPLATES_DOWNLOAD = @"Templates\Download";
		

        /// <summary>
        /// Загрузка настроек.
        /// </summary>
        public void Load()
        {
            // Each setting is read in its own try block, so a bad or unknown value leaves only
            // that property unchanged. An enum name Enum.Parse rejects, for example, keeps the
            // current Format. Values go through the property setters, so a loaded value that
            // differs raises PropertyChanged.
            try { string strFormat = _cf.AppSettings[KEY_EXCHANGE_FORMAT]; if (!string.IsNullOrEmpty(strFormat)) { Format = (ExchangeFormat)Enum.Parse(typeof(ExchangeFormat), strFormat); } } catch { }
            // Save stores Encoding.WebName, for example "utf-8", which GetEncoding turns back into
            // the same encoding. An empty or missing value keeps UTF-8.
            try { string strEncoding = _cf.AppSettings[KEY_ENCODING]; if (!string.IsNullOrEmpty(strEncoding)) { Encoding = Encoding.GetEncoding(strEncoding); } } catch { }
            // Save stores CultureInfo.Name. The invariant culture has the empty name "", so after
            // a restart it is skipped here and the current system culture stays in place.
            try { string strCultureInfo = _cf.AppSettings[KEY_CULTURE_INFO]; if (!string.IsNullOrEmpty(strCultureInfo)) { CultureInfo = CultureInfo.GetCultureInfo(strCultureInfo); } } catch { }
            try
            {
				// A missing key gives null, which is replaced by an empty string; each assignment
				// goes through the setter and can raise its own event.
				CheckLine = _cf.AppSettings[KEY_CHECK_LINE];
				if (CheckLine == null) CheckLine = string.Empty;
			}
            catch { }
            // TryParse writes the out field even on failure, so the field is reset to its default
            // afterwards. A missing key (null) or a value such as "yes" ends as false. These flags
            // are written to their fields directly, so loading them raises no PropertyChanged.
            try { string value = _cf.AppSettings[KEY_NOT_DELETE_COMPLETED_DOCUMENTS]; if (!bool.TryParse(value, out _fNotDeleteCompletedDocuments)) { _fNotDeleteCompletedDocuments = false; } } catch { }
            try { string value = _cf.AppSettings[KEY_NOT_READ_FIRST_STRING]; if (!bool.TryParse(value, out _fNotReadFirstString)) { _fNotReadFirstString = false; } } catch { }
            // Here the default is true: TryParse leaves false in the field when it fails, and the
            // following assignment turns it back to true. Only a valid "False", in any letter
            // case, disables the option.
            try { string value = _cf.AppSettings[KEY_OVERWRITE_PRODUCTS]; if (!bool.TryParse(value, out _fOverwriteProducts)) { _fOverwriteProducts = true; } } catch { }
            try { string value = _cf.AppSettings[KEY_OVERWRITE_CELLS]; if (!bool.TryParse(value, out _fOverwriteCells)) { _fOverwriteCells = true; } } catch { }

            // формируем папки
            UploadFolder = Path.Combine(_strXlsCsvPath, FOLDER_UPLOAD);
            // CreateDirectory would also succeed on an existing folder; the check only skips a
            // call that isn't needed. A failure here is not caught and leaves Load.
            if (!Directory.Exists(UploadFolder))
            {
                Directory.CreateDirectory(UploadFolder);
            }

            DownloadFolder = Path.Combine(_strXlsCsvPath, FOLDER_DOWNLOAD);
            if (!Directory.Exists(DownloadFolder))
            {
                Directory.CreateDirectory(DownloadFolder);
            }

            // Built from UploadFolder, so it must come after that path is set: <root>\На
            // терминал\Архив.
            UploadArchiveFolder = Path.Combine(UploadFolder, FOLDER_ARCHIVE);
            if (!Directory.Exists(UploadArchiveFolder))
            {
                Directory.CreateDirectory(UploadArchiveFolder);
            }

            DownloadArchiveFolder = Path.Combine(DownloadFolder, FOLDER_ARCHIVE);
            if (!Directory.Exists(DownloadArchiveFolder))
            {
                Directory.CreateDirectory(DownloadArchiveFolder);
            }

            // CreateDirectory also creates the intermediate Templates folder, giving
            // <root>\Templates\Upload.
            UploadTemplatesFolder = Path.Combine(_strXlsCsvPath, FOLDER_TEMPLATES_UPLOAD);
            if (!Directory.Exists(UploadTemplatesFolder))
            {
                Directory.CreateDirectory(UploadTemplatesFolder);
            }

            DownloadTemplatesFolder = Path.Combine(_strXlsCsvPath, FOLDER_TEMPLATES_DOWNLOAD);
            if (!Directory.Exists(DownloadTemplatesFolder))
            {
                Directory.CreateDirectory(DownloadTemplatesFolder);
            }
        }


        /// <summary>
        /// Сохранение настроек.
        /// </summary>
        public void Save()
        {
            // Every value is written in the text form that Load parses back: the enum name, the
            // encoding web name, the culture name and "True"/"False" for the flags.
            _cf.AppSettings[KEY_EXCHANGE_FORMAT] = Format.ToString();
            _cf.AppSettings[KEY_ENCODING] = Encoding.WebName;
            _cf.AppSettings[KEY_CULTURE_INFO] = CultureInfo.Name;
			// A null assigned to CheckLine would be written as it is here; Load turns a null read
			// back into an empty string.
			_cf.AppSettings[KEY_CHECK_LINE] = CheckLine;

            _cf.AppSettings[KEY_NOT_DELETE_COMPLETED_DOCUMENTS] = NotDeleteCompletedDocuments.ToString();
            _cf.AppSettings[KEY_NOT_READ_FIRST_STRING] = NotReadFirstString.ToString();
            _cf.AppSettings[KEY_OVERWRITE_PRODUCTS] = OverwriteProducts.ToString();
            _cf.AppSettings[KEY_OVERWRITE_CELLS] = OverwriteCells.ToString();

            // Nothing reaches disk before this call; every assignment above changes only the
            // in-memory settings.
            _cf.SaveDocument();
        }

        #endregion

        #region OnPropertyChanged

        /// <summary>
        /// Вызывает событие PropertyChanged при изменении значения. 
        /// </summary>
        /// <param name="property">Свойство, значение которого изменилось.</param>
        /// <param name="oldValue">Старое значение свойства.</param>
        /// <param name="newValue">Новое значение свойства.</param>
        private void OnPropertyChanged(Property property, object oldValue, object newValue)
        {
            // Exceptions thrown by handlers are caught and dropped, so a failing subscriber does
            // not stop the setter from storing the new value. Handlers after the failing one may
            // not run.
            try
            {
                if (PropertyChanged != null)
                    PropertyChanged(property, oldValue, newValue);
            }
            catch
            { }
        }

        #endregion
    }
}
