/*
 * Runs the startup of the client setup window, which installs a client on a connected terminal.
 * The constructor keeps the /id argument, and the Load handler then reads the settings, fills the
 * preset list from the Presets folder and builds the configuration combo box. When a known
 * application was passed, that application is put in the combo box and selected. The helpers look
 * for the ActiveSync application manager, check for administrator rights, set security policies on
 * the first connected terminal and pick the preset that terminal was last set up with.
 */
using System;
using System.Collections.Generic;
using System.Devices;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

using Alnotor.Infrastructure;
using Special.Configuration;

namespace Alnotor.PocketSetup
{
    public partial class MainForm : Form
    {
        private ConfigurationFile config;
        private Mode _mode = Mode.Auto;
        private string _strPath = "";
        private readonly string _strNoConfiguration = "<Без конфигурации>";
        private readonly string _strSelectConfiguration = "<Выберите конфигурацию>";
        // The configuration chosen last, selected again when the folder dialog chooses none.
        private ConfigItem _chosenConfigItem;
        private string defaultPort = "";
        private string recommendedDocPath = "";
        private List<ConfigurationFile.ConfigurationSettingsSection> differentSections = new List<ConfigurationFile.ConfigurationSettingsSection>();
        private List<ConfigurationFile.ConfigurationSettingsSection> differentDeviceSections = new List<ConfigurationFile.ConfigurationSettingsSection>();
        private string folderBasedExchangeVal = "";
        private string storageMemoryAllocationVal = "";
        private string memoryWarnings = "";
        private string screenMode = "";
        private string connectionType = "";
        private string checkAfterSave = "";
        private string askAboutAutorun = "";
        private bool wakeuphandling = true;
        private bool alternativeFramework;
        private bool installResources;
        private bool commonInstallResources;
        private bool commonShowServerPath;
        private bool terminalAvaible;
        private int bytesInSec;
        private DataStorage service;
        private Warehouse.Environment currentEnvironment;
        private Warehouse.Authorization currentAutorization;

        /// <summary>
        /// Приложение, переданное ключом /id
        /// </summary>
        private string appInstanceId;

        public MainForm(string[] args)
        {
            InitializeComponent();

            // The bound i + 1 < args.Length ensures "/id" has a value after it, so a trailing
            // "/id" is ignored; the match ignores case and a later pair overrides an earlier one,
            // e.g. {"/ID", "42"} sets appInstanceId to "42".
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (string.Compare(args[i], "/id", true) == 0)
                    appInstanceId = args[i + 1];
            }
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // Common settings are read before the application settings, which are loaded here with
            // no configuration.
            LoadCommonConfigXml();
            LoadAppSettings(null, false);

            string presetsFolder = Path.Combine(Application.StartupPath, "Presets");
            if (Directory.Exists(presetsFolder))
            {
                // Presets are listed by file name without ".xml" and ordered by full path, so they
                // appear in name order within the one folder.
                foreach (string presetFile in Directory.GetFiles(presetsFolder, "*.xml").OrderBy(f => f))
                    presetsBox.Items.Add(Path.GetFileNameWithoutExtension(presetFile));
            }

            // The two placeholder entries are added before any application item so the application
            // entry can be inserted between them.
            chooseConfigComboBox.Items.Add(new ConfigItem(_strNoConfiguration, ConfigSource.Folder, ""));
            chooseConfigComboBox.Items.Add(new ConfigItem(_strSelectConfiguration, ConfigSource.Folder, ""));

            // Приложение, для которого запущен загрузчик
            if (!string.IsNullOrEmpty(appInstanceId))
            {
                AppInstance app = new AppsManager().FindById(appInstanceId);
                if (app != null)
                {
                    _mode = Mode.AppId;
                    ConfigItem item = new ConfigItem(app.Name, ConfigSource.AppId, app.Id);
                    item.AppInstanceId = app.Id;
                    // At this point Count - 1 is 1, so the application item lands between "no
                    // configuration" and "select configuration"; the mode stays Auto when the id
                    // is unknown.
                    chooseConfigComboBox.Items.Insert(chooseConfigComboBox.Items.Count - 1, item);
                    chooseConfigComboBox.SelectedItem = item;
                }
            }

            addinsButton.Visible = AddinsAvaible();
            // The timer starts only after the lists are filled, so its ticks see the finished
            // combo boxes.
            timer1.Enabled = true;
        }

        private void setupButton_Click(object sender, EventArgs e)
        {
            Setup();
        }

        private void exitButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Папка с файлами установки клиента
        /// </summary>
        private string GetFilesPath()
        {
            return Path.Combine(Application.StartupPath, "Files");
        }

        /// <summary>
        /// Путь к менеджеру приложений ActiveSync (CeAppMgr.exe), или null, если он не установлен
        /// </summary>
        private string FindActiveSync()
        {
            try
            {
                // The default value of this App Paths key holds the full path of CeAppMgr.exe; a
                // missing key or missing file falls through to the local copy.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\CEAPPMGR.EXE"))
                {
                    string path = key == null ? null : key.GetValue("") as string;
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                        return path;
                }
            }
            catch (Exception ex)
            {
                // A registry failure is only logged, and the search goes on with the copy in the
                // program folder.
                Log.Write("FindActiveSync", ex);
            }

            string localPath = Path.Combine(Application.StartupPath, "CeAppMgr.exe");
            // Returns null when neither the registered path nor the local copy exists.
            return File.Exists(localPath) ? localPath : null;
        }

        private bool CheckAdminRights()
        {
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            // On false the caller must stop; the user has already been shown the reason.
            if (principal.IsInRole(WindowsBuiltInRole.Administrator))
                return true;

            MessageBox.Show("Для установки клиента на ТСД необходимы права администратора. Запустите программу от имени администратора.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            return false;
        }

        /// <summary>
        /// Разрешает на терминале установку неподписанных приложений без вопросов и доступ по RAPI
        /// </summary>
        private void SetSecurityFlags()
        {
            try
            {
                using (RemoteDeviceManager manager = new RemoteDeviceManager())
                {
                    // Only the first connected terminal is changed, and with no terminal the
                    // method returns silently.
                    RemoteDevice rapi = manager.Devices.FirstConnectedDevice;
                    if (rapi == null)
                        return;

                    // CreateSubKey opens the key if it exists, so repeated runs overwrite the same
                    // three values.
                    RemoteDevice.DeviceRegistryKey key = rapi.DeviceRegistryLocalMachine.CreateSubKey(@"Security\Policies\Policies");
                    key.SetValue("00001001", 1); // RAPI: полный доступ
                    key.SetValue("00001006", 1); // неподписанные приложения разрешены
                    key.SetValue("0000101a", 1); // не спрашивать о неподписанных приложениях
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so setup continues with the terminal's
                // policies unchanged.
                Log.Write("Не удалось установить политики безопасности терминала.", ex);
            }
        }

        /// <summary>
        /// Выбирает пресет, с которым клиент был установлен на подключенный терминал (файл
        /// MobileSMARTS.preset в папке программы на ТСД)
        /// </summary>
        private void FindDeviceConfig()
        {
            string presetName = null;
            try
            {
                using (RemoteDeviceManager manager = new RemoteDeviceManager())
                {
                    RemoteDevice rapi = manager.Devices.FirstConnectedDevice;
                    // With no connected terminal appPath stays empty and the file check is
                    // skipped.
                    string appPath = rapi == null ? "" : GetRemoteAppPath(rapi);
                    if (!string.IsNullOrEmpty(appPath) && rapi.DeviceFileExists(Path.Combine(appPath, "MobileSMARTS.preset")))
                    {
                        // The preset file is copied to a local temporary file because its text can
                        // only be read locally; its trimmed content is the preset name.
                        string localPreset = Path.GetTempFileName();
                        rapi.CopyFileFromDevice(Path.Combine(appPath, "MobileSMARTS.preset"), localPreset, true);
                        presetName = File.ReadAllText(localPreset).Trim();
                        File.Delete(localPreset);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Не удалось определить модель терминала.", ex);
            }

            // The name must match a listed preset exactly; otherwise any preset already selected
            // is kept and the "not found" label shows only when nothing is selected.
            if (!string.IsNullOrEmpty(presetName) && presetsBox.Items.Contains(presetName))
                presetsBox.SelectedItem = presetName;
            else
                notFoundDeviceLabel.Visible = presetsBox.SelectedItem == null;
        }
    }
}
