/*
 * Configures a handheld terminal reached through a RemoteDevice connection and loads the settings
 * the setup form needs. It applies add-in XML files that copy files to the device and write its
 * registry, starts external installers for runtime and resource packages, and copies files with
 * retries while keeping a running transfer-rate estimate. It loads environment and authorization
 * data either from a folder or from a web service. File transfers go through Copy, which builds
 * missing device folders with CreateAllDirectories before each upload. The preset and
 * configuration handlers share form fields such as currentEnvironment, currentAutorization, _mode
 * and _chosenConfigItem, and several of them end with CheckSetupAvaibility so the controls match
 * the new state.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Text;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using System.Devices;
using Alnotor.Common;

namespace Alnotor.PocketSetup
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Applies one add-in configuration file to the connected device in two phases: first the
        /// optional files section is handed to CopyConfigFiles, then each child of the optional
        /// registry section is written as a registry key with values. Each phase has its own error
        /// handling, so a failed file copy does not stop the registry phase, and a failure in one
        /// registry element does not stop the next. A missing file, a root element not named
        /// config, or a missing registry section ends the method quietly with no message.
        /// </summary>
        private void SetupAddinConfigXml(string configPath, RemoteDevice rapi, string remoteAppPath, string localDbPath, string remoteDbPath, ProcessForm form)
        {
            // This outer catch only shows a message and writes no log entry; it covers loading or
            // parsing the XML and reading the install root.
            try
            {
                // A missing add-in file is not an error; the method returns without touching the
                // device.
                if (!File.Exists(configPath))
                    return;

                XmlDocument doc = new XmlDocument();
                doc.Load(configPath);
                // The indexer returns the first child element named config, so a document with
                // another root element is ignored.
                XmlElement root = doc["config"];
                if (root == null)
                    return;

                // File copy failures are logged and shown, but control still falls through to the
                // registry phase below.
                try
                {
                    XmlElement filesNode = root["files"];
                    if (filesNode != null)
                    {
                        CopyConfigFiles(filesNode, rapi, remoteAppPath, localDbPath, remoteDbPath, form);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(String.Format("Ошибка копирования дополнительных файлов из {0}", configPath), ex);
                    MessageBox.Show(String.Format("Ошибка копирования дополнительных файлов из {0}: {1}", configPath, ex.Message),
                                    Text);
                }

                XmlElement regNode = root["registry"];
                if (regNode == null)
                    return;

                // The device install root is read once and reused for every string value that
                // contains the install-root placeholder.
                string installRoot = GetRemoteAppPath(rapi);

                // Each child element of registry describes one key; its own children describe the
                // values written under that key.
                foreach (XmlElement e in regNode.SelectNodes("*"))
                {
                    // The flag starts as true for every element, so an error raised before the
                    // important attribute is read, or while it is still unset, still shows a
                    // message box.
                    bool important = true;
                    try
                    {
                        XmlAttribute keyAttr = e.Attributes["key"];
                        if (keyAttr == null)
                            continue;

                        //если передан атрибут important - проверим можно ли его копировать
                        XmlAttribute importantAttr = e.Attributes["important"];
                        // Only the literal false, compared without regard to case, makes an
                        // element unimportant; any other value or a missing attribute keeps it
                        // important.
                        if (importantAttr != null && importantAttr.Value != null && importantAttr.Value.ToLower() == "false") 
                            important = false;


                        // The key path is split at the first backslash into a hive name and a
                        // relative path. For example, HKEY_LOCAL_MACHINE\Software\Test gives the
                        // hive HKEY_LOCAL_MACHINE and the path Software\Test, while a bare
                        // HKEY_CURRENT_USER gives an empty relative path.
                        string keyFullName = keyAttr.Value;
                        int pos = keyFullName.IndexOf('\\');
                        string rootKeyName;
                        string relKeyPath;
                        if (pos == -1)
                        {
                            rootKeyName = keyFullName;
                            relKeyPath = "";
                        }
                        else
                        {
                            rootKeyName = keyFullName.Substring(0, pos);
                            relKeyPath = keyFullName.Substring(pos + 1);
                        }

                        RemoteDevice.DeviceRegistryKey rootKey = null;

                        // Hive names are compared exactly and with case, so hklm or a lowercase
                        // hive name falls through to the unknown-hive exception and is reported
                        // for this element only.
                        if (rootKeyName == "HKEY_CLASSES_ROOT")
                        {
                            rootKey = rapi.DeviceRegistryClassesRoot;
                        }
                        else if (rootKeyName == "HKEY_CURRENT_USER")
                        {
                            rootKey = rapi.DeviceRegistryCurrentUser;
                        }
                        else if (rootKeyName == "HKEY_LOCAL_MACHINE")
                        {
                            rootKey = rapi.DeviceRegistryLocalMachine;
                        }
                        else if (rootKeyName == "HKEY_USERS")
                        {
                            rootKey = rapi.DeviceRegistryUsers;
                        }
                        else
                            throw new ApplicationException(String.Format("Неизвестная ветка реестра: '{0}'.", rootKeyName));

                        // CreateSubKey opens the key if it exists or creates it; a null result is
                        // turned into an exception so the per-element catch reports it.
                        RemoteDevice.DeviceRegistryKey key = rootKey.CreateSubKey(relKeyPath);
                        if (key == null)
                        {
                            throw new ApplicationException(String.Format("Не удалось создать ключ реестра: '{0}'.", keyAttr.Value));
                        }

                        // Every value element must carry both name and value attributes; a missing
                        // one aborts the rest of this key's values through the catch below.
                        foreach (XmlElement e2 in e.SelectNodes("*"))
                        {
                            XmlAttribute na = e2.Attributes["name"];
                            XmlAttribute va = e2.Attributes["value"];
                            if (na == null)
                                throw new ApplicationException("Нет атрибута 'name'.");
                            if (va == null)
                                throw new ApplicationException("Нет атрибута 'value'.");

                            string strName = na.Value;
                            string strValue = va.Value;

                            Type type = null;
                            XmlAttribute ta = e2.Attributes["type"];
                            object value = null;

                            // The type attribute hexstring, matched without case, sends the text
                            // to ConvertHexString; any other type attribute is resolved below.
                            if (ta != null && String.Compare(ta.Value, "hexstring", true) == 0)
                            {
                                value = ConvertHexString(strValue);
                            }
                            else
                            {
                                if (ta != null)
                                {
                                    // Type.GetType is called with throwOnError false and
                                    // ignoreCase true, so an unknown type name yields null instead
                                    // of an exception and the value falls back to string. For
                                    // example, System.Int32 converts the text 10 to the int 10,
                                    // while an unknown name keeps the text 10.
                                    type = Type.GetType(ta.Value, false, true);
                                }
                                if (type == null)
                                {
                                    type = typeof(string);
                                }

                                // Convert.ChangeType throws on text that does not parse as the
                                // requested type, such as abc for System.Int32; that exception
                                // skips the rest of this key.
                                value = Convert.ChangeType(strValue, type);
                            }

                            // String values get install-root substitution and may become
                            // multi-string values; ints are written as int, and any other
                            // converted value is passed through unchanged.
                            if (value is string)
                            {
                                string val = value as string;
                                // Here the placeholder is matched with case, so only the exact
                                // uppercase {%INSTALL ROOT%} is replaced, and nothing is replaced
                                // when the install root is null or empty.
                                if (installRoot != null && installRoot != String.Empty)
                                    val = val.Replace("{%INSTALL ROOT%}", installRoot);

                                // A backtick in the text turns the value into a string array. For
                                // example, a`b`c is written as the three strings a, b and c, while
                                // text without a backtick stays a single string.
                                if (val.IndexOf('`') > -1)
                                {
                                    string[] arr = val.Split('`');
                                    key.SetValue(strName, arr);
                                }
                                else
                                {
                                    key.SetValue(strName, val);
                                }
                            }
                            else if (value is int)
                            {
                                key.SetValue(strName, (int)value);
                            }
                            else
                            {
                                key.SetValue(strName, value);
                            }
                        }
                        // The key is closed only after all its values are written; the exception
                        // path leaves this line unreached.
                        key.Close();
                    }
                    catch (Exception ex)
                    {
                        // Every registry failure is logged, but the message box appears only for
                        // elements that were not marked unimportant.
                        Log.Write(String.Format("Ошибка при записи данных в реестр терминала из {0}: {1}", configPath, ex.Message), ex);
                        if (important)
                            MessageBox.Show(
                                String.Format("Ошибка при записи данных в реестр терминала из {0}: {1}", configPath, ex.Message),
                                Text);
                    }
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    String.Format("Ошибка обработки дополнительного конфигурационного файла {0}: {1}", configPath, ex.Message),
                    Text);
            }
        }

        /// <summary>
        /// Toggles the advanced server properties panel and the server configuration box together,
        /// so both controls always share one visibility state.
        /// </summary>
        private void ShowHideServerPath(Boolean show)
        {
            if (!show)
                {
                    advServerPropsPanel.Visible = false;
                    serverConfigBox.Visible = false;
                }
                else
                {
                    advServerPropsPanel.Visible = true;
                    serverConfigBox.Visible = true;
                }
        }

        /// <summary>
        /// Copies every child of the files element, taking the source from its from attribute and
        /// the destination on the device from its to attribute. Sources prefixed with device: are
        /// copied from place to place on the device, local folders are copied recursively, and
        /// local files are copied singly. Placeholders are substituted after both paths are
        /// lowercased. Entries that lack from or to, or that need a database path that is empty,
        /// are skipped without a message. The optional progress form is updated after each file.
        /// </summary>
        private void CopyConfigFiles(XmlElement filesNode, RemoteDevice rapi, String remoteAppPath, String localDBPath, String remoteDbPath, ProcessForm form)
        {
            // The progress form is reset before the loop; each entry later sets its own maximum,
            // either 100 for one file or the file count for a folder.
            if (form != null)
            {
                form.Label.Text = "";
                form.ProgressBar.Minimum = 0;
                form.ProgressBar.Value = 0;
                // DoEvents lets the progress form repaint while the copy runs on the UI thread.
                System.Windows.Forms.Application.DoEvents();
            }

            foreach (XmlElement fileNode in filesNode.SelectNodes("*"))
            {
                XmlAttribute fromAttr = fileNode.Attributes["from"];
                if (fromAttr == null || fromAttr.Value == null || fromAttr.Value == "")
                    continue;

                string from = fromAttr.Value;
                // The source is lowercased before substitution, so placeholders match in any case,
                // but the resulting path is also lowercased, which affects only case-sensitive
                // targets.
                from = from.ToLower();
                // An entry that needs the local database root is skipped when none was given,
                // instead of being copied from a path missing its base.
                if (from.Contains("%db root%") && string.IsNullOrEmpty(localDBPath))
                    continue;

                from = from.Replace("%db root%", localDBPath);

                XmlAttribute toAttr = fileNode.Attributes["to"];
                if (toAttr == null || toAttr.Value == null || toAttr.Value == "")
                    continue;

                string to = toAttr.Value;
                // Three install-directory placeholders all map to the remote application path:
                // %targetdir%, {%install root%} and %install root%. The braced form is replaced
                // first so its braces do not remain around a replaced inner placeholder.
                to = to.ToLower().Replace("%targetdir%", remoteAppPath);
                to = to.Replace("{%install root%}", remoteAppPath).Replace("%install root%", remoteAppPath);

                // Likewise, an entry that needs the remote database root is skipped when that root
                // is empty.
                if (to.Contains("%db root%") && string.IsNullOrEmpty(remoteDbPath))
                    continue;

                to = to.Replace("%db root%", remoteDbPath);
                // A device: source names a file already on the terminal, so install placeholders
                // are expanded in it as well, and Copy strips the prefix itself.
                if (from.StartsWith("device:"))
                {
                    from = from.ToLower().Replace("%targetdir%", remoteAppPath);
                    from = from.Replace("{%install root%}", remoteAppPath).Replace("%install root%", remoteAppPath);

                    string device_from = from.Replace("device:", "");

                    if (form != null)
                    {
                        form.ProgressBar.Value = 0;
                        form.ProgressBar.Maximum = 100;
                        form.Label.Text = Path.GetFileName(device_from);
                        System.Windows.Forms.Application.DoEvents();
                    }

                    // The full source, prefix included, is passed on because Copy picks the device
                    // branch by that prefix.
                    bool success = Copy(from, to, rapi);

                    if (form != null)
                    {
                        // On failure the bar is left where it was; no message appears here, since
                        // Copy has already logged the error.
                        if (success)
                        {
                            form.ProgressBar.Value = form.ProgressBar.Maximum;
                            System.Windows.Forms.Application.DoEvents();
                        }
                    }
                }
                else
                {
                    // Environment variables are expanded in local paths, and relative paths are
                    // resolved against the setup program's folder.
                    from = Environment.ExpandEnvironmentVariables(from);
                    if (!Path.IsPathRooted(from))
                        from = Path.Combine(Application.StartupPath, from);

                    // A local folder is copied with all subfolders, and the bar counts files, one
                    // step per successful copy.
                    if (Directory.Exists(from))
                    {
                        string[] subfiles = Directory.GetFiles(from, "*", SearchOption.AllDirectories);

                        if (form != null)
                        {
                            form.ProgressBar.Value = 0;
                            form.ProgressBar.Maximum = subfiles.Length;
                            System.Windows.Forms.Application.DoEvents();
                        }

                        foreach (string f in subfiles)
                        {
                            // Keeps the path relative to the source folder so the folder tree is
                            // rebuilt under "to", its parts joined with the terminal's backslash.
                            string p = f.Substring(from.Length).Replace(Path.DirectorySeparatorChar, '\\');
                            if (p.StartsWith("\\"))
                                p = p.Substring(1);

                            // Joins the destination and the relative path with exactly one
                            // backslash. For example, the destination \app\ and the relative path
                            // sub\a.dll give \app\sub\a.dll.
                            string f1 = to.TrimEnd('\\') + "\\" + p;

                            if (form != null)
                            {
                                form.Label.Text = Path.GetFileName(f);
                                System.Windows.Forms.Application.DoEvents();
                            }
                            bool success = Copy(f, f1, rapi);

                            // The bar moves only on success and never past its maximum, so failed
                            // files leave it short of full.
                            if (form != null && form.ProgressBar.Maximum > form.ProgressBar.Value)
                            {
                                if (success)
                                {
                                    form.ProgressBar.Value += 1;
                                    System.Windows.Forms.Application.DoEvents();
                                }
                            }
                        }
                    }
                    else
                    {
                        if (form != null)
                        {
                            form.ProgressBar.Value = 0;
                            form.ProgressBar.Maximum = 100;
                            form.Label.Text = Path.GetFileName(from);
                            System.Windows.Forms.Application.DoEvents();
                        }

                        // A local source that is not a folder is copied as one file; Copy reports
                        // a missing file by logging it and returning false.
                        bool success = Copy(from, to, rapi);

                        if (form != null)
                        {
                            if (success)
                            {
                                form.ProgressBar.Value = form.ProgressBar.Maximum;
                                System.Windows.Forms.Application.DoEvents();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Устанавливает файлы необходимые для работы клиентского приложения.
        /// </summary>
        private int InstallFrameworkFromActiveSync(string appPath, string activeSyncPath)
        {
            // Builds the argument list as quoted paths of two ini files from appPath: the
            // framework ini, then the resource ini for the selected system version, with the WinCE
            // choice picking the ce variant and any other choice the mobile variant.
            string iniArgs = "";
            iniArgs += "\"" + Path.Combine(appPath, "installframework.ini") + "\"";
            if (this.versionBox.SelectedItem.ToString() == "WinCE")
            {
                iniArgs += " \"" + Path.Combine(appPath, "installresourcesce.ini") + "\"";
            }
            else
            {
                iniArgs += " \"" + Path.Combine(appPath, "installresourcesmobile.ini") + "\"";
            }

            // The installer runs with appPath as its working directory, and the call blocks until
            // the installer exits; its exit code is the method's result.
            ProcessStartInfo installFrameworkStartInfo = new ProcessStartInfo(activeSyncPath, iniArgs);
            installFrameworkStartInfo.WorkingDirectory = appPath;

            using (Process installFrameworkProcess = Process.Start(installFrameworkStartInfo))
            {
                installFrameworkProcess.WaitForExit();
                return installFrameworkProcess.ExitCode;
            }
        }

        /// <summary>
        /// Installs .NET Compact Framework string resources only when a 2.0 or 3.5 runtime is found
        /// on the device and its matching resource package is not yet marked installed. It returns
        /// the installer's exit code when an installer runs, and 2 in every other case, including
        /// any exception, which is logged.
        /// </summary>
        private int InstallNetResources(RemoteDevice rapi, string appPath, string activeSyncPath)
        {
            try
            {
                RemoteDevice.DeviceRegistryKey rk = rapi.DeviceRegistryLocalMachine;
                // A missing framework key means no runtime is registered, which returns the same
                // code 2 as a completed check that needs no work.
                RemoteDevice.DeviceRegistryKey vk = rk.OpenSubKey(@"Software\Microsoft\.NETCompactFramework");
                if (vk == null)
                {
                    //устройтсво не имеет установленного Compact Framework или нет данных в реестре
                    return 2;
                }

                string[] values = vk.GetValueNames();
                if (values == null || values.Length == 0)
                {
                    return 2;
                }

                string ver = "";
                // Value names are version strings whose value is nonzero when that version is
                // installed. A 3.5 entry ends the loop at once, while a 2.0 entry only records its
                // version and keeps searching, so 3.5 wins whenever both appear. For example,
                // names 2.0.x and 3.5.x, both set to 1, give 3.5.
                foreach (string value in values)
                {
                    int installed = 0;
                    try
                    {
                        // A value that cannot be cast to int leaves installed at 0, so that entry
                        // counts as not installed.
                        installed = (int)vk.GetValue(value, 0L);
                    }
                    catch
                    {
                    }

                    if (installed > 0)
                    {
                        if (value.StartsWith("2.0"))
                        {
                            ver = "2.0";
                        }
                        else if (value.StartsWith("3.5"))
                        {
                            ver = "3.5";
                            break;
                        }
                    }
                }

                //Определили какая версия фреймворка установлена
                //проверим установленную версию фреймворка, если не совпадает с выбранной системы - ничего не будем делать
                string compareVer = "";
                // The detected version chooses the registry key that marks whether the matching
                // resource package is installed.
                if (ver == "2.0")
                {
                    compareVer = @"Software\Apps\Microsoft .NET CF 2.0 ENU-String Resource";
                }
                else if (ver == "3.5")
                {
                    compareVer = @"Software\Apps\Microsoft .NET CF 3.5 EN-String Resource";
                }
                else //не установлен
                {
                    return 2;
                }

                //если выбранная версия совпала с установленной -
                //определим установлены ли файлы ресурсов, если нет - запускаем установку.
                RemoteDevice.DeviceRegistryKey compareVerFile = rk.OpenSubKey(compareVer);
                // A resource key with Instl equal to 1 means the resources are already present, so
                // no installer is started.
                if (compareVerFile != null && (int)compareVerFile.GetValue("Instl", 0) == 1)
                {
                    //больше ничего не делаем 
                    return 2;
                }

                //используем файлы ресурсов установленной версии фреймворка
                string iniArgs = "";
                // The ini file depends on both the detected runtime version and the system version
                // chosen in versionBox, giving four possible files.
                if (ver == "2.0")
                {
                    if (this.versionBox.SelectedItem.ToString() == "WinCE")
                    {
                        iniArgs = "\"" + Path.Combine(appPath, "installresourcesce.ini") + "\"";
                    }
                    else
                    {
                        iniArgs = "\"" + Path.Combine(appPath, "installresourcesmobile.ini") + "\"";
                    }
                }
                else if (ver == "3.5")
                {
                    if (this.versionBox.SelectedItem.ToString() == "WinCE")
                    {
                        iniArgs = "\"" + Path.Combine(appPath, "installresourcesce35.ini") + "\"";
                    }
                    else
                    {
                        iniArgs = "\"" + Path.Combine(appPath, "installresourcesmobile35.ini") + "\"";
                    }
                }
                else
                {
                    return 2;
                }

                // As in InstallFrameworkFromActiveSync, the installer runs from appPath and this
                // thread waits for it to finish.
                ProcessStartInfo NetResourcesStartInfo = new ProcessStartInfo(activeSyncPath, iniArgs);
                NetResourcesStartInfo.WorkingDirectory = appPath;
                using (Process NetResourcesProcess = Process.Start(NetResourcesStartInfo))
                {
                    NetResourcesProcess.WaitForExit();
                    return NetResourcesProcess.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Log.Write("Не удалось проверить и установить файлы .NET ресурсов.", ex);
            }

            return 2;
        }

        /// <summary>
        /// Copies one file and reports success. A device: source is copied on the device itself; a
        /// local source is uploaded after its destination folders are created. A failed upload asks
        /// the user whether to retry, looping until the copy succeeds or the user answers No. With
        /// silent set, the method returns false after the first failure and shows no dialog.
        /// </summary>
        private bool Copy(string from, string to, RemoteDevice rapi, bool silent = false)
        {
            if (from.StartsWith("device:"))
            {
                string device_from = from.Replace("device:", "");
                try
                {
                    // A device source that does not exist is skipped yet still reported as
                    // success; only an exception returns false.
                    if (rapi.DeviceFileExists(device_from))
                    {
                        rapi.CopyFile(device_from, to, true);
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    Log.Write(String.Format("Не удалось скопировать файл устройства {0} в {1}", device_from, to), ex);
                    return false;
                }

            }
            else
            {
                // A missing local source is logged and fails at once, without the retry dialog.
                if (!File.Exists(from))
                {
                    Log.Write(String.Format("Файл для копирования {0} не существует.", from));
                    return false;
                }

                do
                {
                    try
                    {
                        // Device folders are created on every attempt, so a retry after freeing
                        // space or fixing a folder can succeed.
                        string dir = Path.GetDirectoryName(to);
                        CreateAllDirectories(dir, rapi);

                        // The copy is timed with wall-clock times to update the shared bytesInSec
                        // rate estimate.
                        DateTime d1 = DateTime.Now;
                        rapi.CopyFileToDevice(from, to, true);
                        DateTime d2 = DateTime.Now;
                        // A copy faster than the clock's resolution counts as 1 ms.
                        double time = Math.Max((d2 - d1).TotalMilliseconds, 1);
                        if (bytesInSec == 0)
                        {
                            // The first sample sets the rate directly in bytes per second.
                            // Example: 200000 bytes in 400 ms gives 200000 / 400 * 1000 = 500000.
                            bytesInSec = (int)((new FileInfo(from)).Length / time * 1000);
                        }
                        else
                        {
                            // Later samples are averaged half-and-half with the previous estimate.
                            // For example, a previous 500000 and a file of 100000 bytes in 500 ms
                            // give (500000 + 200 * 1000) / 2 = 350000.
                            bytesInSec = (bytesInSec + (int)((new FileInfo(from)).Length / time) * 1000) / 2;
                        }
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Log.Write(String.Format("Не удалось скопировать файл {0} в {1}", from, to), ex);
                    }

                    // The retry dialog appears only when silent is false; its Yes answer repeats
                    // the loop from directory creation.
                    if (silent)
                        return false;

                    DialogResult res = MessageBox.Show(
                        String.Format("Не удалось скопировать файл {0} в {1}. Возможно недостаточно места. Попробовать еще раз?",
                        from, to),
                        "Ошибка копирования",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Error);

                    if (res == DialogResult.No)
                        break;
                }
                while (true);
                return false;
            }
        }

        /// <summary>
        /// Creates a device folder and any missing parents, working upward by recursion until it
        /// reaches a folder that exists, an empty path or the root backslash, and then creating
        /// each level on the way back down. It returns false as soon as any level cannot be
        /// created, and that failure is logged. For example, \a\b\c with only \a present creates
        /// \a\b and then \a\b\c.
        /// </summary>
        private bool CreateAllDirectories(string dir, RemoteDevice rapi)
        {
            if (rapi.DeviceFileExists(dir))
                return true;

            if (String.IsNullOrEmpty(dir) || dir == "\\")
                return true;

            string parentDir = Path.GetDirectoryName(dir);
            // The parent must exist before the child can be created, so a parent failure stops the
            // chain at once.
            bool success = CreateAllDirectories(parentDir, rapi);
            if (!success)
                return false;

            try
            {
                rapi.CreateDirectory(dir);
                return true;
            }
            catch (Exception ex)
            {
                Log.Write(String.Format("Не удалось создать директорию {0}", dir), ex);
                return false;
            }
        }

        /// <summary>
        /// Builds the web-service proxy for the given address and applies credentials and a proxy
        /// server from the form fields. If assigning the URL throws, the address box is refilled
        /// from config and a second address built by FormatWebServiceAddress(false) is tried; a
        /// second failure is only logged, so the returned service may keep its default URL.
        /// </summary>
        private DataStorage CreateServerConnection(string strUrl)
        {
            DataStorage service = new DataStorage();

            try
            {
                service.Url = strUrl;
            }
            catch (Exception ex1)
            {
                Log.Write(strUrl, ex1);
                FillAdressBox(config);
                strUrl = FormatWebServiceAddress(false);

                try
                {
                    service.Url = strUrl;
                }
                catch (Exception ex2)
                {
                    Log.Write(strUrl, ex2);
                }
            }

            // A domain name selects credentials with user, password and domain; otherwise a user
            // name alone selects user and password; with neither, the process's default
            // credentials are used.
            if (!String.IsNullOrEmpty(domainTextBox.Text))
            {
                service.Credentials = new System.Net.NetworkCredential(userTextBox.Text, pswdTextBox.Text, domainTextBox.Text);
            }
            else if (!String.IsNullOrEmpty(userTextBox.Text))
            {
                service.Credentials = new System.Net.NetworkCredential(userTextBox.Text, pswdTextBox.Text);
            }
            else
            {
                service.Credentials = System.Net.CredentialCache.DefaultCredentials;
            }

            // An empty proxy field still creates a WebProxy with no address instead of leaving the
            // proxy property as it was.
            if (!String.IsNullOrEmpty(proxyTextBox.Text))
            {
                service.Proxy = new System.Net.WebProxy(proxyTextBox.Text);
            }
            else
            {
                service.Proxy = new System.Net.WebProxy();
            }

            // The proxy reuses the service credentials, so one login serves both the proxy and the
            // service.
            service.Proxy.Credentials = service.Credentials;

            return service;
        }

        /// <summary>
        /// Keeps syncOnlineBox enabled only while checkBox1 is cleared.
        /// </summary>
        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBox1.Checked)
            {
                syncOnlineBox.Enabled = false;
            }
            else
            {
                syncOnlineBox.Enabled = true;
            }
        }

        /// <summary>
        /// Keeps vibrateDeviceBox enabled only while vibrateBox is checked.
        /// </summary>
        private void vibrateBox_CheckedChanged(object sender, EventArgs e)
        {
            if (vibrateBox.Checked)
            {
                vibrateDeviceBox.Enabled = true;
            }
            else
            {
                vibrateDeviceBox.Enabled = false;
            }
        }

        /// <summary>
        /// The third item of versionBox, at index 2, disables networkNameBox; every other choice
        /// enables it.
        /// </summary>
        private void versionBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (versionBox.SelectedIndex == 2)
            {
                this.networkNameBox.Enabled = false;
            }
            else
            {
                this.networkNameBox.Enabled = true;
            }
        }

        /// <summary>
        /// Loads the preset settings file Presets\&lt;name&gt;.config from the setup program's
        /// folder; an empty preset name does nothing.
        /// </summary>
        private void loadPresetButton_Click(object sender, System.EventArgs e)
        {
            if (presetsBox.Text == null || presetsBox.Text == "")
            {
                return;
            }
            string path = Application.StartupPath;
            string folder = Path.Combine(path, "Presets");
            string configName = Path.Combine(folder, presetsBox.Text);
            configName = configName + ".config";
            LoadAppSettings(configName, true);
        }

        /// <summary>
        /// Applies a newly chosen preset: it loads the preset's .config settings and then, if a
        /// matching .xml file exists, reads the resource-install flag, the visibility of the
        /// configuration chooser and the list of document storage paths. It then refreshes the
        /// device image and the setup availability, and it enables the property panels only while a
        /// preset item is selected.
        /// </summary>
        private void presetsBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            recommendedDocPath = "";
            // This local is never changed below, so ShowHideServerPath always hides the server
            // panels here.
            bool showServerPath = false;

            string path = Application.StartupPath;

            string folder = Path.Combine(path, "Presets");

            string configName = Path.Combine(folder, presetsBox.Text) + ".config";

            LoadAppSettings(configName, true);

            string publishName = Path.Combine(folder, presetsBox.Text) + ".xml";
            if (File.Exists(publishName))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(publishName);

                XmlAttribute at = doc.DocumentElement.Attributes["installResources"];
                // The preset's installResources attribute turns resource installation on only for
                // the exact text true, and the common setting can also turn it on.
                installResources = false;
                if (at != null && at.Value == "true")
                {
                    installResources = true;
                }
                installResources = installResources || commonInstallResources;

                XmlAttribute chooseConfigFolderAt = doc.DocumentElement.Attributes["chooseConfigFolder"];
                // A missing chooseConfigFolder attribute leaves the chooser's visibility as it
                // was; only a present attribute changes it.
                if (chooseConfigFolderAt != null)
                {
                    if (chooseConfigFolderAt.Value == "true")
                    {
                        chooseConfigComboBox.Visible = true;
                    }
                    else
                    {
                        chooseConfigComboBox.Visible = false;
                    }
                }

                XmlElement docStorage = doc.DocumentElement["documentStorage"];
                bool enableSelection = true;

                // The path list is cleared only when the preset's .xml file exists; otherwise the
                // previous preset's paths stay.
                whdocsBox.Items.Clear();
                if (docStorage != null)
                {
                    XmlAttribute enaleSelect = docStorage.Attributes["enableSelection"];
                    if (enaleSelect != null)
                    {
                        try
                        {
                            // An enableSelection value that does not parse as a Boolean is ignored
                            // and leaves selection enabled.
                            enableSelection = Boolean.Parse(enaleSelect.Value);
                        }
                        catch
                        {
                        }
                    }

                    foreach (XmlElement path_element in docStorage.SelectNodes("*"))
                    {
                        // Only elements named path become list entries; a selected entry also
                        // selects it and checks modPathButton, so the last selected path wins.
                        if (path_element.Name == "path")
                        {
                            int i = whdocsBox.Items.Add(path_element.InnerText);
                            XmlAttribute sel = path_element.Attributes["selected"];
                            if (sel != null && sel.Value.ToLower() == "true")
                            {
                                whdocsBox.SelectedIndex = i;
                                modPathButton.Checked = true;
                            }

                            XmlAttribute rec = path_element.Attributes["recommended"];
                            // If several paths are marked recommended, the last one wins.
                            if (rec != null && rec.Value.ToLower() == "true")
                            {
                                recommendedDocPath = path_element.InnerText;
                            }
                        }
                    }
                }

                // With no paths in the preset, four default storage-card folders are offered so
                // the list is never left empty.
                if (whdocsBox.Items.Count == 0)
                {
                    whdocsBox.Items.Add("\\SD Card\\Documents");
                    whdocsBox.Items.Add("\\Storage Card\\Documents");
                    whdocsBox.Items.Add("\\SD\\Documents");
                    whdocsBox.Items.Add("\\Flash File Store\\Documents");
                }

                // The enableSelection setting controls whether groupBox7 can be edited, and it
                // stays enabled when the setting is absent.
                groupBox7.Enabled = enableSelection;        
            }

            ShowHideServerPath(showServerPath);
            LoadTsdImage();
            this.CheckSetupAvaibility();

            if (presetsBox.SelectedItem != null)
                {
                    notFoundDeviceLabel.Visible = false;
                    advPropsPanel.Enabled = true;
                    simplePropsPanel.Enabled = true;
                    advOpsButton.Enabled = true;                
                }
            else
                {
                    advPropsPanel.Enabled = false;
                    simplePropsPanel.Enabled = false;
                    advOpsButton.Enabled = false;
                }
        }

        /// <summary>
        /// Shows Images\&lt;preset&gt;.jpg from the setup program's folder and clears the picture
        /// when there is no preset name, no such file, or the load fails.
        /// </summary>
        private void LoadTsdImage()
        {
            if (String.IsNullOrEmpty(presetsBox.Text))
            {
                tsdPictureBox.Image = null;
                return;
            }

            string path =Application.StartupPath;
            string imgFolder = Path.Combine(path, @"Images\" + presetsBox.Text+ ".jpg");
            if (File.Exists(imgFolder))
            {
                try
                {
                    tsdPictureBox.Load(imgFolder);
                }
                catch
                {
                    tsdPictureBox.Image = null;
                }
            }
            else
            {
                tsdPictureBox.Image = null;
            }
            
        }

        private void chooseConfigComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The last entry is a select-folder command, not a configuration, so _chosenConfigItem
            // records only real items; a cancelled folder dialog can then restore the previous
            // choice.
            var item = chooseConfigComboBox.SelectedItem as ConfigItem;
            if (item == null || item.Text != _strSelectConfiguration)
                _chosenConfigItem = item;
            // Choosing no configuration, or clearing the selection, blanks the configuration
            // labels.
            if (item == null || item.Text == _strNoConfiguration)
            {
                configAuthorLabel.Text = null;
                configDateLabel.Text = null;
                configDescrLabel.Text = null;

                CheckSetupAvaibility();
            }
            else if (item.Text == _strSelectConfiguration)
            {
                FolderBrowserDialog dialog = new FolderBrowserDialog();
                // Mono's dialog takes OK with no folder chosen.
                if (dialog.ShowDialog(this) == DialogResult.OK && !string.IsNullOrEmpty(dialog.SelectedPath))
                {
                    var folderItem = new ConfigItem(dialog.SelectedPath, ConfigSource.Folder, dialog.SelectedPath);
                    // The new folder item goes just above the select-folder command, so that
                    // command stays last.
                    chooseConfigComboBox.Items.Insert(chooseConfigComboBox.Items.Count - 1, folderItem);
                    // Mono keeps the selected index, now the new item's, and raises no change.
                    if (chooseConfigComboBox.SelectedItem == folderItem)
                        chooseConfigComboBox_SelectedIndexChanged(sender, e);
                    else
                        chooseConfigComboBox.SelectedItem = folderItem;
                }
                else
                    chooseConfigComboBox.SelectedIndex = chooseConfigComboBox.Items.IndexOf(_chosenConfigItem);
            }
            else
            {
                // Each configuration source loads its environment in its own way: a folder is read
                // from disk, a server is queried asynchronously, and an application instance uses
                // the server or its data folder, as its settings say.
                switch (item.Source)
                {
                    case ConfigSource.Folder:
                        _mode = Mode.Folder;
                        _strPath = item.FullDirPath;
                        LoadCurrentEnvironment(item.FullDirPath);
                        CheckSetupAvaibility();
                        break;

                    case ConfigSource.Server:
                        LoadServerEnvironment(item.FullDirPath);
                        CheckSetupAvaibility();
                        break;

                    case ConfigSource.AppId:
                        {
                            // An application id that is no longer found leaves the mode set to
                            // AppId but loads nothing.
                            _mode = Mode.AppId;
                            Infrastructure.AppsManager apps = new Infrastructure.AppsManager();
                            var app = apps.FindById(item.AppInstanceId);
                            if (app == null)
                                break;
                            var settings = app.GetSettings();
                            if (settings.ServerMode)
                                LoadServerEnvironment(settings.GetDataServerAddress());
                            else
                                LoadCurrentEnvironment(app.Folders.MainDataFolder);
                        }
                        break;
                }
            }

            // The address box is refilled after every selection, including a cancelled folder
            // choice.
            FillAdressBox(null);
        }

        /// <summary>
        /// Adds an installed application instance to the configuration list and selects it, unless
        /// the form is already in AppId mode. With no instances it does nothing, with one it takes
        /// it directly, and with several it asks the user through a selection dialog, where
        /// cancelling does nothing.
        /// </summary>
        private void SelectBaseFromList()
        {
            if (_mode == Mode.AppId)
                return;

            Infrastructure.AppsManager apps = new Infrastructure.AppsManager();
            Infrastructure.AppInstanceCollection installedApps = apps.GetAppInstances(true);
            if (installedApps.Count == 0)
            {
                return;
            }
            Infrastructure.AppInstance app;
            if (installedApps.Count == 1)
            {
                app = installedApps[0];
            }
            else
            {
                Infrastructure.AppSelectForm selectForm = new Infrastructure.AppSelectForm();
                if (selectForm.ShowDialog() == DialogResult.OK && selectForm.SelectedAppInstance != null)
                {
                    app = selectForm.SelectedAppInstance;
                }
                else
                {
                    return;
                }
            }

            // The mode switches to AppId before the duplicate check, so it changes even when the
            // item is already listed.
            _mode = Mode.AppId;

            var configItem = new ConfigItem(app.Name, ConfigSource.AppId, app.Id);
            configItem.AppInstanceId = app.Id;
            bool alreadyInList = false;

            // Items are compared by FullDirPath, which holds the app id for this source, so the
            // same instance is not listed twice.
            foreach (var item in chooseConfigComboBox.Items)
            {
                if (item is ConfigItem)
                {
                    var item2 = (ConfigItem)item;
                    if (item2.FullDirPath == configItem.FullDirPath)
                    {
                        alreadyInList = true;
                        break;
                    }
                }
            }

            if (!alreadyInList)
            {
                chooseConfigComboBox.Items.Insert(chooseConfigComboBox.Items.Count - 1, configItem);
                // Selecting the new item raises the combo box change handler, which loads the
                // instance's environment through the AppId branch.
                chooseConfigComboBox.SelectedItem = configItem;
            }
        }

        /// <summary>
        /// Starts an asynchronous environment download from the given server address, clearing the
        /// current environment, showing the loading indicator and locking the chooser until
        /// service_GetEnvironmentCompleted restores them.
        /// </summary>
        private void LoadServerEnvironment(string strUrl)
        {
            currentEnvironment = null;
            loadConfigCircle.BringToFront();
            loadConfigCircle.Visible = true;
            chooseConfigComboBox.Enabled = false;

            service = CreateServerConnection(strUrl);
            // Detaching before attaching keeps exactly one handler on a service that is reused, so
            // a completion is not handled twice.
            service.GetEnvironmentCompleted -= service_GetEnvironmentCompleted;
            service.GetEnvironmentCompleted += service_GetEnvironmentCompleted;
            service.GetEnvironmentAsync(null, null);
        }

        /// <summary>
        /// Finishes the environment download started by LoadServerEnvironment. The work is
        /// marshalled with Invoke to the form's thread because it updates controls. On success the
        /// authorization data is also fetched, this time synchronously. Any failure or cancellation
        /// clears both environment fields, and the finally block always unlocks the chooser and
        /// hides the indicator.
        /// </summary>
        void service_GetEnvironmentCompleted(object sender, GetEnvironmentCompletedEventArgs e)
        {
            Invoke((System.Threading.ThreadStart)
            delegate
            {
                try
                {
                    if (!e.Cancelled && e.Error == null)
                    {

                        string xml = e.Result;
                        currentEnvironment = (Warehouse.Environment)Serializer.Deserialize(xml);
                        // An authorization result that deserializes to null is treated as an
                        // error, so the environment loaded just above is cleared by the catch.
                        currentAutorization = (Warehouse.Authorization)Serializer.Deserialize(service.GetAuthorization(null));

                        if (currentAutorization == null)
                        {
                            throw new Exception("Не удалось загрузить информацию о пользователях.");
                        }

                        configAuthorLabel.Text = currentEnvironment.OwnerUserName;
                        configDateLabel.Text = currentEnvironment.LastUpdate.ToLongDateString();
                        // The description defaults to a no-description text and is replaced only
                        // by a non-empty comment.
                        configDescrLabel.Text = "нет описания";
                        if (!String.IsNullOrEmpty(currentEnvironment.Comment))
                        {
                            configDescrLabel.Text = currentEnvironment.Comment;
                        }
                    }
                    else
                    {
                        // A cancelled or failed request is only logged, with no message box,
                        // unlike the exceptions caught below.
                        currentAutorization = null;
                        currentEnvironment = null;
                        Log.Write("Не удалось загрузить конфигурацию с сервера " + service.Url);
                    }
                }
                catch (Exception ex)
                {
                    currentAutorization = null;
                    currentEnvironment = null;
                    Log.Write("Не удалось загрузить конфигурацию с сервера", ex);
                    MessageBox.Show(this, ex.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    CheckSetupAvaibility();

                    loadConfigCircle.SendToBack();
                    loadConfigCircle.Visible = false;
                    chooseConfigComboBox.Enabled = true;
                }
            });
        }

        /// <summary>
        /// Loads the environment and authorization XML files from a configuration folder and fills
        /// the author, date and description labels. An empty path, a missing file or a read error
        /// clears both fields, shows the configuration chooser panel and writes a not-selected or
        /// could-not-load text into the labels.
        /// </summary>
        private void LoadCurrentEnvironment(string path)
        {
            if (path == "")
            {
                currentEnvironment = null;
                currentAutorization = null;
                configAuthorLabel.Text = "не выбрана";
                configDateLabel.Text = "не выбрана";
                configDescrLabel.Text = "не выбрана";
                configSelectPanel.Visible = true;
                return;
            }

            string envirFilePath = Path.Combine(path, "Alnotor.Warehouse.Environment.xml");
            string autorFilePath = Path.Combine(path, "Alnotor.Warehouse.Authorization.xml");
            
            // Both files must exist; one without the other counts as a failed load.
            if (!File.Exists(envirFilePath) || !File.Exists(autorFilePath))
            {
                currentEnvironment = null;
                currentAutorization = null;
                configAuthorLabel.Text = "не удалось загрузить";
                configDateLabel.Text = "не удалось загрузить";
                configDescrLabel.Text = "не удалось загрузить";
                configSelectPanel.Visible = true;
                Log.Write("Не найден файл конфигурации по пути " + path);
                return;
            }

            try
            {
                // If the environment file holds another type, the as cast gives null, and reading
                // its owner below throws, which lands in the catch as a load error.
                currentEnvironment = Serializer.DeserializeFile(envirFilePath) as Warehouse.Environment;
                currentAutorization = (Warehouse.Authorization)Serializer.DeserializeFile(autorFilePath);
                configAuthorLabel.Text = currentEnvironment.OwnerUserName;
                configDateLabel.Text = currentEnvironment.LastUpdate.ToLongDateString();
                configDescrLabel.Text = "нет описания";
                if (!String.IsNullOrEmpty(currentEnvironment.Comment))
                {
                    configDescrLabel.Text = currentEnvironment.Comment;
                }
            }
            catch (Exception ex)
            {
                Log.Write("Ошибка загрузки конфигурации " + path, ex);
                currentEnvironment = null;
                currentAutorization = null;
                configAuthorLabel.Text = "не удалось загрузить";
                configDateLabel.Text = "не удалось загрузить";
                configDescrLabel.Text = "не удалось загрузить";
                configSelectPanel.Visible = true;
            }
            
        }

        /// <summary>
        /// Reports whether the Addins folder beside the setup program contains at least one .xml
        /// file; a missing folder or any exception gives false.
        /// </summary>
        private bool AddinsAvaible()
        {
            try
            {
                string addinsFolder = Path.Combine(Application.StartupPath, "Addins");
                if (!Directory.Exists(addinsFolder))
                    return false;

                string[] files = Directory.GetFiles(addinsFolder, "*.xml");
                if (files.Length > 0)
                    return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Choosing the default path disables the path list; choosing a custom path enables it and
        /// fills an empty entry with the first listed path.
        /// </summary>
        private void defaultPathButton_CheckedChanged(object sender, EventArgs e)
        {
            if (defaultPathButton.Checked)
            {
                whdocsBox.Enabled = false;
            }
            else
            {
                whdocsBox.Enabled = true;
                if (whdocsBox.Text.Trim() == "")
                {
                    whdocsBox.Text = whdocsBox.Items[0].ToString();
                }
            }
            this.CheckSetupAvaibility();
        }

        /// <summary>
        /// Reads the device identifier from the application's registry key under SOFTWARE\Apps on
        /// the first connected terminal. It throws when no terminal is connected, and it returns an
        /// empty string when the key is missing or the value is absent; a value that is not a
        /// string gives null. Both the manager and the device are disposed in the finally block,
        /// and errors from disposal are ignored.
        /// </summary>
        private string GetDeviceCode()
        {
            RemoteDeviceManager dm = null;
            RemoteDevice rapi = null;
            try
            {
                dm = new RemoteDeviceManager();
                rapi = dm.Devices.FirstConnectedDevice;

                if (rapi == null)
                {
                    throw new Exception("Терминал не подключен. Подключите терминал и установите соединение при помощи ActiveSync.");
                }

                RemoteDevice.DeviceRegistryKey key = rapi.DeviceRegistryLocalMachine.OpenSubKey(@"SOFTWARE\Apps\Alnotor MobileSMARTS");
                if (key == null)
                {
                    return "";
                }

                // The key is closed here only after the value is read; the outer finally releases
                // the connection objects.
                string deviceCode = key.GetValue("DeviceId", "") as String;
                key.Close();
                return deviceCode;
            }
            finally
            {
                try
                {
                    if (dm != null)
                        dm.Dispose();
                }
                catch
                {
                }

                try
                {
                    if (rapi != null)
                        rapi.Dispose();
                }
                catch
                {
                }
            }
        }
    }
}
