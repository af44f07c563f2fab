/*
 * Installs the mobile client onto a connected handheld from the desktop. It reads a config file
 * into the form controls and writes the form values back into a config file. LoadAppSettings fills
 * both the controls and the shared fields (differentSections, differentDeviceSections,
 * connectionType, screenMode and others) that SaveAppSettings later writes out, so a load has to
 * run before a save for those values to carry over. Setup is the install entry point. It checks
 * the selection, the sync tool, admin rights and the device, then calls SaveAppSettings and runs
 * the sync tool with an ini file chosen from the preset XML. It then waits for the app folder to
 * appear on the device, copies config, preset and documents, and finally installs framework parts
 * and either reboots the device or offers to start the app.
 */
using System;
using System.Devices;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;

using Alnotor.Common;
using Alnotor.Infrastructure;
using Special.Configuration;

namespace Alnotor.PocketSetup
{
    /// <summary>
    /// Провайдер интерфейса загрузчика
    /// </summary>
    public partial class MainForm : Form
    {
        private string FormatWebServiceAddress(bool withZ)
        {
            // Добавим порт и суффикс web сервиса
            string url = webServiceUrlTextBox.Text;
            // Any '/', including the ones in a scheme, means a full URL was typed, so no port or
            // path is added.
            if (url.IndexOf('/') < 0)
            {
                // нет '/' - значит указан только хост[:порт]
                if (url.IndexOf(':') < 0 && this.defaultPort != "")
                {
                    // нет ':' - значит указан только хост без порта
                    url = string.Format("{0}:{1}", url, this.defaultPort);
                }
                // http:/localhost/MobileSMARTS/DataStorage.asmx
                url = "http://" + url + "/MobileSMARTS/DataStorage.asmx";
            }

            if (withZ && gzipBox.Checked && url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                url = "z" + url;

            return url;
        }

        /// <summary>
        /// Записать параметры в конфигурационный файл
        /// </summary>
        private bool SaveAppSettings(RemoteDevice rapi)
        {
            // Prefers the config in the GetFilesPath folder and falls back to the copy beside the
            // running executable. LoadAppSettings uses the same lookup when it is given no file
            // name.
            string newfilename = Path.Combine(GetFilesPath(), "MobileSMARTS.exe.config");
            if (!File.Exists(newfilename))
                newfilename = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "MobileSMARTS.exe.config");

            ConfigurationFile config = new ConfigurationFile(newfilename);

            // применяем параметры к конфигу приложения
            int chint;
            // Validates the connection check interval before anything is written. Non-numeric,
            // overflowing or zero text all land in the catch, which focuses and selects the box
            // and throws. The file is therefore not saved, and Setup's outer catch shows the
            // message.
            try
            {
                chint = Convert.ToInt32(checkConnectionBox.Text);
                if (chint == 0)
                    throw new Exception();
            }
            catch
            {
                checkConnectionBox.Focus();
                checkConnectionBox.SelectAll();
                throw new Exception("Неверное число секунд для проверки соединения.");
            }
            // When checkBox1 is checked, onlineSyncInterval is stored as an empty string.
            // Otherwise the spinner value is stored as text, for example 30 becomes "30".
            string onsyncsec = "";
            if (!checkBox1.Checked)
            {
                onsyncsec = this.syncOnlineBox.Value.ToString();
            }
            // Extra sections read from the loaded configs are merged in before the form values are
            // written, so the values typed in the form win.
            foreach (ConfigurationFile.ConfigurationSettingsSection sec in differentSections)
                config.Join(sec);

            foreach (ConfigurationFile.ConfigurationSettingsSection sec in differentDeviceSections)
                config.Join(sec);

            #region MainSave
            // withZ is true here, so the stored webService value may carry the compression prefix.
            string wsurl = this.FormatWebServiceAddress(true);
            config.AppSettings["webService"] = wsurl;

            try
            {
                // The update service address replaces the last path segment of the web service
                // URL, so ".../DataStorage.asmx" becomes ".../UpdateService.asmx". If there were
                // no '/', LastIndexOf would return -1 and Substring would throw, and the empty
                // catch would leave updateService as the file had it.
                int index = wsurl.LastIndexOf("/");
                string updateUrl = wsurl.Substring(0, index) + "/UpdateService.asmx";

                config.AppSettings["updateService"] = updateUrl;
            }
            catch
            {
            }

            // In AppId mode, applicationId comes from the instance found for the selected config
            // item. Any failure is swallowed, including a null selected item, which throws on
            // item.AppInstanceId, and the file keeps its previous applicationId.
            if (_mode == Mode.AppId)
            {
                // For the "new app" mode we set the application id from the selected instance
                try
                {
                    ConfigItem item = (ConfigItem)chooseConfigComboBox.SelectedItem;
                    if (!string.IsNullOrEmpty(item.AppInstanceId))
                    {
                        AppsManager manager = new AppsManager();
                        AppInstance appInstance = manager.FindById(item.AppInstanceId);
                        if (null != appInstance)
                        {
                            config.AppSettings["applicationId"] = appInstance.Id;
                        }
                    }
                }
                catch
                {
                }
            }

            // The network and keys sections are created when missing, so the indexer writes that
            // follow always have a target section.
            ConfigurationFile.ConfigurationSettingsSection section;
            if (!config.Sections.TryGetValue("network", out section))
            {
                section = new ConfigurationFile.ConfigurationSettingsSection("network");
                config.Sections.Add(section.Name, section);
            }
            section["domainUser"] = this.userTextBox.Text;
            section["userPassword"] = this.pswdTextBox.Text;
            section["domain"] = this.domainTextBox.Text;
            section["proxy"] = this.proxyTextBox.Text;
            // Written as the raw text that was already validated above, not as the parsed number.
            section["checkConnectionInterval"] = checkConnectionBox.Text;
            if (gzipBox.Checked)
                section["useCompression"] = "true";
            else
                section["useCompression"] = "false";

            if (!config.Sections.TryGetValue("keys", out section))
            {
                section = new ConfigurationFile.ConfigurationSettingsSection("keys");
                config.Sections.Add(section.Name, section);
            }
            section["blockWindowHotKey"] = this.blockWindowBox.Text;
            section["escapeKey"] = this.escComboBox.Text;
            section["enterKey"] = this.enterComboBox.Text;
            section["changeUserKey"] = this.changeUserBox.Text;

            config.AppSettings["onlineSyncInterval"] = onsyncsec;
            // bool.ToString yields "True" or "False". LoadAppSettings reads these back with
            // Convert.ToBoolean, which accepts either case.
            config.AppSettings["syncTime"] = syncTimeBox.Checked.ToString();
            config.AppSettings["blockMode"] = blockBox.Checked.ToString();
            config.AppSettings["wakeuphandling"] = wakeuphandling.ToString();
            // When the default path is chosen, documentsPath is stored empty. If a recommended
            // path is known, the user must first answer Yes. Any other answer returns false, which
            // makes Setup stop before anything is installed.
            if (defaultPathButton.Checked)
            {
                // проверим optimaldocpath
                if (!String.IsNullOrEmpty(recommendedDocPath))
                {
                    string msgw = "Для Вашей модели терминала рекомендовано хранить документы на SD-карте! "
                        + "Вы выбрали \"Documents\" внутри папки установки программы! Это может привести к некорректной работе программы в случае использования большого "
                        + "справочника номенклатуры или крупных документов. Все равно продолжить установку?";
                    Log.Write(msgw);
                    DialogResult answer = MessageBox.Show(msgw, this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Hand);
                    if (DialogResult.Yes != answer)
                        return false;
                }

                config.AppSettings["documentsPath"] = "";
            }
            else
            {
                // A custom path is compared with the recommended one ignoring case and surrounding
                // spaces. A mismatch asks for confirmation in the same way as the default-path
                // branch.
                string docpath = whdocsBox.Text;

                // проверим optimaldocpath
                if (!String.IsNullOrEmpty(recommendedDocPath) && docpath.Trim().ToLower() != recommendedDocPath.Trim().ToLower())
                {
                    string msgw = string.Format("Для Вашей модели терминала рекомендовано хранить документы на SD-карте! " +
                        "Вы выбрали другой путь ({0})! " +
                        "Это может привести к некорректной работе программы в случае использования большого "
                        + "справочника номенклатуры или крупных документов. Все равно продолжить установку?", docpath);
                    Log.Write(msgw);
                    DialogResult answer = MessageBox.Show(msgw, this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Hand);
                    if (DialogResult.Yes != answer)
                        return false;
                }

                // The first folder of the device path must exist on the device. Example: \Storage
                // Card\Docs splits into "", "Storage Card" and "Docs", so \Storage Card is
                // checked. A path without a backslash gives a single element and skips the check.
                string[] dirs = docpath.Split('\\');
                if (dirs.Length > 1)
                {
                    string rootpath = "\\" + dirs[1];
                    if (!rapi.DeviceFileExists(rootpath))
                    {
                        string msge = string.Format("SD-карта памяти не установлена или корневой путь {0} не существует! Вставьте SD-карту или выберите другое место для хранения документов на ТСД.", rootpath);
                        Log.Write(msge);
                        MessageBox.Show(msge, "", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        return false;
                    }
                }
                config.AppSettings["documentsPath"] = whdocsBox.Text;
            }
            // These values come from fields that LoadAppSettings fills from the loaded file. They
            // are written back without any form control involved.
            config.AppSettings["folderBasedExchange"] = folderBasedExchangeVal;
            config.AppSettings["storageMemoryAllocation"] = storageMemoryAllocationVal;
            config.AppSettings["memoryWarnings"] = memoryWarnings;
            config.AppSettings["screenMode"] = screenMode;
            // Index 0 stores no OS version and keeps the network name. Index 1 stores the selected
            // item text and the network name. Any other index stores the item text and clears the
            // network name. LoadAppSettings maps "ce" or "wince" back to index 2 and any other
            // non-empty value to 1.
            if (versionBox.SelectedIndex == 0)
            {
                config.AppSettings["osVersion"] = "";
                config.AppSettings["networkName"] = networkNameBox.Text;
            }
            else
            {
                config.AppSettings["osVersion"] = versionBox.SelectedItem.ToString();
                if (versionBox.SelectedIndex == 1)
                    config.AppSettings["networkName"] = networkNameBox.Text;
                else
                    config.AppSettings["networkName"] = "";
            }
            config.AppSettings["playSounds"] = soundsBox.Checked.ToString();
            // An unchecked vibrate box is encoded as -1, which LoadAppSettings reads back as
            // unchecked. Otherwise the spinner value is stored.
            if (vibrateBox.Checked == false)
                config.AppSettings["vibrateNumber"] = "-1";
            else
                config.AppSettings["vibrateNumber"] = vibrateDeviceBox.Value.ToString();
            config.AppSettings["processLog"] = processLogBox.Checked.ToString();

            // These three flags are stored as lowercase "true"/"false", unlike the bool.ToString
            // values above. LoadAppSettings lowercases before comparing, so both spellings read
            // back correctly.
            if (kioskBox.Checked == true)
                config.AppSettings["kiosk"] = "true";
            else
                config.AppSettings["kiosk"] = "false";

            if (nomenuBox.Checked == true)
                config.AppSettings["nomenu"] = "true";
            else
                config.AppSettings["nomenu"] = "false";

            if (autorunBox.Checked == true)
                config.AppSettings["autorun"] = "true";
            else
                config.AppSettings["autorun"] = "false";

            config.AppSettings["connectionType"] = connectionType;
            // checkaftersave and askAboutAutorun are written only when non-empty, so an empty
            // field keeps whatever value the file already holds.
            if (!String.IsNullOrEmpty(checkAfterSave))
                config.AppSettings["checkaftersave"] = checkAfterSave;
            if (!String.IsNullOrEmpty(askAboutAutorun))
                config.AppSettings["askAboutAutorun"] = askAboutAutorun;
            #endregion

            // Every earlier return or throw skips this call. The file is written only here, and
            // only then does the method report success.
            config.SaveDocument();
            return true;
        }

        /// <summary>
        /// Sets an attribute on the node, creating it through xmlDoc first when it is absent, so
        /// repeated calls overwrite rather than duplicate. xmlDoc must be the document that owns
        /// node, because CreateAttribute makes an attribute belonging to that document.
        /// </summary>
        private void AssignAttributeValue(System.Xml.XmlDocument xmlDoc, System.Xml.XmlNode node, string attrName, string attrValue)
        {
            System.Xml.XmlAttribute attr = node.Attributes[attrName];
            if (attr == null)
            {
                attr = xmlDoc.CreateAttribute(attrName);
                node.Attributes.Append(attr);
            }
            attr.Value = attrValue;
        }

        /// <summary>
        /// Always resets the server address combo and its label to hidden and empty first. It fills
        /// them only in AppId mode, when the selected item names an instance that exists and that
        /// instance's cache settings have both server mode and local server mode. The config
        /// argument is not read here.
        /// </summary>
        private void FillAdressBox(ConfigurationFile config)
        {
            msServerIpBox.Visible = false;
            msIpLabel.Visible = false;
            msServerIpBox.Items.Clear();
            msServerIpBox.Text = "";

            ConfigItem item = chooseConfigComboBox.SelectedItem as ConfigItem;
            if (null == item || string.IsNullOrEmpty(item.AppInstanceId) || _mode != Mode.AppId)
                return;
            
            AppsManager manager = new AppsManager();
            AppInstance instanceId = manager.FindById(item.AppInstanceId);
            if (null == instanceId)
                return;

            AppInstanceSettings cacheSettings = instanceId.CacheSettings;
            if (!cacheSettings.ServerMode)
                return;

            // server mode, fill in the combo box with the ip to access the service
            if (cacheSettings.LocalServerMode)
            {
                int preselectIndex = -1;
                // Collects adapter addresses, skipping localhost, 127.0.0.x, 169.254.x.x and
                // duplicates. The first address starting with 192.168., 10. or 172. is
                // preselected. If none matches, preselectIndex stays -1 and nothing is selected.
                foreach (NetworkAdapter adapter in NetworkAdapter.GetNetworkAdapters(true))
                {
                    if (adapter.IPAddress == "localhost")
                        continue;

                    if (adapter.IPAddress.StartsWith("127.0.0."))
                        continue;

                    if (adapter.IPAddress.StartsWith("169.254."))
                        continue;

                    if (msServerIpBox.Items.Contains(adapter.IPAddress))
                        continue;

                    int idx = msServerIpBox.Items.Add(adapter.IPAddress);
                    if (preselectIndex < 0)
                    {
                        if (adapter.IPAddress.StartsWith("192.168.") ||
                            adapter.IPAddress.StartsWith("10.") ||
                            adapter.IPAddress.StartsWith("172."))
                        {
                            preselectIndex = idx;
                        }
                    }
                }
                // The combo is shown whenever the count is not exactly one, so with zero addresses
                // it appears empty. With a single address it stays hidden.
                msServerIpBox.SelectedIndex = preselectIndex;

                // show only if have more then 1 options
                if (msServerIpBox.Items.Count != 1)
                {
                    msServerIpBox.Visible = true;
                    msIpLabel.Visible = true;
                }
            }
        }

        /// <summary>
        /// Загрузить значения параметров в визульные элементы
        /// </summary>
        private void LoadAppSettings(string fileName, bool forDevice)
        {
            // An empty name falls back to the same two locations that SaveAppSettings uses.
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = Path.Combine(GetFilesPath(), "MobileSMARTS.exe.config");
                if (!File.Exists(fileName))
                    fileName = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "MobileSMARTS.exe.config");
            }

            config = new ConfigurationFile(fileName);

            // Every section other than AppSettings is remembered so SaveAppSettings can join it
            // into the file it writes. AppSettings is skipped by reference, whatever its key. The
            // device list is cleared before refilling. differentSections is appended to without
            // clearing, so it keeps sections from earlier non-device loads.
            if (forDevice)
            {
                differentDeviceSections.Clear();
                foreach (ConfigurationFile.ConfigurationSettingsSection section in config.Sections.Values)
                {
                    if (!object.ReferenceEquals(section, config.AppSettings))
                        differentDeviceSections.Add(section);
                }
            }
            else
            {
                foreach (ConfigurationFile.ConfigurationSettingsSection section in config.Sections.Values)
                {
                    if (!object.ReferenceEquals(section, config.AppSettings))
                        differentSections.Add(section);
                }
            }

            // Runs after config is replaced. It depends on the selected config item and _mode, not
            // on the file just loaded.
            this.FillAdressBox(config);

            ConfigurationFile.ConfigurationSettingsSection _section;
            // A network value overwrites a control only when it is present and non-empty; missing
            // keys keep the current text. A beginCheckConnectionDelay that fails to convert, or
            // falls outside the spinner's range, is dropped by the empty catch.
            if (config.Sections.TryGetValue("network", out _section))
            {
                if (!string.IsNullOrEmpty(_section["domainUser"]))
                    this.userTextBox.Text = _section["domainUser"];
                if (!string.IsNullOrEmpty(_section["userPassword"]))
                    this.pswdTextBox.Text = _section["userPassword"];
                if (!string.IsNullOrEmpty(_section["domain"]))
                    this.domainTextBox.Text = _section["domain"];
                if (!string.IsNullOrEmpty(_section["proxy"]))
                    this.proxyTextBox.Text = _section["proxy"];

                if (!string.IsNullOrEmpty(_section["checkConnectionInterval"]))
                    checkConnectionBox.Text = _section["checkConnectionInterval"];

                if (!string.IsNullOrEmpty(_section["beginCheckConnectionDelay"]))
                {
                    try
                    {
                        delayConnectionBox.Value = Convert.ToDecimal(_section["beginCheckConnectionDelay"]);
                    }
                    catch { }
                }
            }
            if (config.Sections.TryGetValue("keys", out _section))
            {
                if (!String.IsNullOrEmpty(_section["blockWindowHotKey"]))
                    blockWindowBox.Text = _section["blockWindowHotKey"];
                // Unlike the other keys, escapeKey and enterKey clear their combos when the value
                // is absent.
                if (!String.IsNullOrEmpty(_section["escapeKey"]))
                    escComboBox.Text = _section["escapeKey"];
                else
                    escComboBox.Text = "";
                if (!String.IsNullOrEmpty(_section["enterKey"]))
                    enterComboBox.Text = _section["enterKey"];
                else
                    enterComboBox.Text = "";
                if (!String.IsNullOrEmpty(_section["changeUserKey"]))
                    changeUserBox.Text = _section["changeUserKey"];
            }

            if (!String.IsNullOrEmpty(config.AppSettings["networkName"]))
                networkNameBox.Text = config.AppSettings["networkName"];
            if (!String.IsNullOrEmpty(config.AppSettings["folderBasedExchange"]))
                folderBasedExchangeVal = config.AppSettings["folderBasedExchange"];
            // storageMemoryAllocation, like connectionType below, resets to empty when absent. The
            // other string fields keep their previous value.
            if (!String.IsNullOrEmpty(config.AppSettings["storageMemoryAllocation"]))
                storageMemoryAllocationVal = config.AppSettings["storageMemoryAllocation"];
            else
                storageMemoryAllocationVal = "";
            if (!String.IsNullOrEmpty(config.AppSettings["memoryWarnings"]))
                memoryWarnings = config.AppSettings["memoryWarnings"];
            if (!String.IsNullOrEmpty(config.AppSettings["screenMode"]))
                screenMode = config.AppSettings["screenMode"];

            string onsync;
            // A numeric interval fills the spinner and unchecks checkBox1. A non-numeric or
            // out-of-range one checks checkBox1. A missing value leaves both unchanged.
            if (!String.IsNullOrEmpty(config.AppSettings["onlineSyncInterval"]))
            {
                onsync = config.AppSettings["onlineSyncInterval"];
                try
                {
                    syncOnlineBox.Value = Convert.ToDecimal(onsync);
                    checkBox1.Checked = false;
                }
                catch
                {
                    checkBox1.Checked = true;
                }
            }

            if (!String.IsNullOrEmpty(config.AppSettings["blockMode"]))
            {
                try
                {
                    blockBox.Checked = Convert.ToBoolean(config.AppSettings["blockMode"]);
                }
                catch
                {
                }
            }

            // Set to true before reading, so a missing or unparsable value turns the handling on.
            wakeuphandling = true;
            if (!String.IsNullOrEmpty(config.AppSettings["wakeuphandling"]))
            {
                try
                {
                    wakeuphandling = Convert.ToBoolean(config.AppSettings["wakeuphandling"]);
                }
                catch
                {
                }
            }

            if (!String.IsNullOrEmpty(config.AppSettings["syncTime"]))
            {
                try
                {
                    syncTimeBox.Checked = Convert.ToBoolean(config.AppSettings["syncTime"]);
                }
                catch
                {
                }
            }

            // defaultPathButton is set to checked whatever path was loaded. SaveAppSettings will
            // therefore store an empty documentsPath unless the button is unchecked before saving.
            whdocsBox.Text = config.AppSettings["documentsPath"];
            defaultPathButton.Checked = true;

            string version;
            // "ce" or "wince" in any case selects index 2, and any other value selects index 1. An
            // absent value leaves the current selection.
            if (!String.IsNullOrEmpty(config.AppSettings["osVersion"]))
            {
                version = config.AppSettings["osVersion"];
                if (string.IsNullOrEmpty(version))
                {
                    versionBox.SelectedIndex = 0;
                }
                else if (string.Compare(version, "ce", true) == 0 || string.Compare(version, "wince", true) == 0)
                {
                    versionBox.SelectedIndex = 2;
                }
                else
                {
                    versionBox.SelectedIndex = 1;
                }
            }

            if (!String.IsNullOrEmpty(config.AppSettings["playSounds"]))
            {
                try
                {
                    soundsBox.Checked = Convert.ToBoolean(config.AppSettings["playSounds"]);
                }
                catch
                {
                }
            }
            decimal val;
            // -1 means vibration is off, and other numbers set the spinner and turn it on. A
            // missing value turns it off and resets the spinner to its minimum. A value that fails
            // to convert or fit the spinner turns it off without touching the spinner.
            if (!String.IsNullOrEmpty(config.AppSettings["vibrateNumber"]))
            {
                try
                {
                    val = Convert.ToDecimal(config.AppSettings["vibrateNumber"]);
                    if (val == -1)
                        vibrateBox.Checked = false;
                    else
                    {
                        vibrateDeviceBox.Value = val;
                        vibrateBox.Checked = true;
                    }
                }
                catch
                {
                    vibrateBox.Checked = false;
                }
            }
            else
            {
                vibrateBox.Checked = false;
                vibrateDeviceBox.Value = vibrateDeviceBox.Minimum;
            }
            if (!String.IsNullOrEmpty(config.AppSettings["processLog"]))
            {
                try
                {
                    processLogBox.Checked = Convert.ToBoolean(config.AppSettings["processLog"]);
                }
                catch
                {
                }
            }

            // Any value other than "true", in any case, unchecks the box. An absent value leaves
            // it unchanged.
            if (!String.IsNullOrEmpty(config.AppSettings["kiosk"]))
            {
                if (config.AppSettings["kiosk"].ToLower() == "true")
                    kioskBox.Checked = true;
                else
                    kioskBox.Checked = false;
            }
            if (!String.IsNullOrEmpty(config.AppSettings["nomenu"]))
            {
                if (config.AppSettings["nomenu"].ToLower() == "true")
                    nomenuBox.Checked = true;
                else
                    nomenuBox.Checked = false;
            }
            if (!String.IsNullOrEmpty(config.AppSettings["autorun"]))
            {
                if (config.AppSettings["autorun"].ToLower() == "true")
                    autorunBox.Checked = true;
                else
                    autorunBox.Checked = false;
            }
            if (!String.IsNullOrEmpty(config.AppSettings["connectionType"]))
                connectionType = config.AppSettings["connectionType"];
            else
                connectionType = "";
            if (!String.IsNullOrEmpty(config.AppSettings["checkaftersave"]))
                checkAfterSave = config.AppSettings["checkaftersave"];
            if (!String.IsNullOrEmpty(config.AppSettings["askAboutAutorun"]))
                askAboutAutorun = config.AppSettings["askAboutAutorun"];
        }

        #region Операция внедрения на ТСД

        /// <summary>
        /// Installs onto the first connected device. Both buttons stay disabled for the whole run.
        /// The finally block re-enables them and disposes the device and the manager on every exit
        /// path, including the early returns. The inner catch reports errors from the install
        /// stage. The outer catch reports errors thrown earlier, such as the interval check in
        /// SaveAppSettings.
        /// </summary>
        private void Setup()
        {
            // Запрещаем удаление
            this.setupButton.Enabled = false;
            this.exitButton.Enabled = false;

            RemoteDeviceManager remoteDevices = null;
            RemoteDevice refdev = null;

            try
            {
                #region Установка

                // Проверка наличия данных ДСК
                if (!(chooseConfigComboBox.SelectedItem is ConfigItem))
                {
                    // A missing config only produces a warning. No is the default button, so
                    // pressing Enter cancels the install.
                    DialogResult dre = MessageBox.Show("Не выбрана конфигурация клиента ТСД. Это может привести к некорректной работе ТСД. Продолжить установку?", "Предупреждение", MessageBoxButtons.YesNo, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button2);
                    if (dre != DialogResult.Yes)
                        return;
                }

                // Проверка наличия имени пресета
                if (this.presetsBox.SelectedItem == null || string.IsNullOrEmpty(this.presetsBox.Text))
                {
                    MessageBox.Show("Не выбран мобильный терминал.");
                    return;
                }

                // Проверка наличия ActiveSync
                string activeSyncPath = FindActiveSync();
                if (string.IsNullOrEmpty(activeSyncPath))
                {
                    MessageBox.Show("Ошибка инициализации. Попробуйте переустановить Active Sync или Mobile Device Center.", this.Text);
                    return;
                }

                // Проверка прав администратора
                if (!CheckAdminRights())
                    return;

                // Проверка наличия подключенного терминала
                remoteDevices = new RemoteDeviceManager();
                // Only the first connected device is used.
                refdev = remoteDevices.Devices.FirstConnectedDevice;
                if (refdev == null)
                {
                    MessageBox.Show("Терминал не подключен. Подключите терминал и установите соединение при помощи ActiveSync.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                // Формирвание поправок для MobileSMARTS.xml.config
                if (!SaveAppSettings(refdev))
                    return;
                // Внедрение в процесса установки
                try
                {
                    // The preset is Presets\<terminal name>.xml under the startup folder. Its
                    // attributes decide the framework version, ini file, cab creation, framework
                    // install and whether to reboot.
                    string pmobilesDirName = Path.Combine(Application.StartupPath, "Presets");
                    string presetFileName = Path.Combine(pmobilesDirName, this.presetsBox.Text + ".xml");

                    // Номер фрэймворка
                    string frameworkVersion = GetConfigAttr(presetFileName, "framework");
                    if (string.IsNullOrEmpty(frameworkVersion))
                        frameworkVersion = "2.0";
                    
                    // файл инициализации
                    string aSyncfileName;
                    // An explicit ini attribute wins. Otherwise a root attribute gives
                    // install20.<root>.ini with spaces turned into underscores, so root "My Unit"
                    // gives install20.My_Unit.ini. With neither, the framework version picks
                    // install35.ini, install20.ini or install.ini.
                    string iniFileName = GetConfigAttr(presetFileName, "ini");
                    string setupFilesPath = Path.GetDirectoryName(Application.ExecutablePath);
                    string preset_root = "";

                    // Если нет ini, берем из аттрибута root
                    if (String.IsNullOrEmpty(iniFileName))
                    {
                        preset_root = GetConfigAttr(presetFileName, "root");
                        if (!String.IsNullOrEmpty(preset_root))
                            aSyncfileName = "install20." + preset_root.Replace(" ", "_") + ".ini";
                        else
                            // Если нет ни root ни ini, берем из фрэймворка
                            if (frameworkVersion == "3.5")
                                aSyncfileName = "install35.ini";
                            else if (frameworkVersion == "2.0")
                                aSyncfileName = "install20.ini";
                            else
                                aSyncfileName = "install.ini";
                    }
                    else
                        aSyncfileName = iniFileName;

                    bool cabCreated;
                    // A cab is built only when root came from the preset, which can happen only
                    // when no ini attribute was given.
                    if (!String.IsNullOrEmpty(preset_root))
                    {
                        // Для адаптированных МУ, дополнительно создаем cab и ini из шаблона
                        cabCreated = CreateNewCab("Other", preset_root);
                        if (!cabCreated)
                        {
                            MessageBox.Show("Не удалось создать cab или ini файл " + aSyncfileName + " для установки. Установка невозможна!", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            return;
                        }
                    }

                    // The ini path is quoted so that a folder with spaces is passed as one
                    // argument.
                    string args = "\"" + Path.Combine(setupFilesPath, aSyncfileName) + "\"";

                    // Запуск процесса установки
                    ProcessStartInfo psi = new ProcessStartInfo(activeSyncPath, args);
                    // Чистка пути установки
                    this.EmptyRemoteAppPath(refdev);

                    // Передаем в Active Sync имя файла установки

                    psi.WorkingDirectory = setupFilesPath;
                    // UseShellExecute is false, so the tool runs directly in setupFilesPath.
                    // WaitForExit blocks the form until the tool closes.
                    psi.UseShellExecute = false;
                    Process proc = Process.Start(psi);
                    proc.WaitForExit();

                    // Для Activesync вползможных кодов завершения всего два: 
                    // 1 - установка успешно завершена, и 0 - установка неудачна,
                    int exitCode = proc.ExitCode;
                    // Any code other than 1 stops the run before the device folder is waited on.
                    if (exitCode != 1)
                    {
                        MessageBox.Show("Установка невозможна. Проверьте установлен ли ActiveSync, и вставлено ли устройство в док.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        return;
                    }

                    // Ждем пока установятся программы. Контроль по путю установки.
                    string concatPath = null;
                    DialogResult dr;
                    // Loops until GetRemoteAppPath returns a folder that exists on the device.
                    // Each failed check prompts the user, and Cancel abandons the install. The
                    // condition is re-checked after each OK, so pressing OK too early just prompts
                    // again.
                    while (string.IsNullOrEmpty(concatPath) || !refdev.DeviceFileExists(concatPath))
                    {
                        concatPath = GetRemoteAppPath(refdev);
                        if (string.IsNullOrEmpty(concatPath) || !refdev.DeviceFileExists(concatPath))
                        {
                            dr = MessageBox.Show("Установка на ТСД еще не выполнена. Проверьте экран терминала и нажмите ОК после полного завершения установки.",
                                this.Text,
                                MessageBoxButtons.OKCancel,
                                MessageBoxIcon.Exclamation);

                            if (dr == DialogResult.Cancel)
                                return;
                        }
                    }

                    // Runs only after the device folder is confirmed to exist, so concatPath is
                    // non-empty from here on.
                    this.RemoveUnnecessaryFiles(refdev, concatPath);

                    // копируем поправки MobileSMARTS.xml.config
                    if (!this.CopyMobileSMARTSConfig(setupFilesPath, concatPath, refdev))
                        return;

                    // копируем Pocket MobileSMARTS.xml.pmobiles
                    if (!this.CopyMobileSMARTSPreset(concatPath, refdev))
                        return;

                    // пробуем создать URL ярлык
                    ProcessMobileSMARTSLink(concatPath, refdev);

                    string configEndPath, docEndPath;
                    // The out values give the config and document destinations that the three XML
                    // and addin steps below use.
                    if (!CopyConfigurationAndDocuments(concatPath, refdev, out configEndPath, out docEndPath))
                        return;

                    ProcessForm pForm = new ProcessForm();
                    pForm.Show();
                    this.SetupCommonConfigXml(refdev, concatPath, configEndPath, docEndPath, pForm);
                    this.LoadConfigXml(presetFileName, refdev, concatPath, configEndPath, docEndPath, pForm);
                    this.SetupCommonAddins(refdev, concatPath, configEndPath, docEndPath, pForm);

                    pForm.Close();

                    // обновляем CRC
                    UpdateDeviceCode(false);

                    // устанавливаем Compact Framework
                    exitCode = 2;
                    bool inst;
                    // installFramework defaults to false. When it is false, installNETResources,
                    // which defaults to true, decides whether resources are installed instead.
                    inst = GetConfigBoolAttr(presetFileName, "installFramework", false);
                    if (inst)
                    {
                        dr = DialogResult.Yes;
                        // For 2.0 and 2.0 SP2, the user is asked only when the device has
                        // \Windows\cgacutil.exe. Otherwise dr stays Yes and the install runs
                        // without a question. Other versions only get a reminder and nothing is
                        // installed.
                        if (frameworkVersion == "2.0" || frameworkVersion == "2.0 SP2")
                        {
                            // Отменим вопрос об установке .NET, если это Mobile 6.1 ROM
                            if (refdev.DeviceFileExists("\\Windows\\cgacutil.exe"))
                            {
                                dr = MessageBox.Show("Установить .NET Compact Framework 2.0 SP2 и файлы ресурсов?", "Установка Compact Framework", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                            }
                        }
                        else
                        {
                            MessageBox.Show(string.Format("На ТСД должен быть установлен .NET Compact Framework {0}. Не забудьте установить это приложение.", frameworkVersion), "Предупреждение", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            dr = DialogResult.No;
                        }
                        if (dr == DialogResult.Yes)
                        {
                            exitCode = InstallFrameworkFromActiveSync(setupFilesPath, activeSyncPath);
                        }
                    }
                    else
                    {
                        bool instn = GetConfigBoolAttr(presetFileName, "installNETResources", true);
                        if (instn)
                        {
                            exitCode = InstallNetResources(refdev, setupFilesPath, activeSyncPath);
                        }
                    }

                    // A reboot request replaces both the success message and the offer to start
                    // the app.
                    if (NeedReboot(presetFileName))
                    {
                        dr = MessageBox.Show(
                            "Для завершения установки необходимо перезагрузить терминал.",
                            this.Text,
                            MessageBoxButtons.OKCancel,
                            MessageBoxIcon.Question,
                            MessageBoxDefaultButton.Button1);
                        if (dr != DialogResult.OK)
                            return;
                        
                        this.setupButton.Enabled = false;
                        
                        // The utilities are copied to the device first, and the reboot is invoked
                        // through them.
                        string localUtilPath = this.CopyItsUtils(refdev);
                        try
                        {
                            refdev.Invoke(localUtilPath, "ITReboot");
                        }
                        catch (Exception ex)
                        {
                            // A COM error with the code checked below counts as the normal result
                            // of the device going down during the call. Any other error asks for a
                            // manual reboot.
                            Type type = ex.GetBaseException().GetType();
                            if (type == typeof(COMException))
                            {
                                ExternalException comEx = (ExternalException)ex.GetBaseException();
                                if (comEx.ErrorCode == -2147014843)
                                {
                                    // this is our expected exception code: the remote hosts turns off, 
                                    // the response is not generated, and we get exception.
                                }
                                else
                                {
                                    MessageBox.Show("Не удалось автоматически перегрузить терминал. Сделайте это вручную.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                }
                            }
                            else
                            {
                                MessageBox.Show("Не удалось автоматически перегрузить терминал. Сделайте это вручную.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            }
                        }
                    }
                    else
                    {
                        // Codes other than 1 or 2 from the framework or resource install suppress
                        // the success message, but the start prompt still follows.
                        if (exitCode == 1 || exitCode == 2)
                            MessageBox.Show("Установка успешно завершена.", this.Text);

                        // запускаем?
                        dr = MessageBox.Show(
                            "Запустить приложение?",
                            this.Text,
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question,
                            MessageBoxDefaultButton.Button1);
                        if (dr != DialogResult.Yes)
                            return;

                        // проверим наличие файла приложения
                        string appFileName = Path.Combine(concatPath, "MobileSMARTS.exe");
                        if (!refdev.DeviceFileExists(appFileName))
                            return;
                        refdev.CreateProcess(appFileName, string.Empty, ProcessCreationFlags.None, false, null);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("Неизвестная ошибка установки", ex);
                    MessageBox.Show("Ошибка установки. " + ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                #endregion
            }
            catch (Exception ex)
            {
                Log.Write("Ошибка установки", ex);
                MessageBox.Show(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            finally
            {
                // Runs on every return above, so the buttons come back even after a cancel. Each
                // Dispose is wrapped separately so a failure in one does not skip the other.
                this.setupButton.Enabled = true;
                this.exitButton.Enabled = true;
                try
                {
                    if (remoteDevices != null)
                    {
                        remoteDevices.Dispose();
                        remoteDevices = null;
                    }
                }
                catch
                {
                }
                try
                {
                    if (refdev != null)
                    {
                        refdev.Dispose();
                        refdev = null;
                    }
                }
                catch { }
            }
        }

        #endregion

    }
}
