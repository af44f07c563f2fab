/*
 * Pushes configuration, settings files and registry entries to a connected mobile device through a
 * RemoteDevice connection, and builds renamed installer cabinets on the desktop side. What gets
 * copied depends on the form's _mode field: AppId and LocalServer serialize currentEnvironment and
 * currentAutorization, and Folder copies a local folder. Auto rewrites _mode to Folder and sets
 * _strPath, and that change stays after the call. Device folders are checked and created by
 * CreateTerminalPath before files are copied into them. LoadConfigXml handles the common,
 * per-instance and add-in XML descriptors, copying listed files and writing registry values with
 * the install folder from GetRemoteAppPath substituted. Most steps report failure with a message
 * box and a false result, or just log it, instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Devices;
using System.Globalization;
using System.Xml;
using System.Net;

using Alnotor.Common;
using Alnotor.Infrastructure;
using Microsoft.Deployment.Compression;
using Microsoft.Deployment.Compression.Cab;

namespace Alnotor.PocketSetup
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// Both out parameters start empty. localDBPath and remoteDBpath are filled only in AppId
		/// mode. The result is true both after copying and when no configuration is selected. Any
		/// exception is shown in a message box and turned into false.
		/// </summary>
		private bool CopyConfigurationAndDocuments(string strRemoteAppPath, RemoteDevice rapi, out string localDBPath, out string remoteDBpath)
		{
			remoteDBpath = "";
			localDBPath = "";

			try
			{
				ConfigItem configItem = (ConfigItem)chooseConfigComboBox.SelectedItem;
				string configPath = Path.Combine(strRemoteAppPath, "Configuration");
				string documentsPath = whdocsBox.Text;
				// The default documents folder is used when the default option is checked or the
				// box holds only whitespace. For example, app path "\Program Files\App" gives
				// "\Program Files\App\Documents".
				if (defaultPathButton.Checked || whdocsBox.Text.Trim() == "")
				{
					documentsPath = Path.Combine(strRemoteAppPath, "Documents");
				}
				// This runs before the configuration check, so the documents folder is created on
				// the device even when nothing else is copied. A path without a leading backslash
				// throws here and lands in the catch.
				documentsPath = CreateTerminalPath(documentsPath, rapi);
				// When the device has no Configuration folder beside the application,
				// configuration files go into the documents folder instead. The Configuration
				// folder itself is never created here.
				if (!rapi.DeviceFileExists(configPath))
				{
					configPath = documentsPath;
				}

				if (configItem == null || configItem.Text == _strNoConfiguration)
				{
					return true;
				}

				if (_mode == Mode.AppId)
				{
					AppsManager appsManager = new AppsManager();
					AppInstance instance = appsManager.FindById(configItem.AppInstanceId);
					localDBPath = instance.Folder;
					AppInstanceInfo info = instance.CreateAppInstanceInfo(true);

					IPAddress address;
					// The server address is overridden only when the text parses as an IP address.
					// Otherwise the value from CreateAppInstanceInfo stays.
					if (!string.IsNullOrEmpty(msServerIpBox.Text) && IPAddress.TryParse(msServerIpBox.Text, out address))
					{
						info.MSServerIp = address.ToString();
					}

					// GetTempFileName creates an empty file. Deleting it leaves a unique unused
					// path for the serializer. The same path is reused for the environment file
					// after the delete below.
					string tempFile = Path.GetTempFileName();
					File.Delete(tempFile);
					AppsManager.SaveObjectToFile(info, tempFile);

					// The device folder is named after the server-side instance id when the cache
					// settings have one, otherwise after the local id. For example, an empty
					// server id and Id "abc" give configPath\abc.
					string remoteInstanceId = string.IsNullOrEmpty(instance.CacheSettings.ServerAppInstanceId)
						? instance.Id
						: instance.CacheSettings.ServerAppInstanceId;
					string remoteInstancePath = CreateTerminalPath(Path.Combine(configPath, remoteInstanceId), rapi);
					remoteDBpath = remoteInstancePath;

					rapi.CopyFileToDevice(tempFile, Path.Combine(remoteInstancePath, "appInfo.xml"), true);
					File.Delete(tempFile);

					Serializer.Serialize(currentEnvironment, tempFile);
					rapi.CopyFileToDevice(tempFile, Path.Combine(remoteInstancePath, "Alnotor.Warehouse.Environment.xml"), true);
					File.Delete(tempFile);

					// The authorization file is sent only when an authorization object is loaded.
					// A fresh temp name is taken because the earlier path was already deleted.
					if (currentAutorization != null)
					{
						tempFile = Path.GetTempFileName();
						Serializer.Serialize(currentAutorization, tempFile);
						rapi.CopyFileToDevice(tempFile, Path.Combine(remoteInstancePath, "Alnotor.Warehouse.Authorization.xml"), true);
						File.Delete(tempFile);
					}

					// Top-level *.resources files from the main data folder are sent only outside
					// remote server mode and only when a device app path is known. A missing
					// folder is skipped without error.
					if (!instance.CacheSettings.RemoteServerMode && !string.IsNullOrEmpty(strRemoteAppPath))
					{
						string mainDataFolder = instance.Folders.MainDataFolder;
						if (!string.IsNullOrEmpty(mainDataFolder))
						{
							DirectoryInfo dataDir = new DirectoryInfo(mainDataFolder);
							if (dataDir.Exists)
							{
								FileInfo[] resources = dataDir.GetFiles("*.resources", SearchOption.TopDirectoryOnly);
								foreach (FileInfo resource in resources)
								{
									rapi.CopyFileToDevice(resource.FullName, Path.Combine(remoteInstancePath, resource.Name), true);
								}
							}
						}
					}
				}
				else if (_mode == Mode.LocalServer)
				{
					// LocalServer mode writes the same environment and authorization files
					// straight into configPath, with no per-instance subfolder.
					string tempFile = Path.GetTempFileName();
					File.Delete(tempFile);
					Serializer.Serialize(currentEnvironment, tempFile);
					rapi.CopyFileToDevice(tempFile, Path.Combine(configPath, "Alnotor.Warehouse.Environment.xml"), true);
					File.Delete(tempFile);

					if (currentAutorization != null)
					{
						tempFile = Path.GetTempFileName();
						Serializer.Serialize(currentAutorization, tempFile);
						rapi.CopyFileToDevice(tempFile, Path.Combine(configPath, "Alnotor.Warehouse.Authorization.xml"), true);
						File.Delete(tempFile);
					}
				}
				else if (_mode == Mode.Auto)
				{
					// Auto resolves to a folder copy of the selected item's directory. Because the
					// form field is rewritten, later calls go straight to Folder mode.
					_mode = Mode.Folder;
					_strPath = configItem.FullDirPath;
				}

				if (_mode == Mode.Folder)
				{
					// Only top-level files are read. The first pass collects the names of "d_"
					// files with the prefix stripped, so "d_stock.xml" adds "stock.xml".
					string[] files = Directory.GetFiles(_strPath, "*.*");
					List<string> dataFileNames = new List<string>();
					foreach (string file in files)
					{
						string fileName = Path.GetFileName(file);
						if (fileName.StartsWith("d_"))
						{
							dataFileNames.Add(fileName.Substring(2));
						}
					}

					foreach (string file in files)
					{
						string fileName = Path.GetFileName(file);
						// These four settings files go to the configuration folder. The comparison
						// is exact and case-sensitive.
						if (fileName == "Alnotor.Warehouse.Environment.xml"
							|| fileName == "Alnotor.Warehouse.ClassificatorsBook.xml"
							|| fileName == "Alnotor.Warehouse.PalletsBook.xml"
							|| fileName == "Alnotor.Warehouse.Authorization.xml")
						{
							rapi.CopyFileToDevice(file, Path.Combine(configPath, fileName), true);
						}
						else if (!fileName.StartsWith("d_") && !dataFileNames.Contains(fileName))
						{
							// Every other file goes to the documents folder, except "d_" files and
							// any file that has a "d_" counterpart. With both "d_stock.xml" and
							// "stock.xml" present, neither is copied.
							rapi.CopyFileToDevice(file, Path.Combine(documentsPath, fileName), true);
						}
					}
				}

				return true;
			}
			catch (Exception ex)
			{
				string message = string.Format("Ошибка копирования конфигурации на мобильное устройство: {0}", ex.Message);
				MessageBox.Show(message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return false;
			}
		}

		/// <summary>
		/// The settings file from GetFilesPath is preferred, falling back to strAppPath. The
		/// existence check after the overwrite copy turns a silent failure into an exception, so
		/// the caller gets false and a message naming both paths.
		/// </summary>
		private bool CopyMobileSMARTSConfig(string strAppPath, string strRemoteAppPath, RemoteDevice rapi)
		{
			string localConfig = Path.Combine(GetFilesPath(), "MobileSMARTS.exe.config");
			if (!File.Exists(localConfig))
			{
				localConfig = Path.Combine(strAppPath, "MobileSMARTS.exe.config");
			}
			string remoteConfig = Path.Combine(strRemoteAppPath, "MobileSMARTS.exe.config");

			try
			{
				rapi.CopyFileToDevice(localConfig, remoteConfig, true);
				if (!rapi.DeviceFileExists(remoteConfig))
				{
					throw new ApplicationException("Не удалось скопировать файл с настройками.");
				}
				return true;
			}
			catch (Exception ex)
			{
				string message = string.Format("Ошибка копирования файла {0} на мобильное устройство в файл {1}. {2}", localConfig, remoteConfig, ex.Message);
				MessageBox.Show(message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return false;
			}
		}

		/// <summary>
		/// The preset text plus a newline is written to a fixed temp name that each run overwrites.
		/// The failure message names both paths but not the exception text.
		/// </summary>
		private bool CopyMobileSMARTSPreset(string strRemoteAppPath, RemoteDevice rapi)
		{
			string localPreset = Path.Combine(Path.GetTempPath(), "MobileSMARTS.preset");
			string remotePreset = Path.Combine(strRemoteAppPath, "MobileSMARTS.preset");

			try
			{
				using (StreamWriter writer = new StreamWriter(localPreset, false))
				{
					writer.WriteLine(presetsBox.Text);
				}

				rapi.CopyFileToDevice(localPreset, remotePreset, true);
				if (!rapi.DeviceFileExists(remotePreset))
				{
					throw new ApplicationException("Не удалось скопировать информацию о выбранном пресете на терминал!");
				}
				return true;
			}
			catch (Exception)
			{
				string message = string.Format("Не удалось скопировать информацию о выбранном пресете на терминал из {0} в {1}!", localPreset, remotePreset);
				MessageBox.Show(message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return false;
			}
		}

		/// <summary>
		/// Autorun is kept in the "Launch94" value under the device's HKLM\Init key: it points at
		/// the client executable when the box is checked and is deleted otherwise. A missing Init
		/// key with autorun off counts as success and nothing is created. Any exception gives false
		/// with no message, and the finally block closes whichever key was opened.
		/// </summary>
		private bool ProcessMobileSMARTSLink(string strRemoteAppPath, RemoteDevice rapi)
		{
			RemoteDevice.DeviceRegistryKey initKey = null;
			try
			{
				initKey = rapi.DeviceRegistryLocalMachine.OpenSubKey("Init", false);
				if (initKey == null)
				{
					if (!autorunBox.Checked)
					{
						return true;
					}
					initKey = rapi.DeviceRegistryLocalMachine.CreateSubKey("Init");
				}

				if (!autorunBox.Checked)
				{
					initKey.DeleteValue("Launch94");
				}
				else
				{
					initKey.SetValue("Launch94", strRemoteAppPath + "\\MobileSMARTS.exe");
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				if (initKey != null)
				{
					initKey.Close();
				}
			}
		}

		/// <summary>
		/// Removes core library files that match the pattern from the app folder before a new
		/// install. Files whose name contains "CashRegister" are left in place.
		/// </summary>
		private void RemoveUnnecessaryFiles(RemoteDevice rapi, string remoteAppPath)
		{
			string[] files = rapi.GetFiles(remoteAppPath, "Alnotor.Compact.Core.*.dll");
			foreach (string file in files)
			{
				if (!file.Contains("CashRegister"))
				{
					string fullPath = Path.Combine(remoteAppPath, file);
					try
					{
						// Attributes are reset to Normal first so a read-only file can be deleted.
						// A failure is logged for that file and the loop goes on.
						rapi.SetFileAttributes(fullPath, FileAttributes.Normal);
						rapi.DeleteFile(fullPath);
					}
					catch (Exception ex)
					{
						Log.Write(string.Format("Не удалось удалить файл {0} перед новой установкой клиента.", fullPath), ex);
					}
				}
			}
		}

		/// <summary>
		/// Sort comparison on the extension without its dot. Non-numeric extensions sort first, and
		/// numeric ones follow in descending order. For example, "a.xml", "b.001" and "c.003" sort
		/// as a.xml, c.003, b.001. Two non-numeric extensions compare equal.
		/// </summary>
		private static int CompareFilesByExtension(string file1, string file2)
		{
			string extension1 = Path.GetExtension(file1);
			extension1 = extension1.Substring(1);
			string extension2 = Path.GetExtension(file2);
			extension2 = extension2.Substring(1);

			bool notNumber1 = false;
			bool notNumber2 = false;
			int number1 = 0;
			int number2 = 0;

			if (!int.TryParse(extension1, out number1))
			{
				notNumber1 = true;
			}
			if (!int.TryParse(extension2, out number2))
			{
				notNumber2 = true;
			}

			if (notNumber1 && notNumber2)
			{
				return 0;
			}
			if (notNumber1)
			{
				return -1;
			}
			if (notNumber2)
			{
				return 1;
			}
			if (number1 == number2)
			{
				return 0;
			}
			if (number1 > number2)
			{
				return -1;
			}
			return 1;
		}

		/// <summary>
		/// Makes a cabinet and ini for strTo from the ones for strFrom. It copies the source
		/// cabinet to the target name, unpacks the source into a new temp folder, rewrites path
		/// text in _setup.xml and the .000 file, then repacks into the target. Any failure is
		/// logged and gives false.
		/// </summary>
		private bool CreateNewCab(string strFrom, string strTo)
		{
			try
			{
				// Only the file names use the underscored name. The text replacements inside use
				// strTo as given, so "Big Store" gives a file "...Big_Store.x86.cab" but paths
				// "\Big Store".
				string targetName = strTo.Replace(" ", "_");
				string sourceCab = Path.Combine(Application.StartupPath, "Alnotor20" + strFrom + ".x86.cab");
				string targetCab = Path.Combine(Application.StartupPath, "Alnotor20" + targetName + ".x86.cab");
				// The target is copied with overwrite first and then replaced again by PackFiles
				// below.
				File.Copy(sourceCab, targetCab, true);

				CabInfo cab = new CabInfo(sourceCab);
				string unpackDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
				cab.Unpack(unpackDir);

				// The presence of _setup.xml is taken as proof that the unpack worked.
				string setupXml = Path.Combine(unpackDir, "_setup.xml");
				if (!File.Exists(setupXml))
				{
					throw new Exception("Не распаковалось!");
				}

				string setupText = "";
				using (StreamReader reader = new StreamReader(setupXml, Encoding.ASCII))
				{
					setupText = reader.ReadToEnd();
				}
				if (string.IsNullOrEmpty(setupText))
				{
					throw new Exception("_setup.xml не загрузился!");
				}

				// Only occurrences preceded by a backslash are replaced, so path segments change
				// and other text does not. For example, "\Other\x" with strFrom "Other" and strTo
				// "Shop" becomes "\Shop\x". ASCII is used for both the read and the write.
				setupText = setupText.Replace("\\" + strFrom, "\\" + strTo);
				using (StreamWriter writer = new StreamWriter(setupXml, false, Encoding.ASCII))
				{
					writer.Write(setupText);
				}

				try
				{
					// The first *.000 file found is edited. Unlike _setup.xml, every occurrence of
					// strFrom is replaced there, with no backslash required. Any error is wrapped
					// with a message about the .000 file.
					string[] files000 = Directory.GetFiles(unpackDir, "*.000");
					if (files000.Length < 1)
					{
						throw new Exception("Файл *.000 не найден");
					}

					File000 file000 = new File000(files000[0]);

					foreach (CabCEString ceString in file000.Strings)
					{
						string data = ceString.Data;
						if (!string.IsNullOrEmpty(data))
						{
							ceString.Data = data.Replace(strFrom, strTo);
						}
					}

					foreach (CabCERegKey regKey in file000.Keys)
					{
						// Each key's value names are rewritten. Non-empty string values are
						// rewritten too, and other values are kept as they are.
						Dictionary<string, object> newData = new Dictionary<string, object>();
						foreach (KeyValuePair<string, object> pair in regKey.Data)
						{
							string name = pair.Key;
							string stringValue = null;
							if (pair.Value is string)
							{
								stringValue = (string)pair.Value;
							}
							name = name.Replace(strFrom, strTo);
							if (!string.IsNullOrEmpty(stringValue))
							{
								newData.Add(name, stringValue.Replace(strFrom, strTo));
							}
							else
							{
								newData.Add(name, pair.Value);
							}
							regKey.Data = newData;
						}
					}

					if (!file000.Save(files000[0]))
					{
						throw new Exception("Не удалось записать файл" + files000[0]);
					}
				}
				catch (Exception ex)
				{
					throw new Exception("Ошибка при изменении .000 файла", ex);
				}

				// Orders the files for packing: sort, move the last item to the front, then put
				// _setup.xml at the end. For example, {_setup.xml, x.001, x.002, x.000} sorts to
				// _setup.xml, x.002, x.001, x.000, then becomes x.000, _setup.xml, x.002, x.001,
				// and finally x.000, x.002, x.001, _setup.xml.
				List<string> fileNames = new List<string>();
				foreach (string file in Directory.GetFiles(unpackDir))
				{
					fileNames.Add(Path.GetFileName(file));
				}
				fileNames.Sort(new Comparison<string>(CompareFilesByExtension));
				fileNames.Insert(0, fileNames[fileNames.Count - 1]);
				fileNames.RemoveAt(fileNames.Count - 1);
				fileNames.Remove("_setup.xml");
				fileNames.Add("_setup.xml");

				cab = new CabInfo(targetCab);
				// The same list is used for the source and in-cabinet names, so the packed names
				// match the unpacked files. No compression is applied.
				cab.PackFiles(unpackDir, fileNames, fileNames, CompressionLevel.None, null);

				string targetIni = Path.Combine(Application.StartupPath, "install20." + targetName + ".ini");
				File.Copy(Path.Combine(Application.StartupPath, "install20." + strFrom + ".ini"), targetIni, true);

				string iniText = "";
				using (StreamReader reader = new StreamReader(targetIni, Encoding.ASCII))
				{
					iniText = reader.ReadToEnd();
				}
				// The ini text is searched for the fixed name Alnotor20Other.x86.cab, not for the
				// name built from strFrom, so only a template that contains that literal gets
				// redirected.
				iniText = iniText.Replace("Alnotor20Other.x86.cab", "Alnotor20" + targetName + ".x86.cab");
				using (StreamWriter writer = new StreamWriter(targetIni, false, Encoding.ASCII))
				{
					writer.Write(iniText);
				}

				return true;
			}
			catch (Exception ex)
			{
				Log.Write("НЕ удалось создать установщик для " + strTo, ex);
				return false;
			}
		}

		/// <summary>
		/// Each *.xml file in the Addins folder beside the executable is processed through
		/// LoadConfigXml. A failing file is skipped and the loop goes on. A missing Addins folder
		/// is also ignored.
		/// </summary>
		private void SetupCommonAddins(RemoteDevice rapi, string remoteAppPath, string localDbPath, string remoteDbPath, ProcessForm pform)
		{
			try
			{
				string addinsPath = Path.Combine(Application.StartupPath, "Addins");
				string[] addinFiles = Directory.GetFiles(addinsPath, "*.xml");
				foreach (string addinFile in addinFiles)
				{
					try
					{
						LoadConfigXml(addinFile, rapi, remoteAppPath, localDbPath, remoteDbPath, pform);
					}
					catch
					{
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Checks that an absolute device path starts with a backslash, creates each missing level
		/// in turn, and returns the path normalized. For example, " \Temp\\ Data \" splits into "",
		/// "Temp", "", " Data ", "" and yields "\Temp\Data", with "\Temp" created before
		/// "\Temp\Data". Empty and whitespace segments are dropped.
		/// </summary>
		private string CreateTerminalPath(string path, RemoteDevice rapi)
		{
			string trimmedPath = path.Trim();
			if (!trimmedPath.StartsWith("\\"))
			{
				throw new Exception(string.Format("Неверный путь для хранения данных: {0}", trimmedPath));
			}

			string[] parts = trimmedPath.Split(new char[] { '\\' });
			if (parts.Length < 2)
			{
				throw new Exception(string.Format("Неверный путь для хранения данных: {0}", trimmedPath));
			}
			if (parts[0] != "")
			{
				throw new Exception(string.Format("Неверный путь для хранения данных: {0}", trimmedPath));
			}

			string result = "";
			for (int i = 1; i < parts.Length; i++)
			{
				if (parts[i].Trim() != "")
				{
					result = result + "\\" + parts[i].Trim();
					// DeviceFileExists is used to test folders as well. Only missing levels are
					// created, and a creation failure is rethrown with the folder name.
					if (!rapi.DeviceFileExists(result))
					{
						try
						{
							rapi.CreateDirectory(result);
						}
						catch (Exception ex)
						{
							throw new Exception(string.Format("Не удалось создать папку {0} на терминале", result), ex);
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Reads the device install folder from the registry, preferring ProgDir and falling back
		/// to InstallDir. A missing key or any error gives "".
		/// </summary>
		private string GetRemoteAppPath(RemoteDevice rapi)
		{
			try
			{
				RemoteDevice.DeviceRegistryKey appKey = rapi.DeviceRegistryLocalMachine.OpenSubKey("SOFTWARE\\Apps\\Alnotor MobileSMARTS");
				if (appKey == null)
				{
					return "";
				}

				string path = "";
				try
				{
					// The "as string" cast makes a non-string value null, so the InstallDir
					// fallback below is tried.
					path = appKey.GetValue("ProgDir", "") as string;
				}
				catch
				{
				}

				if (string.IsNullOrEmpty(path))
				{
					path = appKey.GetValue("InstallDir", "") as string;
				}
				appKey.Close();
				return path;
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// Deletes both install-folder values so GetRemoteAppPath afterwards returns "". Each
		/// deletion is tried on its own, and every error is ignored.
		/// </summary>
		private void EmptyRemoteAppPath(RemoteDevice rapi)
		{
			try
			{
				RemoteDevice.DeviceRegistryKey appKey = rapi.DeviceRegistryLocalMachine.OpenSubKey("SOFTWARE\\Apps\\Alnotor MobileSMARTS");
				if (appKey == null)
				{
					return;
				}

				try
				{
					appKey.DeleteValue("ProgDir");
				}
				catch
				{
				}

				try
				{
					appKey.DeleteValue("InstallDir");
				}
				catch
				{
				}
				appKey.Close();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Recursively maps the size of each file under the device folder to its bare file name.
		/// </summary>
		private void FillSizeTable(RemoteDevice rapi, IDictionary table, string folder)
		{
			string[] files = rapi.GetFiles(folder, "*.*");
			foreach (string file in files)
			{
				string fullPath = Path.Combine(folder, file);
				FileAttributes attributes = rapi.GetFileAttributes(fullPath);
				if ((attributes & FileAttributes.Directory) == FileAttributes.Directory)
				{
					FillSizeTable(rapi, table, fullPath);
				}
				else
				{
					ulong size = rapi.GetFileSize(fullPath);
					// Files of equal size overwrite each other's entry, so only the last name seen
					// for a size remains.
					table[size] = file;
				}
			}
		}

		/// <summary>
		/// Walks the extracted cabinet folder and sorts files into good and bad by comparing each
		/// file's size with the table from FillSizeTable. A matched size records the device-side
		/// name, and an unmatched one records the local name. Both include the byte count.
		/// </summary>
		private void CheckExtractedFiles(IDictionary sizes, ArrayList badFiles, ArrayList goodFiles, string cabOutputDir)
		{
			string[] files = Directory.GetFiles(cabOutputDir, "*.*");
			foreach (string file in files)
			{
				FileInfo fileInfo = new FileInfo(file);
				if ((fileInfo.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
				{
					CheckExtractedFiles(sizes, badFiles, goodFiles, fileInfo.FullName);
				}
				else
				{
					byte[] header = new byte[4];
					using (FileStream stream = new FileStream(file, FileMode.Open))
					{
						stream.Read(header, 0, 4);
					}

					// Files whose first four bytes read as "MSCE" are skipped. A file shorter than
					// four bytes keeps zero bytes in the header, so it never matches and is
					// checked by size.
					string signature = Encoding.ASCII.GetString(header);
					if (signature != "MSCE")
					{
						if (!sizes.Contains((ulong)fileInfo.Length))
						{
							badFiles.Add(string.Format("{0} ({1} байт)", fileInfo.Name, fileInfo.Length));
						}
						else
						{
							string deviceName = sizes[(ulong)fileInfo.Length] as string;
							goodFiles.Add(string.Format("{0} ({1} байт)", deviceName, fileInfo.Length));
						}
					}
				}
			}
		}

		/// <summary>
		/// Calls ITReboot in the helper library on the device through RemoteDeviceManager.Invoke
		/// with an empty input buffer. Any failure asks the user to reboot by hand, except the one
		/// COM error code tested below.
		/// </summary>
		private void Reboot()
		{
			try
			{
				using (RemoteDeviceManager manager = new RemoteDeviceManager())
				{
					IntPtr result;
					manager.Invoke("\\Windows\\ItsUtils.dll", "ITReboot", new byte[0], out result);
				}
			}
			catch (Exception ex)
			{
				Exception baseException = ex.GetBaseException();
				if (baseException.GetType() == typeof(COMException))
				{
					ExternalException comException = (ExternalException)baseException;
					// GetBaseException gives the innermost exception. The exact type test sends
					// COMException subclasses to the else branch. Only this specific error code is
					// accepted silently.
					if (comException.ErrorCode != -2147014843)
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

		/// <summary>
		/// Async completion callback. It only re-enables the setup button.
		/// </summary>
		private void OnRebootFinished(IAsyncResult result)
		{
			setupButton.Enabled = true;
		}

		/// <summary>
		/// Copies the helper library to the device and returns the device path chosen. The path is
		/// returned even when the copy failed, in which case the error is only logged.
		/// </summary>
		private string CopyItsUtils(RemoteDevice dev)
		{
			string remotePath = "\\Windows\\ItsUtils.dll";
			try
			{
				// When \Windows already holds the library, the copy goes to the device root
				// instead.
				if (dev.DeviceFileExists(remotePath))
				{
					remotePath = "\\ItsUtils.dll";
				}

				string assemblyDir = Path.GetDirectoryName(this.GetType().Assembly.Location);
				string localPath = Path.Combine(assemblyDir, "itsutils.dl_");

				// The local file is extracted from the embedded resource only when it is missing
				// beside the assembly. After writing there is a half-second pause before the
				// device copy.
				if (!File.Exists(localPath))
				{
					Stream resource = this.GetType().Assembly.GetManifestResourceStream("Alnotor.PocketSetup.DeviceFiles.itsutils.dl_");
					byte[] data = new byte[resource.Length];
					resource.Read(data, 0, (int)resource.Length);
					resource.Close();

					using (FileStream stream = new FileStream(localPath, FileMode.Create))
					{
						stream.Write(data, 0, data.Length);
						stream.Close();
					}
					Thread.Sleep(500);
				}

				dev.CopyFileToDevice(localPath, remotePath, true);
			}
			catch (Exception ex)
			{
				Log.Write("CopyItsUtils failed", ex);
			}
			return remotePath;
		}

		/// <summary>
		/// Returns an attribute of the document's "config" root element. A missing file, element or
		/// attribute, or any load error, gives "".
		/// </summary>
		private string GetConfigAttr(string configPath, string attrName)
		{
			if (!File.Exists(configPath))
			{
				return "";
			}

			try
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(configPath);
				XmlElement configElement = doc["config"];
				if (configElement == null)
				{
					return "";
				}

				XmlAttribute attr = configElement.Attributes[attrName];
				if (attr == null)
				{
					return "";
				}
				return attr.Value;
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// An empty or missing value gives defaultValue. bool.Parse accepts "true" or "false" in
		/// any case with surrounding whitespace, so "True" gives true while "1" falls back to the
		/// default.
		/// </summary>
		private bool GetConfigBoolAttr(string configPath, string attrName, bool defaultValue)
		{
			string value = GetConfigAttr(configPath, attrName);
			if (string.IsNullOrEmpty(value))
			{
				return defaultValue;
			}

			try
			{
				return bool.Parse(value);
			}
			catch
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// Reads the "reboot" attribute of the config root element. A missing file, element or
		/// attribute, or an unparsable value, gives false.
		/// </summary>
		private bool NeedReboot(string configPath)
		{
			if (!File.Exists(configPath))
			{
				return false;
			}

			try
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(configPath);
				XmlElement configElement = doc["config"];
				if (configElement == null)
				{
					return false;
				}

				XmlAttribute rebootAttr = configElement.Attributes["reboot"];
				if (rebootAttr == null)
				{
					return false;
				}
				return bool.Parse(rebootAttr.Value);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Applies one XML descriptor: it sets the alternativeFramework field, copies files from
		/// the "files" section, then writes values from the "registry" section. A missing file or a
		/// root not named config does nothing. An unparsable framework value aborts the whole file
		/// with a message.
		/// </summary>
		private void LoadConfigXml(string configPath, RemoteDevice rapi, string remoteAppPath, string localDbPath, string remoteDbPath, ProcessForm form)
		{
			if (!File.Exists(configPath))
			{
				return;
			}

			try
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(configPath);
				XmlElement configElement = doc["config"];
				if (configElement == null)
				{
					return;
				}

				XmlAttribute frameworkAttr = configElement.Attributes["alternativeframework"];
				if (frameworkAttr == null || frameworkAttr.Value == null || frameworkAttr.Value == "")
				{
					alternativeFramework = false;
				}
				else
				{
					alternativeFramework = bool.Parse(frameworkAttr.Value);
				}

				// File-copy errors are logged and shown, but processing still moves on to the
				// registry section.
				try
				{
					XmlElement filesElement = configElement["files"];
					if (filesElement != null)
					{
						CopyConfigFiles(filesElement, rapi, remoteAppPath, localDbPath, remoteDbPath, form);
					}
				}
				catch (Exception ex)
				{
					Log.Write("Ошибка копирования дополнительных файлов", ex);
					MessageBox.Show(string.Format("Ошибка копирования дополнительных файлов: {0}", ex.Message), this.Text);
				}

				XmlElement registryElement = configElement["registry"];
				if (registryElement == null)
				{
					return;
				}

				// The install root is read once for the placeholder substitution. When it is "" or
				// null, no substitution is made.
				string installRoot = GetRemoteAppPath(rapi);

				foreach (XmlElement keyElement in registryElement.SelectNodes("*"))
				{
					// important stays true unless the key has important="false" in any case. Every
					// error is logged, but only errors on important keys are shown. An error stops
					// the rest of that key's values, not the other keys.
					bool important = true;
					try
					{
						XmlAttribute keyAttr = keyElement.Attributes["key"];
						if (keyAttr == null)
						{
							continue;
						}

						string keyPath = keyAttr.Value;
						string rootName;
						string subKeyName;
						// Splits at the first backslash. "HKEY_LOCAL_MACHINE\Software\X" gives
						// root "HKEY_LOCAL_MACHINE" and subkey "Software\X", and a name with no
						// backslash gives an empty subkey. Root names must match exactly, case
						// included.
						int separator = keyPath.IndexOf('\\');
						if (separator == -1)
						{
							rootName = keyPath;
							subKeyName = "";
						}
						else
						{
							rootName = keyPath.Substring(0, separator);
							subKeyName = keyPath.Substring(separator + 1);
						}

						XmlAttribute importantAttr = keyElement.Attributes["important"];
						if (importantAttr != null && importantAttr.Value != null && importantAttr.Value.ToLower() == "false")
						{
							important = false;
						}

						RemoteDevice.DeviceRegistryKey rootKey = null;
						if (rootName == "HKEY_CLASSES_ROOT")
						{
							rootKey = rapi.DeviceRegistryClassesRoot;
						}
						else if (rootName == "HKEY_CURRENT_USER")
						{
							rootKey = rapi.DeviceRegistryCurrentUser;
						}
						else if (rootName == "HKEY_LOCAL_MACHINE")
						{
							rootKey = rapi.DeviceRegistryLocalMachine;
						}
						else if (rootName == "HKEY_USERS")
						{
							rootKey = rapi.DeviceRegistryUsers;
						}
						else
						{
							throw new ApplicationException(string.Format("Неизвестная ветка реестра: '{0}'.", rootName));
						}

						RemoteDevice.DeviceRegistryKey subKey = null;
						try
						{
							// Any exception from CreateSubKey becomes null and is reported below
							// with the full key path.
							subKey = rootKey.CreateSubKey(subKeyName);
						}
						catch
						{
						}

						if (subKey == null)
						{
							throw new ApplicationException(string.Format("Не удалось создать ключ реестра: '{0}'.", keyPath));
						}

						// Each child element is one value. It needs name and value attributes and
						// may have a type attribute.
						foreach (XmlElement valueElement in keyElement.SelectNodes("*"))
						{
							XmlAttribute nameAttr = valueElement.Attributes["name"];
							XmlAttribute valueAttr = valueElement.Attributes["value"];
							if (nameAttr == null)
							{
								throw new ApplicationException("Нет атрибута 'name'.");
							}
							if (valueAttr == null)
							{
								throw new ApplicationException("Нет атрибута 'value'.");
							}

							string valueName = nameAttr.Value;
							string valueText = valueAttr.Value;
							Type valueType = null;
							XmlAttribute typeAttr = valueElement.Attributes["type"];
							object value = null;

							// A type of "hexstring", in any case, makes a byte array. Otherwise
							// the type name is resolved case-insensitively without throwing, and
							// an unknown or absent type means string. For example,
							// type="System.Int32" with value "10" gives int 10.
							if (typeAttr != null && string.Compare(typeAttr.Value, "hexstring", true) == 0)
							{
								value = ConvertHexString(valueText);
							}
							else
							{
								if (typeAttr != null)
								{
									valueType = Type.GetType(typeAttr.Value, false, true);
								}
								if (valueType == null)
								{
									valueType = typeof(string);
								}
								value = Convert.ChangeType(valueText, valueType);
							}

							// In string values the install-root placeholder is replaced, and
							// backticks split the value into a multi-string. For example, "a`b`c"
							// is written as {"a","b","c"}.
							if (value is string)
							{
								string stringValue = value as string;
								if (installRoot != null && installRoot != string.Empty)
								{
									stringValue = stringValue.Replace("{%INSTALL ROOT%}", installRoot);
								}

								if (stringValue.IndexOf("`") > -1)
								{
									string[] multiValue = stringValue.Split(new char[] { '`' });
									subKey.SetValue(valueName, multiValue);
								}
								else
								{
									subKey.SetValue(valueName, stringValue);
								}
							}
							else if (value is int)
							{
								// An int is written through the int overload. Any other type,
								// including byte arrays, is passed as an object.
								subKey.SetValue(valueName, (int)value);
							}
							else
							{
								subKey.SetValue(valueName, value);
							}
						}

						subKey.Dispose();
					}
					catch (Exception ex)
					{
						Log.Write("Ошибка при записи данных в реестр терминала", ex);
						if (important)
						{
							MessageBox.Show(string.Format("Ошибка при записи данных в реестр терминала: {0}", ex.Message), this.Text);
						}
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(string.Format("Ошибка обработки дополнительного конфигурационного файла: {0}", ex.Message), this.Text);
			}
		}

		/// <summary>
		/// Reads the installResources attribute from the common descriptor beside the executable.
		/// installResources is set true whenever the file exists. commonInstallResources is only
		/// ever set true here, when the attribute equals "true" in any case. The server path
		/// visibility is applied whether or not the file exists. Errors are logged only once
		/// logging is initialized.
		/// </summary>
		private void LoadCommonConfigXml()
		{
			try
			{
				string commonConfig = Path.Combine(Application.StartupPath, "MobileSMARTS.exe.xml");
				if (File.Exists(commonConfig))
				{
					XmlDocument doc = new XmlDocument();
					doc.Load(commonConfig);
					XmlAttribute resourcesAttr = doc.DocumentElement.Attributes["installResources"];
					installResources = true;
					if (resourcesAttr != null && string.Compare(resourcesAttr.Value, "true", true) == 0)
					{
						commonInstallResources = true;
					}
				}

				ShowHideServerPath(commonShowServerPath);
			}
			catch (Exception ex)
			{
				if (Log.IsInitialized)
				{
					Log.Write("LoadCommonConfigXml", ex);
				}
			}
		}

		/// <summary>
		/// Applies the common descriptor first, then the per-instance one under localDbPath. For
		/// the same registry value the later file wins, and a missing file is skipped.
		/// alternativeFramework ends up as set by the last file that exists.
		/// </summary>
		private void SetupCommonConfigXml(RemoteDevice rapi, string remoteAppPath, string localDbPath, string remoteDbPath, ProcessForm form)
		{
			string configPath = Path.Combine(Application.StartupPath, "MobileSMARTS.exe.xml");
			LoadConfigXml(configPath, rapi, remoteAppPath, localDbPath, remoteDbPath, form);

			configPath = Path.Combine(localDbPath, "Client Installer\\MobileSMARTS.exe.xml");
			LoadConfigXml(configPath, rapi, remoteAppPath, localDbPath, remoteDbPath, form);
		}

		/// <summary>
		/// Gathers letters and digits, ignoring separators, and turns every two of them into one
		/// byte. For example, "0A-ff 1" gives 0x0A and 0xFF, and the trailing single character is
		/// dropped.
		/// </summary>
		private byte[] ConvertHexString(string hexString)
		{
			List<byte> bytes = new List<byte>();
			string pair = "";

			foreach (char c in hexString)
			{
				if (char.IsDigit(c) || char.IsLetter(c))
				{
					pair += c;
					if (pair.Length == 2)
					{
						bytes.Add(byte.Parse(pair, NumberStyles.HexNumber));
						pair = "";
					}
				}
			}
			return bytes.ToArray();
		}
	}
}
