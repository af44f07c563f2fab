using System;
using System.Collections.Generic;
using System.Devices;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Alnotor.Infrastructure;
using Alnotor.PocketSetup;
using Xunit;

namespace Alnotor.Tests
{
    /// <summary>
    /// 009 PocketSetup: the form runs in this process (under xvfb-run) on a terminal stand-in (a temp
    /// folder named by ALNOTOR_RAPI_DEVICE) and a platform data folder with one installed instance.
    /// </summary>
    public class PocketSetupTests : IDisposable
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        readonly string temp = Path.Combine(Path.GetTempPath(), "p009-" + Guid.NewGuid().ToString("N"));
        readonly string deviceFolder;
        readonly string dataFolder;
        readonly List<string> dialogs = new List<string>();
        readonly HashSet<Form> answered = new HashSet<Form>();
        Func<string, DialogResult> answer = text => DialogResult.Yes;
        readonly Timer dialogTimer = new Timer { Interval = 50 };

        public PocketSetupTests()
        {
            deviceFolder = Path.Combine(temp, "terminal");
            dataFolder = Path.Combine(temp, "data");
            Directory.CreateDirectory(deviceFolder);
            Directory.CreateDirectory(dataFolder);
            System.Environment.SetEnvironmentVariable(RemoteDeviceManager.DeviceFolderVariable, null);
            System.Environment.SetEnvironmentVariable(Warehouse.AndroidDevice.DeviceFolderVariable, null);
            System.Environment.SetEnvironmentVariable(FolderInfo.DataDirVariable, dataFolder);

            // Message boxes are answered as they open, and their texts kept.
            dialogTimer.Tick += (s, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Visible).ToArray())
                {
                    if (!answered.Add(box))
                        continue;
                    string text = (string)box.GetType().GetField("msgbox_text", Private).GetValue(box);
                    dialogs.Add(text);
                    box.DialogResult = answer(text);
                }
            };
            dialogTimer.Start();
        }

        public void Dispose()
        {
            dialogTimer.Dispose();
            System.Environment.SetEnvironmentVariable(RemoteDeviceManager.DeviceFolderVariable, null);
            System.Environment.SetEnvironmentVariable(Warehouse.AndroidDevice.DeviceFolderVariable, null);
            System.Environment.SetEnvironmentVariable(FolderInfo.DataDirVariable, null);
            try { Directory.Delete(temp, true); } catch { }
        }

        static T Get<T>(object form, string field)
        {
            return (T)form.GetType().GetField(field, Private).GetValue(form);
        }

        static object Call(object form, string method, params object[] args)
        {
            try
            {
                return form.GetType().GetMethod(method, Private).Invoke(form, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        static void Tick(MainForm form)
        {
            Call(form, "timer1_Tick", form, EventArgs.Empty);
        }

        MainForm OpenForm(params string[] args)
        {
            var form = new MainForm(args);
            form.Show();
            Get<Timer>(form, "timer1").Enabled = false; // ticks are made by the test
            return form;
        }

        RemoteDevice ConnectTerminal()
        {
            System.Environment.SetEnvironmentVariable(RemoteDeviceManager.DeviceFolderVariable, deviceFolder);
            return new RemoteDevice(deviceFolder);
        }

        /// <summary>An installed instance (registered in the data folder) whose configuration is in its folder.</summary>
        AppInstance InstallInstance()
        {
            string folder = Path.Combine(temp, "instance");
            Directory.CreateDirectory(folder);
            var instance = new AppInstance { Id = Guid.NewGuid().ToString(), AppId = "MobileSMARTS", Name = "Склад 1", Folder = folder };
            instance.SaveSettings(AppInstanceSettings.CreateNewForLocalDB(null));
            new AppsManager().AddInstance(instance);
            Common.Serializer.Serialize(new Warehouse.Environment { OwnerUserName = "Иванов", LastUpdate = new DateTime(2024, 5, 1), Comment = "Склад" }, Path.Combine(folder, "Alnotor.Warehouse.Environment.xml"));
            Common.Serializer.Serialize(new Warehouse.Authorization(), Path.Combine(folder, "Alnotor.Warehouse.Authorization.xml"));
            return instance;
        }

        string ReadDevice(RemoteDevice device, string path)
        {
            return File.ReadAllText(device.GetLocalPath(path));
        }

        [Fact]
        public void NoticesTerminalWhenTheSettingNamesAFolder()
        {
            using (var form = OpenForm())
            {
                Tick(form);
                Assert.True(Get<Panel>(form, "waitPanel").Visible);
                Assert.False(Get<Panel>(form, "mainPanel").Visible);

                ConnectTerminal();
                Tick(form);
                Assert.False(Get<Panel>(form, "waitPanel").Visible);
                Assert.True(Get<Panel>(form, "mainPanel").Visible);

                System.Environment.SetEnvironmentVariable(RemoteDeviceManager.DeviceFolderVariable, null);
                System.Environment.SetEnvironmentVariable(Warehouse.AndroidDevice.DeviceFolderVariable, deviceFolder);
                Tick(form);
                Assert.True(Get<Panel>(form, "androidPanel").Visible);
                Assert.False(Get<Panel>(form, "mainPanel").Visible);
            }
        }

        [Fact]
        public void ShowsAndCopiesTheDeviceCodeFromTheTerminalRegistry()
        {
            RemoteDevice device = ConnectTerminal();
            using (var form = OpenForm())
            {
                Tick(form);
                Assert.StartsWith("Код не получен!", Get<TextBox>(form, "deviceCodeTextBox").Text);
                Assert.False(Get<Button>(form, "copyToBufferButton").Enabled);

                device.DeviceRegistryLocalMachine.CreateSubKey(@"SOFTWARE\Apps\Alnotor MobileSMARTS").SetValue("DeviceId", "0011AABB-42");
                Call(form, "getDeviceCodeButton_Click", form, EventArgs.Empty);
                Assert.Equal("0011AABB-42", Get<TextBox>(form, "deviceCodeTextBox").Text);
                Assert.True(Get<Button>(form, "copyToBufferButton").Enabled);

                Call(form, "copyToBufferButton_Click", form, EventArgs.Empty);
                Assert.Equal("0011AABB-42", Clipboard.GetText());
            }
        }

        [Fact]
        public void InstallsClientConfigPresetAutorunAndRegistryOnTheTerminal()
        {
            AppInstance instance = InstallInstance();
            RemoteDevice device = ConnectTerminal();
            using (var form = OpenForm())
            {
                Tick(form); // the only installed instance is chosen
                Assert.Equal("Иванов", Get<Label>(form, "configAuthorLabel").Text);
                Get<ComboBox>(form, "presetsBox").SelectedItem = "Windows Mobile";

                Call(form, "Setup");
                Assert.Contains("Установка успешно завершена.", dialogs);
            }

            string app = @"\Program Files\Other";
            Assert.True(device.DeviceFileExists(app + @"\MobileSMARTS.exe"));
            string config = ReadDevice(device, app + @"\MobileSMARTS.exe.config");
            Assert.Contains(instance.Id, config);      // applicationId
            Assert.Contains("keyboard", config);      // the preset's scanner section
            Assert.Equal("Windows Mobile", ReadDevice(device, app + @"\MobileSMARTS.preset").Trim());
            Assert.Equal(Path.Combine(app, "MobileSMARTS.exe"), device.DeviceRegistryLocalMachine.OpenSubKey("Init").GetValue("Launch94", null));
            Assert.Equal(0, device.DeviceRegistryCurrentUser.OpenSubKey(@"ControlPanel\Volume").GetValue("Key", null));
            Assert.True(device.DeviceFileExists(app + @"\Documents"));
            Assert.Contains("Иванов", ReadDevice(device, app + @"\Documents\" + instance.Id + @"\Alnotor.Warehouse.Environment.xml"));
            Assert.True(device.DeviceFileExists(app + @"\Documents\" + instance.Id + @"\appInfo.xml"));
            Assert.Contains("start " + app, File.ReadAllText(deviceFolder + ".processes.log"));
        }

        [Fact]
        public void PresetWithRootInstallsTheRebrandedCab()
        {
            foreach (string made in new[] { "Alnotor20Adapted.x86.cab", "install20.Adapted.ini" })
                File.Delete(Path.Combine(Application.StartupPath, made));
            InstallInstance();
            RemoteDevice device = ConnectTerminal();
            using (var form = OpenForm())
            {
                Tick(form);
                Get<ComboBox>(form, "presetsBox").SelectedItem = "Windows CE (Adapted)";
                Call(form, "Setup");
            }

            Assert.True(device.DeviceFileExists(@"\Program Files\Adapted\MobileSMARTS.exe"));
            Assert.False(device.DeviceFileExists(@"\Program Files\Other"));
            var appKey = device.DeviceRegistryLocalMachine.OpenSubKey(@"SOFTWARE\Apps\Alnotor MobileSMARTS");
            Assert.Equal(@"\Program Files\Adapted\MobileSMARTS.exe", appKey.GetValue("Path", null));
            Assert.Contains("landscape", ReadDevice(device, @"\Program Files\Adapted\MobileSMARTS.exe.config"));

            // The new cab's manifest was rewritten through File000 with a 100-byte header.
            Type header = typeof(MainForm).Assembly.GetType("Alnotor.File000+HEADERDATA");
            Assert.Equal(100, Marshal.SizeOf(header));
            string unpacked = Path.Combine(temp, "cab");
            new Microsoft.Deployment.Compression.Cab.CabInfo(Path.Combine(Application.StartupPath, "Alnotor20Adapted.x86.cab")).Unpack(unpacked);
            string manifest = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(Directory.GetFiles(unpacked, "*.000").Single()));
            Assert.StartsWith("MSCE", manifest);
            Assert.Contains(@"\Program Files\Adapted\MobileSMARTS.exe", manifest);
            Assert.DoesNotContain("Other", manifest);
        }

        [Fact]
        public void WithNoConfigurationChosenInstallSaysSoAndWritesNothing()
        {
            RemoteDevice device = ConnectTerminal();
            using (var form = OpenForm())
            {
                Tick(form); // no instance installed: nothing is chosen
                Get<ComboBox>(form, "presetsBox").SelectedItem = "Windows Mobile";
                Assert.True(Get<Button>(form, "setupButton").Enabled);
                string registry = File.ReadAllText(deviceFolder + ".registry.xml");

                answer = text => DialogResult.No;
                Call(form, "Setup");

                Assert.StartsWith("Не выбрана конфигурация клиента ТСД.", dialogs.Single());
                Assert.Empty(Directory.GetFileSystemEntries(deviceFolder));
                Assert.Equal(registry, File.ReadAllText(deviceFolder + ".registry.xml"));
            }
        }

        [Fact]
        public void SetupErrorReachesTheUserAndTheFormStays()
        {
            InstallInstance();
            ConnectTerminal();
            using (var form = OpenForm())
            {
                Tick(form);
                Get<ComboBox>(form, "presetsBox").SelectedItem = "Windows Mobile";
                Get<TextBox>(form, "checkConnectionBox").Text = "0";

                Call(form, "Setup");

                Assert.Equal("Неверное число секунд для проверки соединения.", dialogs.Single());
                Assert.True(Get<Button>(form, "setupButton").Enabled);
                Assert.Empty(Directory.GetFileSystemEntries(deviceFolder));
            }
        }
    }
}
