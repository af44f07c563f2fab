using System;
using System.IO;
using System.IO.Compression;
using Alnotor.Infrastructure;
using Special.Configuration;
using Xunit;

namespace Alnotor.Tests
{
    /// <summary>The platform's instance list, settings and config files; each test gets its own data folder.</summary>
    [Collection("Platform data folder")]
    public class CoreTests : IDisposable
    {
        readonly string temp = Path.Combine(Path.GetTempPath(), "core-" + Path.GetRandomFileName());

        public CoreTests()
        {
            Directory.CreateDirectory(temp);
            Environment.SetEnvironmentVariable(FolderInfo.DataDirVariable, Path.Combine(temp, "data"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(FolderInfo.DataDirVariable, null);
            Directory.Delete(temp, true);
        }

        AppInstance MakeInstance(string id)
        {
            return Platform.CopyInstance(Path.Combine(temp, id), id);
        }

        [Fact]
        public void RegisteredInstanceIsFoundByIdAndByFolder()
        {
            var instance = MakeInstance("base1");
            new AppsManager().AddInstance(instance);
            MakeInstance("other");

            var instances = new AppsManager().GetAppInstances(true);
            Assert.Equal(instance.Folder, instances.FindById("BASE1").Folder);
            string sub = Path.Combine(instance.Folder, "XlsCsv");
            Assert.Equal("base1", instances.FindByFolder(instance.Folder + "/", false).Id);
            Assert.Equal("base1", instances.FindByFolder(sub, true).Id);
            Assert.Null(instances.FindByFolder(sub, false));
            Assert.Null(instances.FindByFolder(Path.Combine(temp, "other"), true));
            Assert.Equal("base1 (2)", new AppsManager().GenerateUniqueAppInstanceName("base1"));

            new AppsManager().RemoveInstance(instance);
            Assert.Null(new AppsManager().FindById("base1"));
        }

        [Fact]
        public void SettingsAndDescriptionSurviveSaveAndLoad()
        {
            var instance = MakeInstance("srv");
            new AppsManager().AddInstance(instance);
            File.Delete(Path.Combine(instance.Folder, "settings.xml"));
            var settings = instance.GetSettings();
            Assert.True(settings.FolderMode);
            settings.Mode = AppInstanceMode.Server;
            settings.ServerSettings = new AppInstanceServerSettings();
            settings.ServerSettings.DataService.Port = 12345;
            settings.SetValue("ДлинаКодаВесовогоТовара", 7);
            settings.SetValue("ИспользоватьШаблоныВесовогоТовара", true);
            settings.LocalSetValue("startWizard", true);
            instance.SaveSettings(settings);

            var found = new AppsManager().FindById("srv");
            var loaded = found.GetSettings();
            Assert.True(loaded.LocalServerMode && loaded.ServerMode && !loaded.RemoteServerMode);
            Assert.Equal((ushort)12345, loaded.ServerSettings.DataService.Port);
            Assert.Equal(7, loaded.TryGetValue("ДлинаКодаВесовогоТовара", 5));
            Assert.Equal(true, loaded.TryGetValue("ИспользоватьШаблоныВесовогоТовара", false));
            Assert.Equal("21", loaded.TryGetValue("ПрефиксВесовогоТовара", "21"));
            Assert.Equal(true, loaded.LocalGetValue("startWizard"));
            Assert.Equal("http://127.0.0.1:12345/MobileSMARTS/DataStorage.asmx", loaded.GetDataServerAddress());

            var description = found.GetAppDescription();
            Assert.Equal("MobileSMARTS.Warehouse", description.AppId);
            Assert.Equal(new Version(1, 0, 0, 0), description.AppVersion);

            // What the manager service sends (AppsManager.SaveObjectToString) a client reads back.
            var info = AppInstanceInfo.Deserialize(AppsManager.SaveObjectToString(found.CreateAppInstanceInfo(true)));
            Assert.Equal(AppInstanceMode.Server, info.AppMode);
            Assert.Equal(12345, info.DataServerPort);
            Assert.Equal("Склад", info.AppDescription.AppName);
        }

        [Fact]
        public void CustomSettingsReplaceValuesAndFallBackToDefaults()
        {
            var instance = MakeInstance("custom");
            var settings = instance.GetSettings();
            settings.Mode = AppInstanceMode.Server;
            settings.LocalSetValue("startWizard", true);
            instance.SaveSettings(settings);
            File.WriteAllText(instance.Folders.CustomSettingsDefaultsPath,
                "<AppInstanceSettings><Values><Value Name=\"ExchangeType\" Type=\"String\">OneC</Value></Values></AppInstanceSettings>");

            var edited = new AppInstanceSettings();
            edited.SetValue("ExchangeType", "Files");
            AppInstanceSettings.SaveCustomSettings(edited, instance.Folder);
            var loaded = instance.GetSettings();
            Assert.Equal("Files", loaded.GetValue("ExchangeType"));
            Assert.Equal(AppInstanceMode.Server, loaded.Mode);
            Assert.Equal(true, loaded.LocalGetValue("startWizard"));

            AppInstanceSettings.SaveCustomSettings(new AppInstanceSettings(), instance.Folder);
            Assert.Equal("OneC", instance.GetSettings().TryGetValue("ExchangeType", ""));
        }

        [Fact]
        public void TemplateMakesAndUpdatesAnInstance()
        {
            var manager = new AppsManager();
            string source = MakeInstance("tmpl").Folder;
            File.WriteAllText(Path.Combine(source, "data.txt"), "v1");
            ZipFile.CreateFromDirectory(source, Path.Combine(manager.GetTemplatesPath(), "warehouse.mstmpl"));

            var template = Assert.Single(manager.GetAppTemplateList());
            AppInstanceSettings settings;
            var instance = AppInstance.CreateFromTemplate(manager, template, out settings);
            TemplateInstallCallbacks callbacks;
            Assert.True(template.InstallByTemplate(instance, settings, null, out callbacks));
            Assert.Equal("v1", File.ReadAllText(Path.Combine(instance.Folder, "data.txt")));
            Assert.True(AppInstance.InstallByFolder(instance, settings, template));
            Assert.False(template.InstallByTemplate(instance, settings, null, out callbacks));

            settings.Mode = AppInstanceMode.Server;
            instance.SaveSettings(settings);
            File.WriteAllText(Path.Combine(instance.Folder, "data.txt"), "changed");
            string message;
            Assert.True(template.UpdateByTemplate(instance, true, false, null, out message));
            Assert.Equal("v1", File.ReadAllText(Path.Combine(instance.Folder, "data.txt")));
            Assert.True(instance.GetSettings().LocalServerMode);
            string backup = Assert.Single(Directory.GetDirectories(instance.Folders.BackupPath));
            Assert.Equal("changed", File.ReadAllText(Path.Combine(backup, "data.txt")));
        }

        [Fact]
        public void ConfigurationFileSections()
        {
            string file = Path.Combine(temp, "client.config");
            File.WriteAllText(file, "<configuration><appSettings><add key=\"kiosk\" value=\"True\"/><add key=\"autorun\" value=\"x\"/></appSettings>"
                + "<network><add key=\"loginMode\" value=\"combined\"/></network></configuration>");

            var config = new ConfigurationFile(file);
            Assert.Equal("combined", config["network"]["LOGINMODE"]);
            Assert.Equal("", config["keys"]["any"]);
            Assert.True(config.AppSettings.GetBoolean("kiosk", false));
            Assert.False(config.AppSettings.GetBoolean("autorun", true));
            Assert.True(config.AppSettings.GetBoolean("askAboutAutorun", true));

            ConfigurationFile.ConfigurationSettingsSection keys;
            Assert.False(config.Sections.TryGetValue("keys", out keys));
            keys = new ConfigurationFile.ConfigurationSettingsSection("keys");
            keys["F1"] = "help";
            config.Sections.Add(keys.Name, keys);
            config.SaveDocument();

            var reloaded = new ConfigurationFile(file);
            Assert.Equal(3, reloaded.Sections.Count);
            Assert.Equal("help", reloaded["keys"]["F1"]);
        }
    }
}
