/*
 * Drives the non-WPF classes behind the database manager's windows against a fresh temp folder for
 * each test. The constructor points FolderInfo.DataDirVariable at temp/data, so the instance list,
 * templates and settings that AppsManager, AppInstance and CheckUpdate use are read and written
 * there, and Dispose clears the variable again. That variable is process-wide, which is why the
 * class shares an xUnit collection with the other test classes that set it, so none of them run in
 * parallel. Instances are copied from the platform sample with Platform.CopyInstance and
 * registered through AppsManager only where a test needs that.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Devices;
using Alnotor.Infrastructure;
using Alnotor.Warehouse;
using Xunit;

namespace Alnotor.Tests
{
    /// <summary>
    /// 001, the database manager (WPF, not run here): the non-WPF classes its jobs call, as its
    /// handlers call them. Each test gets its own platform data folder.
    /// </summary>
    [Collection("Platform data folder")]
    public class DatabaseManagerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, and the random name gives each one a
        /// folder of its own.
        /// </summary>
        readonly string temp = Path.Combine(Path.GetTempPath(), "p001-" + Path.GetRandomFileName());

        public DatabaseManagerTests()
        {
            Directory.CreateDirectory(temp);
            System.Environment.SetEnvironmentVariable(FolderInfo.DataDirVariable, Path.Combine(temp, "data"));
        }

        public void Dispose()
        {
            System.Environment.SetEnvironmentVariable(FolderInfo.DataDirVariable, null);
            // Any failure to delete is swallowed, so cleanup never fails a test that has already
            // passed.
            try { Directory.Delete(temp, true); } catch { }
        }

        AppInstance MakeInstance(string name)
        {
            // Copies the sample into temp/name without registering it, passing a new Guid string
            // so that no two copies share that value.
            return Platform.CopyInstance(Path.Combine(temp, name), Guid.NewGuid().ToString(), name);
        }

        /// <summary>MainWindow's list, AddNewWindow and "Удалить": an instance registered is found by its id and folder, and is gone once removed.</summary>
        [Fact]
        public void RegisteredInstanceIsFoundByIdAndByFolder()
        {
            var instance = Platform.CopyInstance(Path.Combine(temp, "base1"), "base1");
            new AppsManager().AddInstance(instance);
            MakeInstance("other");

            var instances = new AppsManager().GetAppInstances(true);
            // The lookup finds "base1" under the upper-case "BASE1", so ids are matched without
            // regard to case.
            Assert.Equal(instance.Folder, instances.FindById("BASE1").Folder);
            string sub = Path.Combine(instance.Folder, "XlsCsv");
            // A trailing separator still matches the instance's own folder.
            Assert.Equal("base1", instances.FindByFolder(instance.Folder + "/", false).Id);
            // A subfolder of the instance is matched only when the second argument is true, as the
            // next assert shows.
            Assert.Equal("base1", instances.FindByFolder(sub, true).Id);
            Assert.Null(instances.FindByFolder(sub, false));
            // "other" was copied but never registered, so it is not found even with subfolders
            // allowed.
            Assert.Null(instances.FindByFolder(Path.Combine(temp, "other"), true));
            // "base1" is taken, so the generated name gets " (2)" appended.
            Assert.Equal("base1 (2)", new AppsManager().GenerateUniqueAppInstanceName("base1"));

            new AppsManager().RemoveInstance(instance);
            // A fresh AppsManager no longer finds the id, so the removal was stored and not just
            // held in memory.
            Assert.Null(new AppsManager().FindById("base1"));
        }

        /// <summary>AddNewWindow from a template, then UpdateDBWindow: the template's files replace the instance's, which are kept in a backup.</summary>
        [Fact]
        public void TemplateMakesAndUpdatesAnInstance()
        {
            var manager = new AppsManager();
            string source = MakeInstance("tmpl").Folder;
            File.WriteAllText(Path.Combine(source, "data.txt"), "v1");
            // Zipping an instance folder into the templates path as a .mstmpl file is enough for
            // the template list to show it, and the list holds only this one.
            ZipFile.CreateFromDirectory(source, Path.Combine(manager.GetTemplatesPath(), "warehouse.mstmpl"));

            var template = Assert.Single(manager.GetAppTemplateList());
            AppInstanceSettings settings;
            var instance = AppInstance.CreateFromTemplate(manager, template, out settings);
            TemplateInstallCallbacks callbacks;
            Assert.True(template.InstallByTemplate(instance, settings, null, out callbacks));
            Assert.Equal("v1", File.ReadAllText(Path.Combine(instance.Folder, "data.txt")));
            // A second install into the same instance is refused.
            Assert.False(template.InstallByTemplate(instance, settings, null, out callbacks));

            settings.Mode = AppInstanceMode.Server;
            // Server mode is saved before the update so the assert that follows can show that the
            // update keeps the instance's settings.
            instance.SaveSettings(settings);
            File.WriteAllText(Path.Combine(instance.Folder, "data.txt"), "changed");
            string message;
            Assert.True(template.UpdateByTemplate(instance, true, false, null, out message));
            Assert.Equal("v1", File.ReadAllText(Path.Combine(instance.Folder, "data.txt")));
            Assert.True(instance.GetSettings().LocalServerMode);
            // Exactly one backup folder exists, and it holds the instance's file as it was before
            // the update ("changed"), while the instance now has the template's "v1" again.
            string backup = Assert.Single(Directory.GetDirectories(instance.Folders.BackupPath));
            Assert.Equal("changed", File.ReadAllText(Path.Combine(backup, "data.txt")));
        }

        /// <summary>AddNewWindow.FinishCreating: a folder or a remote connection joins the installed template of its application only by the template's rules.</summary>
        [Fact]
        public void TemplateAdmitsFoldersOfItsApplicationAndCompleteConnections()
        {
            var manager = new AppsManager();
            ZipFile.CreateFromDirectory(MakeInstance("tmpl").Folder, Path.Combine(manager.GetTemplatesPath(), "warehouse.mstmpl"));
            var template = Assert.Single(manager.GetAppTemplateList());

            var folder = MakeInstance("base");
            // The copied folder carries the template's application id, so it is admitted; the same
            // folder under another AppId is not.
            Assert.True(AppInstance.InstallByFolder(folder, folder.GetSettings(), template));
            folder.AppId = "Other.App";
            Assert.False(AppInstance.InstallByFolder(folder, folder.GetSettings(), template));
            var empty = new AppInstance { Id = "e", Name = "empty", AppId = "MobileSMARTS.Warehouse", Folder = Path.Combine(temp, "none") };
            // A folder that does not exist is refused even with settings built from the template's
            // own description.
            Assert.False(AppInstance.InstallByFolder(empty, AppInstanceSettings.CreateNewForLocalDB(template.AppDescription), template));

            var remote = AppInstanceSettings.CreateNewForRemoteConnection();
            // Remote settings without a server address and a server instance id are refused; once
            // both are set they are accepted.
            Assert.False(AppInstance.InstallByRemoteConnection(empty, remote, template));
            remote.MSServerAddress = "127.0.0.1:18100";
            remote.ServerAppInstanceId = "base1";
            Assert.True(AppInstance.InstallByRemoteConnection(empty, remote, template));
        }

        /// <summary>MainWindow.Window_Loaded: an update is offered only when the description the setting points at names a newer platform.</summary>
        [Fact]
        public void PlatformUpdateIsOfferedOnlyForANewerVersion()
        {
            // With no description address given, no update is offered.
            Assert.Null(CheckUpdate.IsPlatformUpdateAvaible());

            string file = Path.Combine(temp, "update.xml");
            string format = "<SoftwareVersionDescription><Version>{0}</Version><FilePath>http://127.0.0.1/MobileSMARTS.msi</FilePath><Description>Новое</Description></SoftwareVersionDescription>";
            // Version 99.1 stands above the installed platform version, so this description is
            // offered.
            File.WriteAllText(file, string.Format(format, "99.1"));
            var update = CheckUpdate.IsPlatformUpdateAvaible(new Uri(file).AbsoluteUri);
            Assert.Equal("http://127.0.0.1/MobileSMARTS.msi", update.FilePath);
            Assert.Equal("Новое", update.Description);

            // A description naming exactly the installed version gives null, so an equal version
            // does not count as newer.
            File.WriteAllText(file, string.Format(format, PlatformComponents.GetMsiPlatformVersion()));
            Assert.Null(CheckUpdate.IsPlatformUpdateAvaible(new Uri(file).AbsoluteUri));
        }

        /// <summary>MainWindow.OpenLicManager_Click: the licence manager of the platform folder starts for the selected instance.</summary>
        [Fact]
        public void LicenceManagerStartsForTheInstance()
        {
            var instance = MakeInstance("lic");
            new AppsManager().AddInstance(instance);

            Assert.True(PlatformComponents.RunLicenseManager(instance));
            int pid = 0;
            // Polls every 100 ms, up to 50 times (about 5 s), for a process whose command line
            // names both the licence manager and this instance's id.
            for (int i = 0; i < 50 && pid == 0; i++)
            {
                Thread.Sleep(100);
                pid = FindProcess("Alnotor.LicenseManager.exe", instance.Id);
            }
            Assert.NotEqual(0, pid);
            // The process is killed so it does not outlive the test; a failure, such as the
            // process having already exited, is ignored.
            try { Process.GetProcessById(pid).Kill(); } catch { }
        }

        /// <summary>
        /// MainWindow.UploadBase_Click: the selected instance's base goes onto the connected terminal
        /// (the Windows CE stand-in, a folder named by ALNOTOR_RAPI_DEVICE) through the platform's
        /// synchronizer; with no terminal the upload fails with its reason.
        /// </summary>
        [Fact]
        public void UploadBasePutsTheInstanceOnTheTerminal()
        {
            var instance = MakeInstance("upload");
            new AppsManager().AddInstance(instance);
            // The environment file with id "env1" is put in the instance folder so its arrival on
            // the terminal can be checked afterwards.
            File.WriteAllText(Path.Combine(instance.Folder, StorageConnector.EnvironmentFileName), StorageConnector.Serializer.Serialize(new Alnotor.Warehouse.Environment { Id = "env1" }));
            string terminal = Path.Combine(temp, "terminal");
            string client = Path.Combine(terminal, "Program Files", "MobileSMARTS");
            // The terminal folder imitates the device's file system: the client executable and its
            // config sit where the registry value written below says the client is installed.
            Directory.CreateDirectory(client);
            File.WriteAllText(Path.Combine(client, "MobileSMARTS.exe"), "");
            File.WriteAllText(Path.Combine(client, "MobileSMARTS.exe.config"), "<configuration><appSettings /></configuration>");
            var device = new RemoteDevice(terminal);
            // The install folder is a device path starting at the terminal's root, written into
            // the device registry through the stub key.
            device.DeviceRegistryLocalMachine.CreateSubKey(@"SOFTWARE\Apps\Alnotor MobileSMARTS").SetValue("InstallDir", @"\Program Files\MobileSMARTS");
            var connector = new StorageConnector();
            connector.SelectCurrentApp(instance.Id);

            // With the variable cleared no terminal is connected, so the upload must throw with
            // the connection message.
            System.Environment.SetEnvironmentVariable(RemoteDeviceManager.DeviceFolderVariable, null);
            var error = Assert.ThrowsAny<Exception>(() => connector.UploadBase());
            Assert.Contains("Не удалось установить соединение с терминалом", error.Message);

            System.Environment.SetEnvironmentVariable(RemoteDeviceManager.DeviceFolderVariable, terminal);
            try
            {
                connector.UploadBase();
            }
            finally
            {
                // Clearing the variable in finally keeps the terminal from leaking into other
                // tests even when the upload throws.
                System.Environment.SetEnvironmentVariable(RemoteDeviceManager.DeviceFolderVariable, null);
            }
            // The base lands under the client's Documents folder, in a folder named by the
            // instance id.
            string db = Path.Combine(client, "Documents", instance.Id);
            Assert.Contains("env1", File.ReadAllText(Path.Combine(db, StorageConnector.EnvironmentFileName)));
            Assert.Contains(instance.Id, File.ReadAllText(Path.Combine(db, "appInfo.xml")));
        }

        /// <summary>The process whose command line holds both texts (0 when there is none).</summary>
        static int FindProcess(string exe, string text)
        {
            // Reads the Linux /proc tree, so this helper works only where that file system exists.
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                // Only entries named by a number are processes; the rest of /proc is skipped.
                if (!int.TryParse(Path.GetFileName(dir), out pid))
                    continue;
                try
                {
                    // cmdline holds the arguments separated by NUL characters, and Contains still
                    // finds each text inside one argument.
                    string cmd = File.ReadAllText(Path.Combine(dir, "cmdline"));
                    if (cmd.Contains(exe) && cmd.Contains(text))
                        return pid;
                }
                catch { }
            }
            return 0;
        }
    }
}
