/*
 * Wraps a zip archive that holds an application template. The constructor reads AppDescription.xml
 * once and keeps it. DefaultSettings, Extract and the install and update methods all reopen the
 * archive at FilePath, so the file has to stay in place. Installing needs an empty target folder.
 * Updating may first copy the folder to a timestamped backup and then extracts over it, keeping an
 * existing settings file. Failures in both are logged and returned as false.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Alnotor.Infrastructure
{
	/// <summary>
	/// A template of an application (.mstmpl): a zip archive of an instance folder, holding at its
	/// root AppDescription.xml and, as the defaults of new instances, settings.xml.
	/// </summary>
	public class AppDescriptionTemplateReference
	{
		public AppDescriptionTemplateReference(string path)
		{
			FilePath = path;
			using (var archive = ZipFile.OpenRead(path))
			{
				// GetEntry matches the full entry name, so the description must sit at the archive
				// root. If it is missing, the constructor throws.
				var entry = archive.GetEntry(AppDescription.FileName);
				if (entry == null)
					throw new FileNotFoundException(string.Format("Шаблон '{0}' не содержит {1}.", path, AppDescription.FileName));
				using (var stream = entry.Open())
					AppDescription = AppDescription.LoadFromStream(stream);
			}
		}

		public string FilePath { get; private set; }

		public AppDescription AppDescription { get; private set; }

		/// <summary>The settings of a new instance: the template's settings.xml, else those of a new local database.</summary>
		public AppInstanceSettings DefaultSettings
		{
			get
			{
				// The archive is reopened on every read. The entry goes to a temporary file
				// because LoadSettings takes a path, and the finally block deletes that file even
				// when loading throws.
				using (var archive = ZipFile.OpenRead(FilePath))
				{
					var entry = archive.GetEntry(AppInstanceSettings.FileName);
					if (entry == null)
						return AppInstanceSettings.CreateNewForLocalDB(AppDescription);
					string temp = Path.GetTempFileName();
					try
					{
						entry.ExtractToFile(temp, true);
						return AppInstanceSettings.LoadSettings(temp);
					}
					finally
					{
						File.Delete(temp);
					}
				}
			}
		}

		/// <summary>Unpacks the template into the instance's folder; false (logged) when it cannot.</summary>
		public bool InstallByTemplate(AppInstance instance, AppInstanceSettings settings, InstallationProcessCallBack progress, out TemplateInstallCallbacks callbacks)
		{
			callbacks = null;
			try
			{
				// A missing folder is allowed, because Extract creates it. A non-empty folder
				// raises IOException, which the catch below turns into a logged false.
				if (Directory.Exists(instance.Folder) && Directory.EnumerateFileSystemEntries(instance.Folder).Any())
					throw new IOException(string.Format("Папка '{0}' не пуста.", instance.Folder));
				Extract(instance.Folder, progress, false);
				// callbacks is set only on success and stays null otherwise.
				callbacks = new TemplateInstallCallbacks(this);
				return true;
			}
			catch (Exception ex)
			{
				Log.Write(string.Format("Не удалось установить шаблон '{0}' в папку '{1}'.", FilePath, instance.Folder), ex);
				return false;
			}
		}

		/// <summary>
		/// Brings the instance's folder to the template: with backup the folder is first copied into
		/// its Backup folder; the instance's settings.xml is kept.
		/// </summary>
		public bool UpdateByTemplate(AppInstance instance, bool backup, bool silent, InstallationProcessCallBack progress, out string message)
		{
			try
			{
				string backupFolder = null;
				if (backup)
				{
					// The backup folder is named from local time to the second. Backups made
					// within the same second share one folder, and their files are overwritten.
					backupFolder = Path.Combine(instance.Folders.BackupPath, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
					// The backup folder itself is skipped, so a BackupPath inside the instance
					// folder is not copied into its own backup.
					CopyFolder(instance.Folder, backupFolder, instance.Folders.BackupPath);
				}
				Extract(instance.Folder, progress, true);
				message = string.Format("Версия {0}.", AppDescription.AppVersion);
				if (backupFolder != null)
					message += string.Format(" Резервная копия: {0}", backupFolder);
				return true;
			}
			catch (Exception ex)
			{
				Log.Write(string.Format("Не удалось обновить базу '{0}' по шаблону '{1}'.", instance.Name, FilePath), ex);
				// On failure, message carries the exception text in place of the version line.
				message = ex.Message;
				return false;
			}
		}

		/// <summary>An instance may join this template when its folder holds the template's application (or it is a remote connection to one).</summary>
		internal bool CheckInstall(AppInstance instance, AppInstanceSettings settings)
		{
			// A remote connection needs only a server address and a remote instance id, and its
			// folder is not checked.
			if (settings != null && settings.RemoteServerMode)
			{
				if (string.IsNullOrEmpty(settings.MSServerAddress) || string.IsNullOrEmpty(settings.ServerAppInstanceId))
				{
					Log.Write(string.Format("Подключение '{0}': не указан сервер или база на сервере.", instance.Name));
					return false;
				}
				return true;
			}
			if (string.IsNullOrEmpty(instance.Folder) || !File.Exists(Path.Combine(instance.Folder, AppDescription.FileName)))
			{
				Log.Write(string.Format("База '{0}': в папке '{1}' нет {2}.", instance.Name, instance.Folder, AppDescription.FileName));
				return false;
			}
			// The folder must hold AppDescription.xml, and the instance's AppId must equal the
			// template's, ignoring case.
			return string.Equals(instance.AppId, AppDescription.AppId, StringComparison.OrdinalIgnoreCase);
		}

		void Extract(string folder, InstallationProcessCallBack progress, bool keepSettings)
		{
			Directory.CreateDirectory(folder);
			string root = Path.GetFullPath(folder);
			using (var archive = ZipFile.OpenRead(FilePath))
			{
				int done = 0;
				int count = archive.Entries.Count;
				foreach (var entry in archive.Entries)
				{
					// Each entry path is combined with the full root and then normalised. An entry
					// that resolves outside the folder, for example through "..", stops extraction
					// with IOException. Entries extracted before it remain.
					string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
					if (!target.StartsWith(root, StringComparison.Ordinal))
						throw new IOException(string.Format("Недопустимый путь в шаблоне: {0}", entry.FullName));
					// Directory entries, whose name ends in "/" or has an empty file part, are
					// only created.
					if (entry.FullName.EndsWith("/") || string.IsNullOrEmpty(entry.Name))
						Directory.CreateDirectory(target);
					else if (!(keepSettings && entry.FullName == AppInstanceSettings.FileName && File.Exists(target)))
					{
						Directory.CreateDirectory(Path.GetDirectoryName(target));
						entry.ExtractToFile(target, true);
					}
					done++;
					// The percentage counts directory entries too. For example, 3 of 8 entries
					// gives 300 / 8 = 37. Math.Max keeps the divisor at least 1.
					if (progress != null)
						progress(done * 100 / Math.Max(count, 1));
				}
			}
		}

		/// <summary>
		/// Copies files recursively and overwrites them. Subfolders are compared by full path to
		/// skip the folder given as skip.
		/// </summary>
		static void CopyFolder(string from, string to, string skip)
		{
			Directory.CreateDirectory(to);
			foreach (string file in Directory.GetFiles(from))
				File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
			foreach (string dir in Directory.GetDirectories(from))
			{
				if (string.Equals(Path.GetFullPath(dir), Path.GetFullPath(skip)))
					continue;
				CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)), skip);
			}
		}

		public override string ToString()
		{
			return AppDescription.GetDisplayString();
		}
	}
}
