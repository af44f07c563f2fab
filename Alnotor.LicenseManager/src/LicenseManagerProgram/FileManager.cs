/*
 * Installs license XML files and reports one result text per license. Each file's text is read or
 * written, the file is checked with LicenseManager.VerifyLicense, and its path and text are passed
 * to Program.Connector.AddLicenseFile. Licensing info is then read back from the same path.
 * AddNewLicenseFile lets the user pick files in a dialog, while AddNewLicense takes one license
 * given as text, as a path, or as both. GetNameForLicense builds the file name used when a license
 * arrives as text for a known device.
 */
using System;
using System.Text;
using System.IO;
using Alnotor.Licensing;
using Alnotor.Licensing.LM;
using System.Windows.Forms;

namespace LicenseManagerProgram
{
	/// <summary>
	/// Класс для работы с файлами лицензии
	/// </summary>
	class FileManager
	{
		/// <summary>
		/// Добавление нового файла лицензии
		/// </summary>
		/// <returns>Новая лицензия</returns>
		public static string[] AddNewLicenseFile()
		{
			// Stays null if the dialog is cancelled, so callers get null rather than an empty
			// array.
			string[] result = null;
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.Filter = "Файлы лицензий (*.xml)|*.xml";
			dialog.Multiselect = true;
			dialog.Title = "Установка файла лицензии";
			if (dialog.ShowDialog() == DialogResult.OK)
			{
				string[] paths = dialog.FileNames;
				if (paths.Length == 0)
				{
					MessageBox.Show("Ошибка! Файл лицензии не выбран.", "",
							MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				// There is one slot per selected file, filled in the order of dialog.FileNames, so
				// result[k] describes the k-th chosen file.
				result = new string[paths.Length];

				// Starts at -1 because it is incremented at the top of each pass, before any
				// continue can skip the increment.
				int i = -1;
				
				foreach (string path in paths)
				{
					i++;
					string content = "";
					using (StreamReader sr = new StreamReader(path, Encoding.UTF8))
					{
						content = sr.ReadToEnd();
					}
					// An empty file gets a message and is never verified or installed.
					if (String.IsNullOrEmpty(content))
					{
						result[i] = string.Format("Файл лицензии {0} пустой", Path.GetFileName(path));
						continue;
					}

					// Verification works on the path; the text read above is used only as the
					// argument to the connector.
					bool valid = LicenseManager.VerifyLicense(path);
					if (!valid)
					{
						result[i] = string.Format("Файл лицензии {0} не относится к Mobile SMARTS или в него были внесены правки руками.", Path.GetFileName(path));
						continue;
					}
					else
					{
						try
						{
							// If installing fails, loading info is skipped. This message carries
							// the whole exception text, while the load failure below uses only
							// ex.Message.
							Program.Connector.AddLicenseFile(path, content, true);
						}
						catch (Exception ex)
						{
							result[i] = string.Format("Файл лицензии {0} не удалось установить. {1}", Path.GetFileName(path), ex);
							continue;
						}
						try
						{
							// On success, the result is the ToString text of the licensing info
							// read back from the installed file.
							var inf = LicenseManager.GetLicensingInfo(path);
							result[i] = inf.ToString();
						}
						catch (Exception ex)
						{
							result[i] = string.Format("Файл лицензии {0} не удалось загрузить. {1}", Path.GetFileName(path), ex.Message);
						}
					}
				}
			}

			return result;
		}
		/// <summary>
		/// Добавление новой лицензии
		/// </summary>
		/// <param name="content">Текст лицензии</param>
		/// <param name="fpath">путь до файла с лицензией</param>
		/// <param name="deviceCode">Код терминала</param>
		public static string AddNewLicense(string content, string fpath, string deviceCode = "")
		{
			string result = "";

			// A license given only as text is written to disk first, because verification and info
			// loading below take a path. With no device code a temp file is used. Otherwise the
			// bare name from GetNameForLicense is used, which resolves against the current
			// directory.
			if (string.IsNullOrEmpty(fpath)) //создание файла во временном каталоге
			{
				if (string.IsNullOrEmpty(deviceCode))
					fpath = Path.GetTempFileName();
				else
				{
					fpath = GetNameForLicense(deviceCode, License.GetNameOfProduct(true));
				}
				using (StreamWriter sw = new StreamWriter(fpath, false, Encoding.UTF8))
				{
					sw.Write(content);
				}
			}

			// If only a path was given, the text is read from that file so the connector always
			// receives the file's contents.
			if (string.IsNullOrEmpty(content))
			{
				using (StreamReader sr = new StreamReader(fpath, Encoding.UTF8))
				{
					content = sr.ReadToEnd();
				}
			}

			{
				// This follows the same verify, install, load order as AddNewLicenseFile, but
				// returns on the first failure.
				bool valid = LicenseManager.VerifyLicense(fpath);
				if (!valid)
				{
					result = string.Format("Файл лицензии {0} не относится к Mobile SMARTS или в него были внесены правки руками.", Path.GetFileName(fpath));
					return result;
				}
				else
				{
					try
					{
						Program.Connector.AddLicenseFile(fpath, content, true);
					}
					catch (Exception ex)
					{
						result = string.Format("Файл лицензии {0} не удалось установить. {1}", Path.GetFileName(fpath), ex);
						return result;
					}
					try
					{
						var inf = LicenseManager.GetLicensingInfo(fpath);
						result = inf.ToString();
					}
					catch (Exception ex)
					{
						result = string.Format("Файл лицензии {0} не удалось загрузить. {1}", Path.GetFileName(fpath), ex.Message);
					}
				}
			}

			return result;
		}
		/// <summary>
		/// генерирует имя для файла лицензии на основании ID терминала и имени программы
		/// </summary>
		public static string GetNameForLicense(string terminalId, string productName)
		{
			// Example: product "App X" and terminal "ABC" give "license_App X-ABC.xml" before
			// CleanForFileName; the space then becomes an underscore.
			string result = "license_";
			result += productName + "-";

			// Only the first 40 characters of a longer terminal id are kept, so a 50-character id
			// loses its last 10.
			if (terminalId.Length > 40)
				result += terminalId.Substring(0, 40);
			else
				result += terminalId;

			result += ".xml";

			return result.CleanForFileName().Replace(" ","_");
		}
	}
}
