/*
 * Runs a Windows Forms tool that moves data between an application instance and exchange files in
 * XLS, XLSX, XML or CSV form, either from the toolbar or unattended from command-line switches.
 * Main reads the switches into static fields and brings an already running window forward if it
 * finds one; otherwise it runs the form. OnLoad calls Init, which picks the AppInstance, reads the
 * config file, creates the folders and the five converters, and wires them to the Synchronizer. In
 * console mode it then starts the requested exchange at once. Progress and completion from the
 * Synchronizer are marshalled onto the form's thread with Invoke and written to the rich text box
 * and, in console mode, to the console. On completion the buttons come back, the result panel is
 * shown, and a console run closes or restores the window by its flags, leaving the exit code that
 * Main returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Alnotor.WM.Exchange;
using Alnotor.Infrastructure;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Special.Configuration;
using System.Diagnostics;
using Alnotor.Warehouse;
using Alnotor.Data.Convertion;

namespace Alnotor.MobileSMARTS
{
	/// <summary>
	/// Форма утилиты обмена.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Режим работы консоли.
		/// </summary>
		public enum ConsoleMode
		{
			/// <summary>
			/// Нет.
			/// </summary>
			None,
			/// <summary>
			/// Полный обмен.
			/// </summary>
			FullExchange,
			/// <summary>
			/// Только выгрузка.
			/// </summary>
			OnlyUpload,
			/// <summary>
			/// Только загрузка.
			/// </summary>
			OnlyDownload
		}

		#region Методы для вывода консоли

		[DllImport("Kernel32.dll")]
		public static extern bool AllocConsole();

		[DllImport("Kernel32.dll")]
		public static extern bool FreeConsole();

		/// <summary>
		/// Main uses this to find a running copy by window title; off Windows the call throws, and
		/// Main catches that.
		/// </summary>
		[DllImport("user32.dll")]
		public static extern int FindWindow(string lpClassName,
		   string lpWindowName);

		[DllImport("user32.dll")]
		public static extern bool ShowWindow(int hWnd, int nCmdShow);

		/// <summary>
		/// Show command that Main passes to ShowWindow when it finds a running copy.
		/// </summary>
		private const int SW_SHOW = 5;

		#endregion

		#region Для работы из командной строки

		/// <summary>
		/// Application instance chosen by Init; GetAppDataFolder and the license menu read its
		/// folders, so they work only after Init has set it.
		/// </summary>
		public static AppInstance App = null;

		/// <summary>
		/// Exit code that Main returns: it stays 0 unless, in console mode, an error progress
		/// message or a failed completion sets it to 1.
		/// </summary>
		private static int returnConsoleValue = 0;
    /// <summary>
    /// Main sets this from the full, upload or download switch before the form is built; the
    /// constructor, Init, OnLoad and the message handlers all branch on it.
    /// </summary>
    private static ConsoleMode consoleMode = ConsoleMode.None;
    /// <summary>
    /// Defaults when only a mode switch is given: the tray icon shows, the window closes after
    /// success and stays open after an error.
    /// </summary>
    private static bool consoleShowInTray = true;
    private static bool consoleCloseAfterExchange = true;
    private static bool consoleCloseAfterError = false;
    /// <summary>
    /// Instance id taken from the value after /id; when empty, Init looks the instance up by folder
    /// instead.
    /// </summary>
    private static string StrId = "";

    #endregion
    private System.Windows.Forms.ToolBar toolBar;
    private System.Windows.Forms.MainMenu mainMenu;
    private System.Windows.Forms.MenuItem menuItem1;
    private System.Windows.Forms.MenuItem exitItem;
		private System.Windows.Forms.ToolBarButton uploadButton;
		private System.Windows.Forms.ToolBarButton downloadButton;
		private System.Windows.Forms.ProgressBar progressBar;
    private System.Windows.Forms.MenuItem codeMenuItem;
    private System.Windows.Forms.StatusBar statusBar;
    private System.Windows.Forms.Panel panel1;
    private System.Windows.Forms.Label resultLabel;
    private System.Windows.Forms.PictureBox resultPictureBox;
    private System.Windows.Forms.ImageList imageList;
    private System.Windows.Forms.ImageList imageList1;
    private System.Windows.Forms.NotifyIcon notifyIcon;
    private System.Windows.Forms.ContextMenu trayMenu;
    private System.Windows.Forms.MenuItem menuItem2;
    private System.Windows.Forms.MenuItem menuItem3;
    private MenuItem exchangeParamsItem;
		private RichTextBox richTextBox;
		private MenuItem menuItem5;
		private MenuItem menuItem6;
		private MenuItem menuItem7;
		private System.Windows.Forms.MenuItem menuItem8;
		private System.Windows.Forms.MenuItem menuItem9;
		private System.Windows.Forms.MenuItem menuItem10;
		private MenuItem menuItem4;
		private Panel panel2;
		private Label appInstLabel;
		private Label label1;

		/// <summary>
		/// Контейнер необходимый дизайнеру форм.
		/// </summary>
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Default text encoding. LoadOptions may replace it from the encoding setting, and Init
		/// hands it to the XLS, XLSX and CSV converters only after LoadOptions has run.
		/// </summary>
		private Encoding encoding = System.Text.Encoding.UTF8;
		private XmlConverter xmlConverter;
		private XlsConverterNPOI xlsConverter;
		private XlsxConverter xlsxConverter;
		private CsvConverter csvConverter;
		private CsvConverter csvCommaConverter;
		/// <summary>
		/// Parsed config file loaded by LoadOptions; SetExchangeFormat and SetOutputFormat throw if
		/// it is still null.
		/// </summary>
		private ConfigurationFile cf = null;
		/// <summary>
		/// Check line given to both CSV converters. Init turns a missing setting into an empty
		/// string, so it compares equal to an empty value from the dialog.
		/// </summary>
		private string checkLine;
		/// <summary>
		/// Backing field of CurrentFormat; writing it directly does not change the synchronizer's
		/// main converter.
		/// </summary>
		private ExchangeFormat currentFormat = ExchangeFormat.Xls;
		private bool xlsProgressAttached = false;
		private bool csvProgressAttached = false;
		private bool firstStart = true;
		Image okImage, errorImage;
		/// <summary>
		/// Created in Init and shared by every exchange, converter subscription and dialog of the
		/// form.
		/// </summary>
		Synchronizer synchronizer = null;

		#region Конструкторы, деструкторы, загрузчики

		/// <summary>
		/// Конструктор.
		/// </summary>
		public MainForm()
		{
			//
			// Необходимо для поддержки Конструктора форм
			//
			InitializeComponent();
			// In console mode the form is out of the taskbar from the start: changing that once the
			// window exists recreates the window, which on Mono loads the form (and starts the
			// exchange) a second time.
			if (consoleMode != ConsoleMode.None)
				ShowInTaskbar = false;

			// A missing or unreadable resource leaves the image null, and ShowInfoPanel then shows
			// no picture.
			errorImage = LoadImageFromResource("ErrorCircle.png");
			okImage = LoadImageFromResource("OKShield.png");

			// The form starts with the result panel hidden and the log box filling its place.
			HideInfoPanel();
		}

		/// <summary>
		/// Passes progress from any attached converter on to the synchronizer, with null as extra
		/// data; AttachToEvents subscribes it.
		/// </summary>
		void OnProgressConv(object sender, ProgressInfo args)
		{
			synchronizer.OnProgress(args.Progress, args.Message, args.IsError, null);
		}

		/// <summary>
		/// Инициализация программы.
		/// </summary>
		/// <returns>False, если программа завершается.</returns>
		public bool Init()
		{
			// Сначала ищем среди параметров, переданных в командной строке
			string paramId = StrId;
			// Any failure below is logged and shown in a message box with the log path, the
			// message and the stack trace.
			try
			{
				// Replaces the log that Main opened with errors.log.txt beside the executable.
				Log.Initialize(Path.Combine(Application.StartupPath, "errors.log.txt"), false);
				synchronizer = new Synchronizer();

				AppInstance appInst = null;
				if (string.IsNullOrEmpty(paramId))
				{
					// With no id given, the instance registered for the executable's folder is
					// tried first.
					appInst = SearchAppInstance("");
					if (appInst == null)
					{
					  // Если не нашли среди параметров, то попробуем найти описание программы в папке самого приложения
					  // и добавить ее в список программ.
					  {
					    // Walks from the startup folder up to the drive root and stops at the
					    // first folder holding AppDescription.xml; from C:\A\B\bin it checks bin,
					    // then B, A and C:\ in turn.
					    string p = Application.StartupPath;
					    while (true)
					    {
					      if (File.Exists(Path.Combine(p, "AppDescription.xml")))
					      {
					        // Нашли, добавляем эту папку-программу в список
					        AppDescription ad = AppDescription.LoadFromFolder(p);
					        DirectoryInfo di = new DirectoryInfo(p);
					        AppInstance ai = new AppInstance();
					        // The found folder becomes a new instance with a fresh GUID id, named
					        // after the folder, and is saved at once so later runs find it by
					        // folder.
					        ai.Id = Guid.NewGuid().ToString();
					        ai.Folder = p;
					        ai.AppId = ad.AppId;
					        ai.Name = di.Name;
					        AppsManager am = new AppsManager();
					        am.AddInstance(ai);
					        am.SaveAppInstances();
					        appInst = ai;
					        break;
					      }
					      else
					      {
					        DirectoryInfo di = new DirectoryInfo(p);
					        if (di.Parent == null)
					          break;
					        else
					          p = di.Parent.FullName;
					      }
					    }
					  }
						
						// SelectApp makes the final choice: it gets an empty id when nothing was
						// found, or the instance found in the folder walk.
						if (appInst == null)
							appInst = synchronizer.SelectApp("");
						else
							appInst = synchronizer.SelectApp(appInst);
					}
					else
						synchronizer.SelectApp(appInst);
				}
				else
					appInst = synchronizer.SelectApp(paramId);

				// A null result ends the program; returning false makes OnLoad skip any console
				// exchange.
				if (appInst == null)
				{
					Application.Exit();
					return false;
				}
				else
					App = appInst;

				// Sets the log's second file path to this instance's session-level log path.
				Log.SecondFilePath = FolderInfo.GetLogFilePath(FolderInfo.LevelType.Session, FolderInfo.LogFunction.XlsCsv, "", appInst);

				string appDataFolder = appInst.Folders.XlsCsvFolder;
				string platformLicenseDir = appInst.Folders.PlatformLicenseDir;
				string xlsCsvUtilSpecDir = appInst.Folders.LicenseFolder;

				// The toolbar captions follow the instance's exchange channel. The first true flag
				// among device, folder and server wins, and with none set the captions from the
				// resources stay.
				if (appInst.CacheSettings.DeviceMode)
				{
					uploadButton.Text = "На терминал";
					downloadButton.Text = "С терминала";
				}
				else if (appInst.CacheSettings.FolderMode)
				{
					uploadButton.Text = "В папку";
					downloadButton.Text = "Из папки";
				}
				else if (appInst.CacheSettings.ServerMode)
				{
					uploadButton.Text = "На сервер";
					downloadButton.Text = "С сервера";
				}
				appInstLabel.Text = App.Name;

				// опции
				LoadOptions();

				// LoadOptions has loaded cf and the encoding by now; these folder keys may be
				// absent, and empty ones fall back to defaults below.
				string downloadFolder = cf.AppSettings["downloadFolder"];
				string uploadFolder = cf.AppSettings["uploadFolder"];
				try
				{
					// This sets the field, not the property, because no converter exists yet. The
					// config holds the lowercase names, so case is ignored. A parse failure keeps the
					// previous value, and SetExchangeFormat later sets the format again from the same key.
					currentFormat = (ExchangeFormat)Enum.Parse(typeof(ExchangeFormat), cf.AppSettings["exchangeformat"], true);
				}
				catch { }

				checkLine = cf.AppSettings["checkLine"];
				if (checkLine == null || checkLine == "")
				  checkLine = "";

				// Booleans fall back on empty or unparsable values: the two "not" options to
				// false, the two overwrite options to true. For example, "yes" for overwriteCells
				// gives true.
				bool notDeleteCompletedDocuments = false;
				if (string.IsNullOrEmpty(cf.AppSettings["notDeleteCompletedDocuments"]))
					notDeleteCompletedDocuments = false;
				else if (!bool.TryParse(cf.AppSettings["notDeleteCompletedDocuments"], out notDeleteCompletedDocuments))
					notDeleteCompletedDocuments = false;
				bool notReadFirstString = false;
				if (string.IsNullOrEmpty(cf.AppSettings["notReadFirstString"]))
					notReadFirstString = false;
				else if (!bool.TryParse(cf.AppSettings["notReadFirstString"], out notReadFirstString))
					notReadFirstString = false;
				bool overwriteProducts = true;
				if (string.IsNullOrEmpty(cf.AppSettings["overwriteProducts"]))
					overwriteProducts = true;
				else if (!bool.TryParse(cf.AppSettings["overwriteProducts"], out overwriteProducts))
					overwriteProducts = true;
				bool overwriteCells = true;
				if (string.IsNullOrEmpty(cf.AppSettings["overwriteCells"]))
					overwriteCells = true;
				else if (!bool.TryParse(cf.AppSettings["overwriteCells"], out overwriteCells))
					overwriteCells = true;

				// Default exchange folders sit under the instance's XlsCsv folder; each folder and
				// its Архив archive subfolder is created when missing.
				if (string.IsNullOrEmpty(uploadFolder))
					uploadFolder  = Path.Combine(appDataFolder, "На терминал");

				if (!Directory.Exists(uploadFolder))
					Directory.CreateDirectory(uploadFolder);

				if (string.IsNullOrEmpty(downloadFolder))
					downloadFolder = Path.Combine(appDataFolder, "С терминала");

				if (!Directory.Exists(downloadFolder))
					Directory.CreateDirectory(downloadFolder);

				string uploadArchive = Path.Combine(uploadFolder, "Архив");
				if (!Directory.Exists(uploadArchive))
					Directory.CreateDirectory(uploadArchive);

				string downloadArchive = Path.Combine(downloadFolder, "Архив");
				if (!Directory.Exists(downloadArchive))
					Directory.CreateDirectory(downloadArchive);

				// The template folders are shared by all converters.
				string downloadTemplatesFolder = Path.Combine(appDataFolder, @"Templates\Download");
				if (!Directory.Exists(downloadTemplatesFolder))
					Directory.CreateDirectory(downloadTemplatesFolder);

				string uploadTemplatesFolder = Path.Combine(appDataFolder, @"Templates\Upload");
				if (!Directory.Exists(uploadTemplatesFolder))
					Directory.CreateDirectory(uploadTemplatesFolder);

				// The five converters share the provider, the template folders and the exchange
				// folders. The XML converter gets no encoding, and only the CSV converters get the
				// check line.
				xlsConverter = new XlsConverterNPOI(synchronizer.ExchangeProvider);
				xlsConverter.SetEncoding(encoding);
				xlsConverter.UploadTemplatesFolder = uploadTemplatesFolder;
				xlsConverter.DownloadTemplatesFolder = downloadTemplatesFolder;
				xlsConverter.UploadFolder = uploadFolder;
				xlsConverter.DownloadFolder = downloadFolder;

				xlsxConverter = new XlsxConverter(synchronizer.ExchangeProvider);
				xlsxConverter.SetEncoding(encoding);
				xlsxConverter.UploadTemplatesFolder = uploadTemplatesFolder;
				xlsxConverter.DownloadTemplatesFolder = downloadTemplatesFolder;
				xlsxConverter.UploadFolder = uploadFolder;
				xlsxConverter.DownloadFolder = downloadFolder;

				xmlConverter = new XmlConverter(synchronizer.ExchangeProvider);
				xmlConverter.UploadTemplatesFolder = uploadTemplatesFolder;
				xmlConverter.DownloadTemplatesFolder = downloadTemplatesFolder;
				xmlConverter.UploadFolder = uploadFolder;
				xmlConverter.DownloadFolder = downloadFolder;

				csvConverter = new CsvConverter(synchronizer.ExchangeProvider);
				csvConverter.Separator = ';';
				csvConverter.SetEncoding(encoding);
				csvConverter.DownloadTemplatesFolder = downloadTemplatesFolder;
				csvConverter.UploadTemplatesFolder = uploadTemplatesFolder;
				csvConverter.UploadFolder = uploadFolder;
				csvConverter.DownloadFolder = downloadFolder;
				csvConverter.CheckLine = checkLine;

				// Same as the CSV converter above, but it splits on commas instead of semicolons.
				csvCommaConverter = new CsvConverter(synchronizer.ExchangeProvider);
				csvCommaConverter.Separator = ',';
				csvCommaConverter.SetEncoding(encoding);
				csvCommaConverter.DownloadTemplatesFolder = downloadTemplatesFolder;
				csvCommaConverter.UploadTemplatesFolder = uploadTemplatesFolder;
				csvCommaConverter.UploadFolder = uploadFolder;
				csvCommaConverter.DownloadFolder = downloadFolder;
				csvCommaConverter.CheckLine = checkLine;

				// Two license folders are passed: the platform's and this utility's.
				synchronizer.LicenseFolder = platformLicenseDir;
				synchronizer.SecondLicenseFolder = xlsCsvUtilSpecDir;
				synchronizer.UploadFolder = uploadFolder;
				synchronizer.DownloadFolder = downloadFolder;
				synchronizer.UploadArchiveFolder = uploadArchive;
				synchronizer.DownloadArchiveFolder = downloadArchive;
				synchronizer.NotDeleteCompletedDocuments = notDeleteCompletedDocuments;
				synchronizer.NotReadFirstString = notReadFirstString;
				synchronizer.OverwriteExistingProducts = overwriteProducts;
				synchronizer.OverwriteExistingCells = overwriteCells;
				// The handlers subscribed here marshal each report onto the form's thread.
				synchronizer.ProgressChanged += new ProgressEventHandler(synchronizer_ProgressChanged);
				synchronizer.WorkCompleted += new WorkCompletedEventHandler(synchronizer_WorkCompleted);

				// This must come after the converters are created, because the CurrentFormat
				// setter picks one of them as the synchronizer's main converter.
				SetExchangeFormat();

				// Задаем формат выгрузки
				SetOutputFormat();

				// Console runs start minimized and out of the taskbar; setting Minimized fires
				// Resize, which hides the form. The tray icon shows unless notray was given.
				if (consoleMode != ConsoleMode.None)
				{
					WindowState = FormWindowState.Minimized;
					ShowInTaskbar = false;
					notifyIcon.Visible = consoleShowInTray;
				}
				else
				{
					notifyIcon.Visible = true;
				}
			}
			catch (Exception ex)
			{
				Log.Write(ex);
				MessageBox.Show("Ошибка при инициализации программы. Подробнее см. лог: " + Log.FilePath + ", " + ex.Message + " " + ex.StackTrace,
					"", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}

			return true;
		}

		/// <summary>		
		/// Разыскать AppInstance по заранее созданному идентификатору в коллекции установленных программ AppsManager.GetAppInstances
		/// </summary>
		/// <param name="id">Идентификатор, может быть пустым</param>
		/// <returns></returns>
		private static AppInstance SearchAppInstance(string id)
		{
			try
			{
				AppsManager am = new AppsManager();
				// An empty id skips the id lookup, and an id that is not found also falls back to
				// matching the startup folder.
				var instances = am.GetAppInstances(true);

				if (!string.IsNullOrEmpty(id))
				{
					AppInstance foundById = instances.FindById(id);
					if (foundById != null)
						return foundById;
				}
				return am.GetAppInstances(true).FindByFolder(Application.StartupPath, true);
			}
			catch
			{
				// Any failure reads as "not found", which sends Init on to its folder walk.
				return null;
			}
		}

		/// <summary>
		/// Получить путь папки хранения файлов утилиты обмена.
		/// </summary>
		/// <returns>Путь к папке.</returns>
		private static string GetAppDataFolder()
		{
			// Throws if App is still null; Init sets App before LoadOptions calls this.
			return App.Folders.XlsCsvFolder;
		}

		/// <summary>
		/// Загрузка настроек.
		/// </summary>
		private void LoadOptions()
		{
			// The config is the executable's config file name placed in the instance's data
			// folder, so each instance keeps its own settings.
			string configFilePath = Path.Combine(GetAppDataFolder(), Path.GetFileName(Application.ExecutablePath) + ".config");
			if (!File.Exists(configFilePath))
			{
				// On first use, the config beside the executable is copied there.
				string existingFilePath = Application.ExecutablePath + ".config";
				Directory.CreateDirectory(GetAppDataFolder());
				if (File.Exists(existingFilePath))
					File.Copy(existingFilePath, configFilePath);
			}

			// With neither copy present, this exception ends up in Init's catch.
			if (!File.Exists(configFilePath))
				throw new Exception("Файл настроек приложения не найден по пути: " + configFilePath);

			cf = new ConfigurationFile(configFilePath);

			try
			{
				// An unknown or missing encoding name throws, and the throw is swallowed, so UTF-8
				// stays.
				string enc = cf.AppSettings["encoding"];
				if (enc != "")
					encoding = System.Text.Encoding.GetEncoding(enc);
			}
			catch { }

			try
			{
				// The culture is set the same way; a bad name leaves the synchronizer's culture
				// unchanged.
				string cltInfo = cf.AppSettings["cultureInfo"];
				if (cltInfo != "")
					Synchronizer.CultureInfo = System.Globalization.CultureInfo.GetCultureInfo(cltInfo);
			}
			catch { }
		}

		/// <summary>
		/// Сохранение настроек в файл.
		/// </summary>
		private void SaveOptions()
		{
			// Writes the lowercase names that SetExchangeFormat reads, overwriting the enum name
			// the parameter dialog stores. Any other format, CsvComma included, is saved as
			// csvcomma.
			if (CurrentFormat == ExchangeFormat.Xlsx)
				cf.AppSettings["exchangeformat"] = "xlsx";
			else if (CurrentFormat == ExchangeFormat.Xls)
				cf.AppSettings["exchangeformat"] = "xls";
			else if (CurrentFormat == ExchangeFormat.Xml)
				cf.AppSettings["exchangeformat"] = "xml";
			else if (CurrentFormat == ExchangeFormat.Csv)
				cf.AppSettings["exchangeformat"] = "csv";
			else
				cf.AppSettings["exchangeformat"] = "csvcomma";

			// Saves every pending AppSettings change, not only the format.
			cf.SaveDocument();
		}

		/// <summary>
		/// Задание формата работы из файла настроек.
		/// </summary>
		private void SetExchangeFormat()
		{
			if (cf == null)
				throw new Exception("Не загружен файл настроек.");

			// Matching is exact and case-sensitive. Empty means xlsx, and an unrecognised value
			// such as pdf falls through to Csv.
			string format = cf.AppSettings["exchangeformat"];
			if (format == "" || format == "xlsx")
				CurrentFormat = ExchangeFormat.Xlsx;
			else if (format == "" || format == "xls")
				CurrentFormat = ExchangeFormat.Xls;
			else if (format == "xml")
				CurrentFormat = ExchangeFormat.Xml;
			else if (format == "csvcomma")
				CurrentFormat = ExchangeFormat.CsvComma;
			else
				CurrentFormat = ExchangeFormat.Csv;
		}

		/// <summary>
		/// Задание дополнительного формата выгрузки данных.
		/// </summary>
		private void SetOutputFormat()
		{
			if (cf == null)
				throw new Exception("Не загружен файл настроек.");

			// Extra converters that also write output; an empty or missing setting adds none.
			string format = cf.AppSettings["output_exchangeformat"];
			if (string.IsNullOrEmpty(format))
				return;

			// Names are lowercased and split on '|'. Unknown names are skipped and repeats are
			// added once, so "XLS|csv|xls|pdf" adds the XLS and CSV converters.
			format = format.ToLower();
			string[] names = format.Split('|');
			if (names.Length == 0)
				return;

			for (int i = 0; i < names.Length; i++)
			{
				IDataConverter conv = GetConverter(names[i]);
				if (conv != null && !synchronizer.OutputDataConverters.Contains(conv))
					synchronizer.OutputDataConverters.Add(conv);
			}
		}

		/// <summary>
		/// Maps a lowercase format name to its converter instance, or to null for any other name;
		/// the instances come from Init.
		/// </summary>
		private IDataConverter GetConverter(string format)
		{
			switch (format)
			{
				case "xls":
					return xlsConverter;
				case "xlsx":
					return xlsxConverter;
				case "xml":
					return xmlConverter;
				case "csv":
					return csvConverter;
				case "csvcomma":
					return csvCommaConverter;				
			}
			return null;
		}

		/// <summary>
		/// Получить, либо задать формат обмена данными.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		public ExchangeFormat CurrentFormat
		{
			get { return currentFormat; }
			// Setting the format also switches the synchronizer's main converter to the matching
			// field, so synchronizer and the converters must already exist.
			set
			{
				currentFormat = value;
				switch (value)
				{
					case ExchangeFormat.Csv:
						synchronizer.DataConverter = csvConverter;
						break;
					case ExchangeFormat.CsvComma:
						synchronizer.DataConverter = csvCommaConverter;
						break;
					case ExchangeFormat.Xls:
						synchronizer.DataConverter = xlsConverter;
						break;
					case ExchangeFormat.Xml:
						synchronizer.DataConverter = xmlConverter;
						break;
					case ExchangeFormat.Xlsx:
						synchronizer.DataConverter = xlsxConverter;
						break;
				}
			}
		}

		/// <summary>
		/// Загрузка картинки из ресурса.
		/// </summary>
		/// <param name="fileName">Имя файла.</param>
		/// <returns>Картинка.</returns>
		private Image LoadImageFromResource(string fileName)
		{
			try
			{
				// Embedded resources are named by namespace path plus file name, e.g.
				// Alnotor.MobileSMARTS.Images.OKShield.png; a missing one gives a null stream and
				// so a null image.
				System.IO.Stream stream = this.GetType().Assembly.GetManifestResourceStream("Alnotor.MobileSMARTS.Images." + fileName);
				if(stream != null)
				  return Image.FromStream(stream);
			}
			catch { }
			return null;
		}

		#endregion

		/// <summary>
		/// Освободить все используемые ресурсы.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Код, автоматически созданный конструктором форм Windows

		/// <summary>
		/// Требуемый метод для поддержки конструктора - не изменяйте 
		/// содержимое этого метода с помощью редактора кода.
		/// </summary>
		private void InitializeComponent()
		{
		  this.components = new System.ComponentModel.Container();
		  System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
		  this.toolBar = new System.Windows.Forms.ToolBar();
		  this.uploadButton = new System.Windows.Forms.ToolBarButton();
		  this.downloadButton = new System.Windows.Forms.ToolBarButton();
		  this.imageList1 = new System.Windows.Forms.ImageList(this.components);
		  this.mainMenu = new System.Windows.Forms.MainMenu(this.components);
		  this.menuItem1 = new System.Windows.Forms.MenuItem();
		  this.codeMenuItem = new System.Windows.Forms.MenuItem();
		  this.exchangeParamsItem = new System.Windows.Forms.MenuItem();
		  this.menuItem4 = new System.Windows.Forms.MenuItem();
		  this.exitItem = new System.Windows.Forms.MenuItem();
		  this.menuItem5 = new System.Windows.Forms.MenuItem();
		  this.menuItem6 = new System.Windows.Forms.MenuItem();
		  this.menuItem7 = new System.Windows.Forms.MenuItem();
		  this.menuItem8 = new System.Windows.Forms.MenuItem();
		  this.menuItem9 = new System.Windows.Forms.MenuItem();
		  this.menuItem10 = new System.Windows.Forms.MenuItem();
		  this.progressBar = new System.Windows.Forms.ProgressBar();
		  this.statusBar = new System.Windows.Forms.StatusBar();
		  this.panel1 = new System.Windows.Forms.Panel();
		  this.resultLabel = new System.Windows.Forms.Label();
		  this.resultPictureBox = new System.Windows.Forms.PictureBox();
		  this.imageList = new System.Windows.Forms.ImageList(this.components);
		  this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
		  this.trayMenu = new System.Windows.Forms.ContextMenu();
		  this.menuItem2 = new System.Windows.Forms.MenuItem();
		  this.menuItem3 = new System.Windows.Forms.MenuItem();
		  this.richTextBox = new System.Windows.Forms.RichTextBox();
		  this.panel2 = new System.Windows.Forms.Panel();
		  this.appInstLabel = new System.Windows.Forms.Label();
		  this.label1 = new System.Windows.Forms.Label();
		  this.panel1.SuspendLayout();
		  ((System.ComponentModel.ISupportInitialize)(this.resultPictureBox)).BeginInit();
		  this.panel2.SuspendLayout();
		  this.SuspendLayout();
		  // 
		  // toolBar
		  // 
		  resources.ApplyResources(this.toolBar, "toolBar");
		  this.toolBar.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
            this.uploadButton,
            this.downloadButton});
		  this.toolBar.ImageList = this.imageList1;
		  this.toolBar.Name = "toolBar";
		  this.toolBar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.toolBar_ButtonClick);
		  // 
		  // uploadButton
		  // 
		  resources.ApplyResources(this.uploadButton, "uploadButton");
		  this.uploadButton.Name = "uploadButton";
		  // 
		  // downloadButton
		  // 
		  resources.ApplyResources(this.downloadButton, "downloadButton");
		  this.downloadButton.Name = "downloadButton";
		  // 
		  // imageList1
		  // 
		  this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
		  this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
		  this.imageList1.Images.SetKeyName(0, "");
		  this.imageList1.Images.SetKeyName(1, "");
		  this.imageList1.Images.SetKeyName(2, "");
		  // 
		  // mainMenu
		  // 
		  this.mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem1,
            this.menuItem5,
            this.menuItem9});
		  // 
		  // menuItem1
		  // 
		  this.menuItem1.Index = 0;
		  this.menuItem1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.codeMenuItem,
            this.exchangeParamsItem,
            this.menuItem4,
            this.exitItem});
		  resources.ApplyResources(this.menuItem1, "menuItem1");
		  // 
		  // codeMenuItem
		  // 
		  this.codeMenuItem.Index = 0;
		  resources.ApplyResources(this.codeMenuItem, "codeMenuItem");
		  this.codeMenuItem.Click += new System.EventHandler(this.codeMenuItem_Click);
		  // 
		  // exchangeParamsItem
		  // 
		  this.exchangeParamsItem.Index = 1;
		  resources.ApplyResources(this.exchangeParamsItem, "exchangeParamsItem");
		  this.exchangeParamsItem.Click += new System.EventHandler(this.exchangeParamsItem_Click);
		  // 
		  // menuItem4
		  // 
		  this.menuItem4.Index = 2;
		  resources.ApplyResources(this.menuItem4, "menuItem4");
		  // 
		  // exitItem
		  // 
		  this.exitItem.Index = 3;
		  resources.ApplyResources(this.exitItem, "exitItem");
		  this.exitItem.Click += new System.EventHandler(this.exitItem_Click);
		  // 
		  // menuItem5
		  // 
		  this.menuItem5.Index = 1;
		  this.menuItem5.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem6,
            this.menuItem7,
            this.menuItem8});
		  resources.ApplyResources(this.menuItem5, "menuItem5");
		  // 
		  // menuItem6
		  // 
		  this.menuItem6.Index = 0;
		  resources.ApplyResources(this.menuItem6, "menuItem6");
		  this.menuItem6.Click += new System.EventHandler(this.menuItem6_Click);
		  // 
		  // menuItem7
		  // 
		  this.menuItem7.Index = 1;
		  resources.ApplyResources(this.menuItem7, "menuItem7");
		  this.menuItem7.Click += new System.EventHandler(this.menuItem7_Click);
		  // 
		  // menuItem8
		  // 
		  this.menuItem8.Index = 2;
		  resources.ApplyResources(this.menuItem8, "menuItem8");
		  this.menuItem8.Click += new System.EventHandler(this.menuItem8_Click);
		  // 
		  // menuItem9
		  // 
		  this.menuItem9.Index = 2;
		  this.menuItem9.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem10});
		  resources.ApplyResources(this.menuItem9, "menuItem9");
		  // 
		  // menuItem10
		  // 
		  this.menuItem10.Index = 0;
		  resources.ApplyResources(this.menuItem10, "menuItem10");
		  this.menuItem10.Click += new System.EventHandler(this.menuItem10_Click);
		  // 
		  // progressBar
		  // 
		  resources.ApplyResources(this.progressBar, "progressBar");
		  this.progressBar.Name = "progressBar";
		  // 
		  // statusBar
		  // 
		  resources.ApplyResources(this.statusBar, "statusBar");
		  this.statusBar.Name = "statusBar";
		  // 
		  // panel1
		  // 
		  resources.ApplyResources(this.panel1, "panel1");
		  this.panel1.Controls.Add(this.resultLabel);
		  this.panel1.Controls.Add(this.resultPictureBox);
		  this.panel1.Name = "panel1";
		  // 
		  // resultLabel
		  // 
		  resources.ApplyResources(this.resultLabel, "resultLabel");
		  this.resultLabel.Name = "resultLabel";
		  // 
		  // resultPictureBox
		  // 
		  resources.ApplyResources(this.resultPictureBox, "resultPictureBox");
		  this.resultPictureBox.Name = "resultPictureBox";
		  this.resultPictureBox.TabStop = false;
		  // 
		  // imageList
		  // 
		  this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
		  this.imageList.TransparentColor = System.Drawing.Color.Transparent;
		  this.imageList.Images.SetKeyName(0, "");
		  this.imageList.Images.SetKeyName(1, "");
		  // 
		  // notifyIcon
		  // 
		  this.notifyIcon.ContextMenu = this.trayMenu;
		  resources.ApplyResources(this.notifyIcon, "notifyIcon");
		  this.notifyIcon.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);
		  // 
		  // trayMenu
		  // 
		  this.trayMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem2,
            this.menuItem3});
		  // 
		  // menuItem2
		  // 
		  this.menuItem2.Index = 0;
		  resources.ApplyResources(this.menuItem2, "menuItem2");
		  this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
		  // 
		  // menuItem3
		  // 
		  this.menuItem3.Index = 1;
		  resources.ApplyResources(this.menuItem3, "menuItem3");
		  this.menuItem3.Click += new System.EventHandler(this.menuItem3_Click);
		  // 
		  // richTextBox
		  // 
		  resources.ApplyResources(this.richTextBox, "richTextBox");
		  this.richTextBox.BackColor = System.Drawing.SystemColors.Window;
		  this.richTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
		  this.richTextBox.Name = "richTextBox";
		  this.richTextBox.ReadOnly = true;
		  // 
		  // panel2
		  // 
		  this.panel2.Controls.Add(this.appInstLabel);
		  this.panel2.Controls.Add(this.label1);
		  resources.ApplyResources(this.panel2, "panel2");
		  this.panel2.Name = "panel2";
		  // 
		  // appInstLabel
		  // 
		  resources.ApplyResources(this.appInstLabel, "appInstLabel");
		  this.appInstLabel.Name = "appInstLabel";
		  // 
		  // label1
		  // 
		  resources.ApplyResources(this.label1, "label1");
		  this.label1.Name = "label1";
		  // 
		  // MainForm
		  // 
		  resources.ApplyResources(this, "$this");
		  this.BackColor = System.Drawing.SystemColors.Window;
		  this.Controls.Add(this.richTextBox);
		  this.Controls.Add(this.panel1);
		  this.Controls.Add(this.statusBar);
		  this.Controls.Add(this.progressBar);
		  this.Controls.Add(this.toolBar);
		  this.Controls.Add(this.panel2);
		  this.MaximizeBox = false;
		  this.Menu = this.mainMenu;
		  this.Name = "MainForm";
		  this.Resize += new System.EventHandler(this.MainForm_Resize);
		  this.panel1.ResumeLayout(false);
		  ((System.ComponentModel.ISupportInitialize)(this.resultPictureBox)).EndInit();
		  this.panel2.ResumeLayout(false);
		  this.panel2.PerformLayout();
		  this.ResumeLayout(false);
		  this.PerformLayout();
		}

		#endregion

		#region Запуск приложения

		/// <summary>
		/// Matches a whole argument, ignoring case, with or without a leading slash: "Full" and
		/// "/FULL" both match "full", while "fullx" does not.
		/// </summary>
		static bool ContainsArgument(string[] args, string value)
		{
			foreach (string s in args)
			{
				string smallValue = s.ToLower();
				if (smallValue == value || smallValue == "/" + value)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Главный метод программы.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{
			// Registered first, so failures during startup are logged once the log is ready.
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

			// Проверяем, не передано ли начать синхронизацию программы через командую строку
      if (args != null && args.Length > 0)
      {
        // The /id switch is matched exactly and case-sensitively, and i++ steps over its value.
        // "/id 7 full" gives StrId "7" and, below, a full exchange.
        for (int i = 0; i < args.Length; i++)
        {
          if (args[i] == "/id" || args[i] == "id")
          {
            i++;
            if (i < args.Length)
              StrId = args[i];
          }
        }
        // Only one mode is taken, in the order full, upload, download; "upload download" gives
        // OnlyUpload.
        if (ContainsArgument(args, "full"))
					consoleMode = ConsoleMode.FullExchange;
				else if (ContainsArgument(args, "upload"))
					consoleMode = ConsoleMode.OnlyUpload;
				else if (ContainsArgument(args, "download"))
					consoleMode = ConsoleMode.OnlyDownload;
        // The close and tray switches count only with a mode. The positive form is checked last,
        // so "noclose close" ends with closing.
        if (consoleMode != ConsoleMode.None)
				{
					if (ContainsArgument(args, "noclose"))
						consoleCloseAfterExchange = false;
					if (ContainsArgument(args, "close"))
						consoleCloseAfterExchange = true;
					if (ContainsArgument(args, "nocloseerr"))
						consoleCloseAfterError = false;
					if (ContainsArgument(args, "closeerr"))
						consoleCloseAfterError = true;
					if (ContainsArgument(args, "notray"))
						consoleShowInTray = false;
					if (ContainsArgument(args, "tray"))
						consoleShowInTray = true;
				}
      }

			// Если программа находится в памяти, то переходим на нее
			int hWnd = 0;
			// Off Windows (Mono) there is no user32 to ask, and no other window is looked for.
			try
			{
				// Another copy is recognised by this exact window title.
				hWnd = FindWindow(null, "Утилита Excel и CSV обмена");
			}
			catch (EntryPointNotFoundException) { }
			catch (DllNotFoundException) { }
			// If a copy is found, it is shown and this process exits with 0 without running an
			// exchange, even when a mode was passed.
			if (hWnd != 0)
			{
				ShowWindow(hWnd, SW_SHOW);
				return 0;
			}
			else
			{
				// Logging at the general level is ready before the form exists; Init later
				// switches to its own log file.
				Log.Initialize(FolderInfo.GetLogFilePath(FolderInfo.LevelType.All, FolderInfo.LogFunction.XlsCsv, "", null), false);
				Application.EnableVisualStyles();
				Application.DoEvents();
				Application.Run(new MainForm());
				// Returns the exit code the exchange left: 0, or 1 after any reported error in
				// console mode.
				return returnConsoleValue;
			}
		}

    /// <summary>
    /// The IsInitialized check covers a failure that happens before Main opens the log.
    /// </summary>
    static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      if (Log.IsInitialized)
        Log.Write("Неизвестная ошибка", e.ExceptionObject as Exception);
      if (e.IsTerminating)
        Log.Write("Утилита Xls Csv остановлена.");
    }


    #endregion

    #region Вспомогательные методы и свойства

    /// <summary>
    /// Скрывает панель статуса завершения работы с сообщениями.
    /// </summary>
    private void HideInfoPanel()
		{
			// The log box takes the hidden panel's place, with its height set to the gap between
			// the progress bar and the status bar minus 8. With the progress bar's bottom at 60
			// and the status bar's top at 300, the height is 232.
			panel1.Visible = false;
			richTextBox.Location = panel1.Location;
			richTextBox.Size = new Size(panel1.Width, statusBar.Top - progressBar.Bottom - 8);
		}

    /// <summary>
    /// Показывает панель статуса завершения работы с сообщениями.
    /// </summary>
    private void ShowInfoPanel(bool success, string message)
		{
			// The log box moves to 1 pixel below the panel and fills down to 6 pixels above the
			// status bar.
			panel1.Visible = true;
			richTextBox.Location = new Point(panel1.Left, panel1.Bottom + 1);
			richTextBox.Size = new Size(panel1.Width, statusBar.Top - panel1.Bottom - 6);

			// A null image from a failed resource load shows no picture.
			Image img;
			if (success)
				img = okImage;
			else
				img = errorImage;
			resultPictureBox.Image = img;
			resultLabel.Text = message;
		}

    #endregion

    #region Обработчики событий/методов формы

    protected override void OnActivated(EventArgs e)
    {
      base.OnActivated(e);
      if (firstStart)
        firstStart = false;
    }

    protected override void OnLoad(EventArgs e)
    {
      // Init runs once the form loads, when its handle already exists; the Invoke calls in the
      // synchronizer handlers need that handle.
      base.OnLoad(e);

      // Инициализация
      if (!Init())
        return;
      // In console mode the requested exchange starts at once; with no mode, the user starts one
      // from the toolbar.
      switch (consoleMode)
      {
        case ConsoleMode.FullExchange:
          Synchronize();
          break;
        case ConsoleMode.OnlyUpload:
          Upload();
          break;
        case ConsoleMode.OnlyDownload:
          Download();
          break;
      }
    }

    bool CheckActiveSync()
    {
      RegistryKey key = null;
      try
      {
        // Looks for a CEAPPMGR.EXE app path in the registry, first in the native view and then
        // under Wow6432Node; an exception opening either counts as not found.
        key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\CEAPPMGR.EXE");
      }
      catch
      {
      }

      if (key == null)
      {
        try
        {
          key = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\CEAPPMGR.EXE");
        }
        catch
        {
        }
      }

      // True only if one of the two keys opened.
      if (key == null)
        return false;
      else
        return true;
    }

    /// <summary>
    /// Синхронизация данных.
    /// </summary>
    private void Synchronize()
    {
      // A request made while a run is going is ignored; the buttons are re-enabled in
      // OnWorkCompleted.
      if (synchronizer.IsBusy)
        return;

      // Reattaching on each run picks up a main converter changed by the parameter dialog.
      AttachToEvents();

      progressBar.Value = 0;
      uploadButton.Enabled = false;
      downloadButton.Enabled = false;
      statusBar.Text = "Синхронизация...";
      // A timestamp heads each full run; when the log already has text, the extra "\r\n" plus
      // AddMessage's own line break leave a blank line before it.
      if (richTextBox.TextLength > 0)
        AddMessage("\r\n" + DateTime.Now.ToString("dd.MM.yy HH:mm:ss"), false);
      else
        AddMessage(DateTime.Now.ToString("dd.MM.yy HH:mm:ss"), false);

      HideInfoPanel();
      // Upload and then download run one after the other on one thread; completion is reported
      // once, through synchronizer_WorkCompleted.
      synchronizer.BeginSynchronize();
    }

    /// <summary>
    /// Выгрузка данных.
    /// </summary>
    private void Upload()
    {
      // Same flow as Synchronize, but only the upload runs and no timestamp is written.
      if (synchronizer.IsBusy)
        return;

      AttachToEvents();

      progressBar.Value = 0;
      uploadButton.Enabled = false;
      downloadButton.Enabled = false;
      statusBar.Text = "Выгрузка...";

      HideInfoPanel();
      synchronizer.BeginUpload();
    }

    /// <summary>
    /// Загрузка данных.
    /// </summary>
    private void Download()
    {
      // Same flow as Upload, for the download direction.
      if (synchronizer.IsBusy)
        return;

      AttachToEvents();

      progressBar.Value = 0;
      uploadButton.Enabled = false;
      downloadButton.Enabled = false;
      statusBar.Text = "Загрузка...";

      HideInfoPanel();
      synchronizer.BeginDownload();
    }

		private void AttachToEvents()
		{
			if (synchronizer.DataConverter != null)
			{
				// Removing before adding keeps one subscription per converter however many runs
				// occur, because delegates to the same method on the same form compare equal.
				synchronizer.DataConverter.ProgressChanged -= new ProgressEventHandler(OnProgressConv);
				synchronizer.DataConverter.ProgressChanged += new ProgressEventHandler(OnProgressConv);
			}

			// The output converters get the same forwarding.
			foreach (IDataConverter conv in synchronizer.OutputDataConverters)
			{
				conv.ProgressChanged -= new ProgressEventHandler(OnProgressConv);
				conv.ProgressChanged += new ProgressEventHandler(OnProgressConv);
			}
		}

    /// <summary>
    /// Нажатие кнопки на тулбаре.
    /// </summary>
    private void toolBar_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
    {
      // Only upload and download are on the toolbar; a full synchronization starts only from the
      // full switch.
      if (e.Button == uploadButton)
        Upload();
      else if (e.Button == downloadButton)
        Download();
    }

    private void AddException(Exception ex)
    {
      // The message starts with a space and ends with a newline, so the next AddMessage, which
      // adds its own leading line break, leaves a blank line.
      string msg = " " + string.Format("Ошибка: {0}", ex.Message);
      if (consoleMode != ConsoleMode.None)
        Console.WriteLine(msg);
      if (Log.IsInitialized)
        Log.Write(ex);
      // Collapsing the selection to the end makes the red bold style apply only to the text
      // appended next.
      richTextBox.Select(richTextBox.TextLength, 0);
      richTextBox.SelectionColor = Color.Red;
      richTextBox.SelectionFont = new Font(richTextBox.Font, FontStyle.Bold);
      richTextBox.AppendText(msg + System.Environment.NewLine);
      richTextBox.ScrollToCaret();
    }

    private void AddMessage(string text, bool error)
    {
      // In console mode every message is also written to standard output.
      if (consoleMode != ConsoleMode.None)
        Console.WriteLine(text);

      // Messages are separated by a leading line break, so a plain message never leaves an empty
      // last line.
      if (richTextBox.TextLength > 0)
        text = "\r\n" + text;

      richTextBox.Select(richTextBox.TextLength, 0);

      if (error)
      {
        richTextBox.SelectionColor = Color.Red;
        richTextBox.SelectionFont = new Font(richTextBox.Font, FontStyle.Bold);
      }
      else
      {
        richTextBox.SelectionColor = Color.Black;
        richTextBox.SelectionFont = richTextBox.Font;
      }

      richTextBox.AppendText(text);
      // Resetting the style at the caret keeps the next appended text from inheriting red bold.
      richTextBox.SelectionColor = Color.Black;
      richTextBox.SelectionFont = richTextBox.Font;
      richTextBox.ScrollToCaret();
    }

    #region Обработчики событий библиотеки обмена

    private void OnProgressChanged(object sender, ProgressInfo e)
    {
      // Any error message marks a console run as failed, even if the run later completes.
      AddMessage(e.Message, e.IsError);
      if (consoleMode != ConsoleMode.None && e.IsError)
        returnConsoleValue = 1;

      // Progress is clamped to the bar's maximum; 130 with a maximum of 100 shows 100.
      int v = e.Progress;
      if (e.Progress > progressBar.Maximum)
        v = progressBar.Maximum;
      progressBar.Value = v;
    }

    private void OnWorkCompleted(object sender, WorkCompleteInfo e)
    {
      // Completion of a terminal-id request only reports an exception; buttons, progress and the
      // result panel are left as they are.
      if (e.Description == "GetTerminalId")
      {
        // An exception result is recognised by type, whatever its concrete class.
        if (e.Result != null && typeof(Exception).IsAssignableFrom(e.Result.GetType()))
        {
          AddException(e.Result as Exception);
          if (consoleMode != ConsoleMode.None)
            returnConsoleValue = 1;
        }
      }
      else
      {
        // Any other completion ends an exchange, so the buttons come back and the bar is filled.
        uploadButton.Enabled = true;
        downloadButton.Enabled = true;
        progressBar.Value = 100;

				if (e.Result != null && typeof(Exception).IsAssignableFrom(e.Result.GetType()))
        {
					Exception error = e.Result as Exception;
          AddException(error);
          ShowInfoPanel(false, "При синхронизации возникли ошибки");
          statusBar.Text = "Ошибка";

          if (consoleMode != ConsoleMode.None)
          {
            returnConsoleValue = 1;

            // Unless closeerr was given, the window is restored so the error can be seen.
            if (!consoleCloseAfterError)
            {
              WindowState = FormWindowState.Normal;
              this.BringToFront();
            }
          }
          else if(e.Result is Alnotor.Licensing.MissingDeviceIdException)
          {
            // When not in console mode, a missing device-id license opens the terminal-id dialog
            // with instructions to send the device code to the seller.
            TerminalIdForm f = new TerminalIdForm(synchronizer);
            f.Description = "У вас нет лицензии на использование обмена данными для данного терминала.  Чтобы получить лицензию, отправьте код устройства, показанный ниже, в электронном письме к вашему продавцу с просьбой подготовить и прислать вам файл лицензии.\r\n" +
              "Если терминалов несколько, поочередно вставьте их в кредл, получите код устройства и укажите в письме продавцу соответствующие коды для всех них.";
            f.ShowDialog(this);
          }
        }
        else
        {
          AddMessage("Синхронизация завершена.", false);
          ShowInfoPanel(true, "Синхронизация успешно завершена.");
          statusBar.Text = "Синхронизация успешно завершена.";
        }
      }
      // Console runs close or stay according to the exit code, not the result. An earlier error
      // progress message leaves code 1, so even a successful completion follows the closeerr flag,
      // which by default keeps the window open.
      if (consoleMode != ConsoleMode.None)
      {
        if (returnConsoleValue == 0)
        {
          if (consoleCloseAfterExchange)
            Close();
          else
          {
            WindowState = FormWindowState.Normal;
            this.BringToFront();
          }
        }
        else
        {
          if (consoleCloseAfterError)
            Close();
          else
          {
            WindowState = FormWindowState.Normal;
            this.BringToFront();
          }
        }
      }
    }

    private void synchronizer_ProgressChanged(object sender, ProgressInfo e)
    {
      // Invoke runs the handler on the form's thread and blocks the calling thread until the
      // message has been shown.
      ProgressEventHandler ph = new ProgressEventHandler(OnProgressChanged);
      this.Invoke(ph, sender, e);
    }

    private void synchronizer_WorkCompleted(object sender, WorkCompleteInfo e)
    {
      // Completion is marshalled the same way, so the form updates and closes only on its own
      // thread.
      WorkCompletedEventHandler ph = new WorkCompletedEventHandler(OnWorkCompleted);
      this.Invoke(ph, sender, e);
    }

    #endregion

    private void codeMenuItem_Click(object sender, System.EventArgs e)
    {
      // Opens the terminal-id dialog on demand, sharing this synchronizer.
      TerminalIdForm f = new TerminalIdForm(synchronizer);
      f.ShowDialog(this);
    }

    private void exitItem_Click(object sender, System.EventArgs e)
    {
      this.Close();
    }

    private void menuItem2_Click(object sender, System.EventArgs e)
    {
      // Show reverses the Hide done on minimize, and then the window state is set back to normal.
      this.Show();
      WindowState = FormWindowState.Normal;
    }

    private void menuItem3_Click(object sender, System.EventArgs e)
    {
      this.Close();
    }

    private void MainForm_Resize(object sender, System.EventArgs e)
    {
      // Minimizing hides the form entirely, so only the tray icon can bring it back; console runs
      // stay out of view this way.
      if (FormWindowState.Minimized == WindowState)
      {
        Hide();
      }
    }

    private void notifyIcon_DoubleClick(object sender, System.EventArgs e)
    {
      // Same restore as the tray menu item.
      this.Show();
      WindowState = FormWindowState.Normal;
    }

    private void RunClientSetup()
    {
      // Setup.exe is looked for in a Client Installer folder beside the executable.
      string setup = Path.Combine(Application.StartupPath, @"Client Installer\Setup.exe");
      Process.Start(setup);
    }

    private void exchangeParamsItem_Click(object sender, EventArgs e)
    {
      // The dialog is filled from the live settings. Each changed value is applied at once and
      // written to cf, and all changes are saved together at the end.
      ExchangeParamsForm f = new ExchangeParamsForm();
      f.CurrentFormat = this.CurrentFormat;
      f.ToTerminalPath = synchronizer.UploadFolder;
      f.FromTerminalPath = synchronizer.DownloadFolder;
      f.CheckLine = this.checkLine;
      f.NotDeleteCompletedDocuments = synchronizer.NotDeleteCompletedDocuments;
      f.NotReadFirstString = synchronizer.NotReadFirstString;
      f.OverwriteExistingProducts = synchronizer.OverwriteExistingProducts;
      f.OverwriteExistingCells = synchronizer.OverwriteExistingCells;

      DialogResult res = f.ShowDialog();
      if (res == DialogResult.OK)
      {
        bool paramsChanged = false;
        if (CurrentFormat != f.CurrentFormat)
        {
          CurrentFormat = f.CurrentFormat;
          // SaveOptions rewrites this enum name in lowercase, because paramsChanged is now true.
          cf.AppSettings["exchangeformat"] = CurrentFormat.ToString();
          paramsChanged = true;
        }
        if (synchronizer.UploadFolder != f.ToTerminalPath)
        {
          synchronizer.UploadFolder = f.ToTerminalPath;
          // The converters and the archive folder follow the new folder, made as Init makes it.
          synchronizer.UploadArchiveFolder = Path.Combine(f.ToTerminalPath, "Архив");
          // CreateDirectory also creates the new upload folder itself when it is missing, since
          // the archive lies inside it.
          Directory.CreateDirectory(synchronizer.UploadArchiveFolder);
          // All five converters get the new folder, including those not in use.
          xlsConverter.UploadFolder = xlsxConverter.UploadFolder = xmlConverter.UploadFolder = csvConverter.UploadFolder = csvCommaConverter.UploadFolder = f.ToTerminalPath;
          cf.AppSettings["uploadFolder"] = f.ToTerminalPath;
          paramsChanged = true;
        }
        if (synchronizer.DownloadFolder != f.FromTerminalPath)
        {
					synchronizer.DownloadFolder = f.FromTerminalPath;
          synchronizer.DownloadArchiveFolder = Path.Combine(f.FromTerminalPath, "Архив");
          Directory.CreateDirectory(synchronizer.DownloadArchiveFolder);
          xlsConverter.DownloadFolder = xlsxConverter.DownloadFolder = xmlConverter.DownloadFolder = csvConverter.DownloadFolder = csvCommaConverter.DownloadFolder = f.FromTerminalPath;
          cf.AppSettings["downloadFolder"] = f.FromTerminalPath;
          paramsChanged = true;
        }
        if (checkLine != f.CheckLine)
        {
          checkLine = f.CheckLine;
          // Only the CSV converters use the check line.
          csvConverter.CheckLine = checkLine;
          csvCommaConverter.CheckLine = checkLine;
          cf.AppSettings["checkLine"] = checkLine;
          paramsChanged = true;
        }
        if (synchronizer.NotDeleteCompletedDocuments != f.NotDeleteCompletedDocuments)
        {
					synchronizer.NotDeleteCompletedDocuments = f.NotDeleteCompletedDocuments;
          cf.AppSettings["notDeleteCompletedDocuments"] = f.NotDeleteCompletedDocuments.ToString();
          paramsChanged = true;
        }
        if (synchronizer.NotReadFirstString != f.NotReadFirstString)
        {
          synchronizer.NotReadFirstString = f.NotReadFirstString;
          cf.AppSettings["notReadFirstString"] = f.NotReadFirstString.ToString();
          paramsChanged = true;
        }
        if (synchronizer.OverwriteExistingProducts != f.OverwriteExistingProducts)
        {
					synchronizer.OverwriteExistingProducts = f.OverwriteExistingProducts;
          cf.AppSettings["overwriteProducts"] = f.OverwriteExistingProducts.ToString();
          paramsChanged = true;
        }
        if (synchronizer.OverwriteExistingCells != f.OverwriteExistingCells)
        {
					synchronizer.OverwriteExistingCells = f.OverwriteExistingCells;
          cf.AppSettings["overwriteCells"] = f.OverwriteExistingCells.ToString();
          paramsChanged = true;
        }
        // Nothing is written when the user confirms without changes.
        if (paramsChanged)
          SaveOptions();
      }
    }

    #endregion

    private void menuItem6_Click(object sender, EventArgs e)
    {
      // The path is quoted so a folder path with spaces is passed as one argument.
      Process.Start("explorer.exe", "\"" + synchronizer.UploadFolder + "\"");
    }

    private void menuItem7_Click(object sender, EventArgs e)
    {
      Process.Start("explorer.exe", "\"" + synchronizer.DownloadFolder + "\"");
    }

    private void menuItem8_Click(object sender, EventArgs e)
    {
      // Opens the license folder of the selected instance.
      Process.Start("explorer.exe", "\"" + App.Folders.LicenseFolder + "\"");
    }

    private void menuItem10_Click(object sender, EventArgs e)
    {
      AboutForm f = new AboutForm();
      f.ShowDialog();
    }
	}
}
