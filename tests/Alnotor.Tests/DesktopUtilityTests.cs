/*
 * Exercises the desktop utility's classes that need no WPF against a temp folder per test. The
 * constructor redirects FolderInfo.DataDirVariable to temp/data, and Dispose restores it along
 * with XDG_CONFIG_HOME, whose value from before the test is kept in configHome. The tests go
 * through the same paths as the utility's jobs: the 1C base lists, the settings editor's rows, the
 * device and message files in an instance's storage, and the product catalogue settings written
 * back as the environment's product schema. Separate StorageConnector objects for writing and for
 * reading back show that values go through the stored files.
 */
using System;
using System.IO;
using System.Linq;
using Alnotor.Common;
using Alnotor.Infrastructure;
using Alnotor.MobileSMARTS.Desktop;
using Alnotor.MobileSMARTS.Desktop.ViewModels;
using Alnotor.Warehouse;
using Xunit;

namespace Alnotor.Tests
{
    /// <summary>002, the desktop utility: the classes its jobs call that need no WPF.</summary>
    [Collection("Platform data folder")]
    public class DesktopUtilityTests : IDisposable
    {
        readonly string temp = Path.Combine(Path.GetTempPath(), "desktop-" + Path.GetRandomFileName());
        /// <summary>
        /// Kept so that Dispose can restore the variable that the 1C test overrides.
        /// </summary>
        readonly string configHome = System.Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public DesktopUtilityTests()
        {
            Directory.CreateDirectory(temp);
            System.Environment.SetEnvironmentVariable(FolderInfo.DataDirVariable, Path.Combine(temp, "data"));
        }

        public void Dispose()
        {
            System.Environment.SetEnvironmentVariable(FolderInfo.DataDirVariable, null);
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
            // Unlike the manager tests, a failure to delete here is not caught and fails the test.
            Directory.Delete(temp, true);
        }

        /// <summary>A registered instance (the sample one) in the temp folder.</summary>
        AppInstance MakeInstance()
        {
            // Unlike the other classes' helper, this one also registers the copy, so a
            // StorageConnector can select it by id.
            var instance = Platform.CopyInstance(Path.Combine(temp, "base"), "desk");
            new AppsManager().AddInstance(instance);
            return instance;
        }

        /// <summary>
        /// Each call builds a new connector, so a second one reads only what the first has stored.
        /// </summary>
        static StorageConnector Connect(AppInstance instance)
        {
            var connector = new StorageConnector();
            connector.SelectCurrentApp(instance.Id);
            return connector;
        }

        static void WriteBasesList(string appData, string relative, string text)
        {
            // The same path the utility builds (with backslashes), whether or not Mono maps them.
            string path = Path.Combine(appData, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Also creates the nested folders, which the path needs when backslashes are mapped to
            // separators; without that mapping the file lands directly in appData under a name
            // that holds the backslashes.
            Directory.CreateDirectory(Path.Combine(appData, Path.GetDirectoryName(relative.Replace('\\', '/'))));
            File.WriteAllText(path, text);
        }

        [Fact]
        public void OneCBasesAreReadFromBothIbasesLists()
        {
            // On Unix, ApplicationData is resolved from XDG_CONFIG_HOME, so pointing it into temp
            // keeps the real user's 1C lists out of the test, as the next assert checks.
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(temp, "config"));
            string appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            Assert.StartsWith(temp, appData);
            // The list in the 1Cv81 folder has no Version line, and its base is reported as 8.1.
            WriteBasesList(appData, "1C\\1Cv81\\ibases.v8i", "[Старая]\r\nConnect=File=\"C:\\Bases\\Old\";\r\n");
            WriteBasesList(appData, "1C\\1CEStart\\ibases.v8i",
                "[Розница]\r\nConnect=File=\"C:\\Bases\\Roznica\";\r\nID=1\r\nVersion=8.3.10\r\n" +
                "[УТ на сервере]\r\nConnect=Srvr=\"srv1\";Ref=\"ut11\";\r\n");

            var bases = OneCBase.GetInstalledBases(true);
            Assert.Equal(new[] { "Старая", "Розница", "УТ на сервере" }, bases.Select(b => b.Name));
            // The second base takes its version from its Version line; the server base has none
            // and gets "8.2/8.3".
            Assert.Equal(new[] { "8.1", "8.3.10", "8.2/8.3" }, bases.Select(b => b.OneCVersion));
            Assert.Equal(new[] { "C:\\Bases\\Old", "C:\\Bases\\Roznica", "srv1\\ut11" }, bases.Select(b => b.ConnectionString));
            Assert.Equal(new[] { false, false, true }, bases.Select(b => b.IsServer));
            // The connected base is found again by its path (what Open1C and the base dialog match on).
            Assert.Equal(bases[1], new OneCBase("", "File=\"C:\\Bases\\Roznica\";"));

            // With false, one of the three bases is left out, giving 2.
            Assert.Equal(2, OneCBase.GetInstalledBases(false).Count);
        }

        [Fact]
        public void SettingsEditorValuesAreCheckedByTypeAndSaved()
        {
            var instance = MakeInstance();
            var settings = instance.GetSettings();
            settings.SetValue("ПортСервера", 10501);
            settings.SetValue("ВесовойТовар", true);
            settings.SetValue("Склад", "Основной");
            instance.SaveSettings(settings);

            // What SettingsEditor.ReloadSettings and Save do with the rows.
            var items = instance.GetSettings().Values.Select(v => new SettingsItem(v)).ToList();
            var port = items.Single(i => i.Name == "ПортСервера");
            // Each row's type follows the stored value's type: the int becomes IntType and the
            // bool BoolType.
            Assert.Equal(SettingsItemType.IntType, port.ItemType);
            Assert.Equal(SettingsItemType.BoolType, items.Single(i => i.Name == "ВесовойТовар").ItemType);
            Assert.False(port.Dirty);

            port.Value = "порт";
            Assert.True(port.Dirty);
            // The error text comes from the row's indexer for "Value", and while the text is
            // invalid the row gives no node, so an invalid row never reaches the saved list.
            Assert.Equal("Значение не является целым числом", port["Value"]);
            Assert.Null(port.SettingsValueNode);

            port.Value = "10600";
            port.Name = "ПортДанных";
            items.RemoveAll(i => i.Name == "ВесовойТовар");
            // "3,5" with DoubleType raises no error, and it is saved as 3.5, so a comma is
            // accepted as the decimal point.
            var added = new SettingsItem { Value = "3,5" };
            added.ItemType = SettingsItemType.DoubleType;
            items.Add(added);
            Assert.Null(added["Value"]);
            var nodes = items.Select(i => i.SettingsValueNode).ToList();
            Assert.DoesNotContain(null, nodes);
            settings = instance.GetSettings();
            // SetValues replaces the settings' values with exactly these nodes, which is how the
            // removed row disappears from the saved file.
            settings.SetValues(nodes);
            AppInstanceSettings.SaveCustomSettings(settings, instance.Folder);
            // Clearing resets each row's dirty flag after the save.
            items.ForEach(i => i.Clearing());
            Assert.False(port.Dirty);

            var saved = instance.GetSettings();
            // Renamed, removed, added and untouched rows: settings.xml holds exactly the rows.
            Assert.Equal(new object[] { 10600, "Основной", 3.5 }, saved.Values.Select(v => v.Value));
            // The renamed row keeps its place, the removed one is gone, and the added row comes
            // last under whatever name it was given.
            Assert.Equal(new[] { "ПортДанных", "Склад", added.Name }, saved.Values.Select(v => v.Name));
        }

        [Fact]
        public void DevicesAreMonitoredAndMessagedThroughTheStorage()
        {
            var instance = MakeInstance();
            var connector = Connect(instance);
            var env = new Alnotor.Warehouse.Environment();
            env.Warehouses.Add(new Alnotor.Warehouse.Warehouse { Id = "w1", Name = "Основной склад" });
            connector.SetEnvironment(env);
            var auth = new Authorization();
            auth.Users.Add(new User { Id = "u1", Name = "Иванов" });
            // The authorization and device lists are written straight into the storage's data
            // folder with the storage's own serializer, as the server would leave them.
            File.WriteAllText(Path.Combine(connector.DataFolder, StorageConnector.AuthorizationFileName), StorageConnector.Serializer.Serialize(auth));
            var devices = new DeviceInfoCollection();
            devices.Add(new DeviceInfo { DeviceId = "tsd-1", UserId = "u1", WarehouseId = "w1", BatteryStatus = "80", LastInfoTime = new DateTime(2026, 12, 1, 10, 0, 0) });
            File.WriteAllText(Path.Combine(connector.DataFolder, StorageConnector.DevicesFileName), StorageConnector.Serializer.Serialize(devices));

            // What DeviceManagementForm shows: devices, their user and warehouse by id.
            var reader = Connect(instance);
            var device = reader.GetDevices().Single();
            // The device's last info time survives the round trip through the file unchanged.
            Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), device.LastInfoTime);
            Assert.Equal("Иванов", reader.GetUsers().FindById(device.UserId).Name);
            Assert.Equal("Основной склад", reader.GetEnvironment().Warehouses.FindById(device.WarehouseId).Name);

            // A message with a user id goes to that user; an empty id addresses everyone, and each
            // message is stored as its own file under Messages.
            reader.SendMessage("Зайдите на склад", "", device.UserId);
            reader.SendMessage("Всем", "", "");
            var messages = Directory.GetFiles(Path.Combine(connector.DataFolder, "Messages"))
                .Select(f => (DeviceMessage)StorageConnector.Serializer.Deserialize(File.ReadAllText(f))).ToList();
            Assert.Equal("u1", messages.Single(m => m.Text == "Зайдите на склад").UserId);
            Assert.Equal("", messages.Single(m => m.Text == "Всем").UserId);
        }

        [Fact]
        public void ProductCatalogueSettingsKeepTheirRulesAndAreStored()
        {
            var settings = new ProductsSettingsObj();
            settings.DeviceMode = true;
            // The last storage place cannot be cleared: the server takes over.
            settings.DeviceMode = false;
            Assert.True(settings.ServerMode);
            // With only one storage place left there is no search priority to choose, shown by -1;
            // once both places are on, the index can be set to 1.
            Assert.Equal(-1, settings.SearchPriorityIndex);
            settings.DeviceMode = true;
            settings.SearchPriorityIndex = 1;
            Assert.Equal(1, settings.SearchPriorityIndex);

            settings.MaxUpdateSize = 0;
            settings.ProductUpdatesAvaible = true;
            // Switching updates on raises a size of 0 to 1, so 1 is the least size allowed with
            // updates on.
            Assert.Equal(1, settings.MaxUpdateSize);
            // A size above BookSizeForUpdate is rejected with an exception.
            Assert.Throws<Exception>(() => settings.MaxUpdateSize = settings.BookSizeForUpdate + 1);
            Assert.Equal("21 KKKKK XX.XXX Y", settings.WeightBarcodeExample);
            // Prefix, code and check digit leave 13 - 2 - 5 - 1 = 5 digits for the weight.
            Assert.Throws<Exception>(() => settings.WeightAfterComma = 6);
            // The rejected value leaves the earlier 3 digits after the comma in place.
            Assert.Equal(3, settings.WeightAfterComma);
            settings.WeightProductCodeLen = 9;
            // A code of 9 digits leaves 13 - 2 - 9 - 1 = 1 digit for the weight, fewer than the 3
            // after the comma, so no valid barcode example exists.
            Assert.Equal("неверный ШК", settings.WeightBarcodeExample);

            // SaveSettingsObject writes the schema through the storage of the instance.
            var instance = MakeInstance();
            var connector = Connect(instance);
            var schema = connector.GetEnvironment().ProductSchema;
            schema.ServerSide = settings.ServerMode;
            schema.ServerSearchPriority = settings.SearchPriorityIndex == 1;
            // MaxUpdateSize counts megabytes and the schema counts bytes: 1 * 1048576 = 1048576.
            schema.UpdateMaxSize = (int)(settings.MaxUpdateSize * 1048576);
            connector.SetProductSchema(schema);
            var stored = Connect(instance).GetEnvironment().ProductSchema;
            // DeviceSide was not set here, so it comes from the instance's schema as loaded; the
            // other two flags come from the settings above.
            Assert.True(stored.DeviceSide && stored.ServerSide && stored.ServerSearchPriority);
            Assert.Equal(1048576, stored.UpdateMaxSize);
            // After the single SetProductSchema call the stored environment version is 1.
            Assert.Equal(1, connector.GetEnvironmentVersion());
        }
    }
}
