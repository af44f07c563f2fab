/*
 * Plays the PocketSetup window end to end by running the built driver under mono as a separate
 * process with a script of steps. Environment variables point the driver at a per-test terminal
 * folder, an optional Android device folder and a private platform data folder. Each test reads
 * the driver's "key: value" output lines, then checks the files and registry values left on the
 * terminal through RemoteDevice. The terminal's registry and process log are sibling files named
 * terminal + ".registry.xml" and terminal + ".processes.log". Every test gets its own temp root,
 * but DriverDir is shared: some tests copy a config template into it or delete generated cab files
 * there.
 */
using System;
using System.Diagnostics;
using System.Devices;
using System.IO;
using System.Linq;
using System.Text;
using Alnotor.Infrastructure;
using Xunit;

namespace Alnotor.Tests
{
    /// <summary>
    /// 009 PocketSetup: its window is played by tests/PocketSetupDriver (a process of its own, under
    /// xvfb-run) on a terminal stand-in (a temp folder named by ALNOTOR_RAPI_DEVICE) and a platform
    /// data folder of its own; the terminal's folder and registry file are read back here.
    /// </summary>
    public class PocketSetupTests : IDisposable
    {
        /// <summary>
        /// Folder of the built driver. The driver's own executable and config template live here,
        /// and so do the cab and ini files setup generates, so tests that touch it share its state.
        /// </summary>
        static readonly string DriverDir = Path.Combine(Platform.Root, "tests", "PocketSetupDriver", "bin");

        /// <summary>
        /// Unique root for this test instance: the "N" format gives 32 hex digits without dashes.
        /// The terminal, the instance folders and the driver's data folder are all created under
        /// it.
        /// </summary>
        readonly string temp = Path.Combine(Path.GetTempPath(), "p009-" + Guid.NewGuid().ToString("N"));
        readonly string terminal;
        readonly RemoteDevice device;

        public PocketSetupTests()
        {
            terminal = Path.Combine(temp, "terminal");
            Directory.CreateDirectory(terminal);
            // The device is opened only after the folder exists. Registry and file assertions go
            // through it, reading what the driver wrote.
            device = new RemoteDevice(terminal);
        }

        public void Dispose()
        {
            // Any delete failure is swallowed, so cleanup can never fail a test whose assertions
            // passed.
            try { Directory.Delete(temp, true); } catch { }
        }

        /// <summary>Runs the driver's steps; the terminal is connected unless told otherwise.</summary>
        string Drive(string steps, bool connected = true, string android = null)
        {
            // Steps are appended to the command line as given. Callers quote any step that
            // contains spaces, such as "preset=Windows Mobile", so it stays one argument.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(DriverDir, "PocketSetupDriver.exe") + "\" " + steps)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // Both device variables are removed first, so the driver never inherits them from the
            // test runner. Only the values set just below reach it.
            info.EnvironmentVariables.Remove(RemoteDeviceManager.DeviceFolderVariable);
            info.EnvironmentVariables.Remove(Warehouse.AndroidDevice.DeviceFolderVariable);
            // With connected false the Windows device variable stays unset, and the driver sees no
            // terminal, which shows as "panel: wait".
            if (connected)
                info.EnvironmentVariables[RemoteDeviceManager.DeviceFolderVariable] = terminal;
            if (android != null)
                info.EnvironmentVariables[Warehouse.AndroidDevice.DeviceFolderVariable] = android;
            // A private data folder keeps the instances the driver registers from mixing with
            // other runs. MONO_IOMAP=all lets Mono resolve backslash and case differences in
            // paths.
            info.EnvironmentVariables["ALNOTOR_DATA_DIR"] = Path.Combine(temp, "data");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(info))
            {
                // Stderr is drained asynchronously while stdout is read to the end. Reading both
                // synchronously could deadlock once the child fills the stderr pipe.
                var error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                // The driver gets two minutes. A non-zero exit fails the test with both output
                // streams in the message.
                Assert.True(p.WaitForExit(120000), "driver did not end");
                Assert.True(p.ExitCode == 0, output + error.Result);
                return output;
            }
        }

        string Instance
        {
            // Quoted step "instance=<temp>/instance" that opens the instance kept under this
            // test's temp root. The quotes keep a path with spaces as one argument.
            get { return "\"instance=" + Path.Combine(temp, "instance") + "\""; }
        }

        static string InstanceId(string output)
        {
            // Single throws unless exactly one "instance: " line was printed. Substring(10) drops
            // that ten-character prefix, and Trim removes a trailing "\r".
            return output.Split('\n').Single(l => l.StartsWith("instance: ")).Substring(10).Trim();
        }

        string ReadDevice(string path)
        {
            // Maps a device path such as \Program Files\Other\x into the terminal folder. Because
            // the path starts with a separator, plain concatenation is enough.
            return File.ReadAllText(terminal + path.Replace('\\', Path.DirectorySeparatorChar));
        }

        [Fact]
        public void SaysNoTerminalUntilTheSettingNamesOne()
        {
            // One tick per run shows which panel is up: none connected, a Windows terminal, or
            // only an Android device.
            Assert.Contains("panel: wait", Drive("tick", connected: false));
            Assert.Contains("panel: main", Drive("tick"));
            Assert.Contains("panel: android", Drive("tick", connected: false, android: terminal));

            // An Android terminal, then a Windows one plugged in: the next tick sets the Windows one up.
            string android = Path.Combine(temp, "android");
            Directory.CreateDirectory(android);
            // The Windows terminal's folder is removed, so only the Android device is seen until
            // the connect step.
            Directory.Delete(terminal, true);
            // Only the panel lines are kept. The last one, after the second tick, must be main.
            string[] panels = Drive("tick connect tick", android: android).Split('\n').Where(l => l.StartsWith("panel: ")).ToArray();
            Assert.Equal(new[] { "panel: android", "panel: android", "panel: main" }, panels);
        }

        [Fact]
        public void ShowsAndCopiesTheDeviceCodeFromTheTerminalRegistry()
        {
            // The terminal registry has no device id yet, so the code shown is the not-received
            // text, and nothing is reported as copied.
            string output = Drive("tick code");
            Assert.Contains("code: Код не получен!", output);
            Assert.DoesNotContain("copy: True", output);

            // The id is written into the terminal's registry before the next run. That run must
            // read it from there and put it both on screen and on the clipboard.
            device.DeviceRegistryLocalMachine.CreateSubKey(@"SOFTWARE\Apps\Alnotor MobileSMARTS").SetValue("DeviceId", "0011AABB-42");
            output = Drive("tick copy");
            Assert.Contains("code: 0011AABB-42", output);
            Assert.Contains("clipboard: 0011AABB-42", output);
        }

        [Fact]
        public void InstallsClientConfigPresetAutorunAndRegistryOnTheTerminal()
        {
            // The install writes the form's values into the program's config template: start from the one built.
            File.Copy(Path.Combine(Platform.Root, "Alnotor.PocketSetup", "SetupFiles", "MobileSMARTS.exe.config"), Path.Combine(DriverDir, "MobileSMARTS.exe.config"), true);
            // The instance's own installer config, its registry keys after a comment.
            Directory.CreateDirectory(Path.Combine(temp, "instance", "Client Installer"));
            // The installer XML puts comments inside <registry> and <key>. The Enabled=1 check
            // below proves the comments are skipped while the key is still applied as an Int32.
            File.WriteAllText(Path.Combine(temp, "instance", "Client Installer", "MobileSMARTS.exe.xml"),
                "<config><registry><!-- сканер --><key key=\"HKEY_LOCAL_MACHINE\\SOFTWARE\\Scanner\"><!-- включен --><value name=\"Enabled\" value=\"1\" type=\"System.Int32\" /></key></registry></config>");
            // Opens the instance, picks the Windows Mobile preset, types 45 into the
            // connection-check box, then runs setup.
            string output = Drive(Instance + " tick \"preset=Windows Mobile\" text=checkConnectionBox=45 setup");
            string id = InstanceId(output);
            Assert.Contains("config: Склад 1 / Иванов", output);
            Assert.Contains("dialog: Установка успешно завершена.", output);

            // Install folder this preset produces. Every path checked below sits under it.
            string app = @"\Program Files\Other";
            Assert.True(device.DeviceFileExists(app + @"\MobileSMARTS.exe"));
            string config = ReadDevice(app + @"\MobileSMARTS.exe.config");
            // The client config must carry the id the driver printed for the instance, plus the
            // preset's scanner section and the typed interval.
            Assert.Contains("\"applicationId\" value=\"" + id + "\"", config);
            Assert.Contains("keyboard", config); // the preset's scanner section
            Assert.Contains("\"checkConnectionInterval\" value=\"45\"", config); // typed in the form
            Assert.Equal("Windows Mobile", ReadDevice(app + @"\MobileSMARTS.preset").Trim());
            // Autorun entry under Init and the volume key written under the current user. Both are
            // read back through the terminal's registry.
            Assert.Equal(app + @"\MobileSMARTS.exe", device.DeviceRegistryLocalMachine.OpenSubKey("Init").GetValue("Launch94", null));
            Assert.Equal(0, device.DeviceRegistryCurrentUser.OpenSubKey(@"ControlPanel\Volume").GetValue("Key", null));
            Assert.Equal(1, device.DeviceRegistryLocalMachine.OpenSubKey(@"SOFTWARE\Scanner").GetValue("Enabled", null));
            // The instance's data goes to Documents\<instance id> under the install folder.
            Assert.Contains("Иванов", ReadDevice(Path.Combine(app + @"\Documents\" + id, "Alnotor.Warehouse.Environment.xml")));
            Assert.Contains(id, ReadDevice(Path.Combine(app + @"\Documents\" + id, "appInfo.xml")));
            // The process log shows the installed client was started from the install folder.
            Assert.Contains("start " + app, File.ReadAllText(terminal + ".processes.log"));

            // Connected again, the terminal's model is taken from the preset it was installed with.
            Assert.Contains("preset: Windows Mobile", Drive("tick"));
        }

        [Fact]
        public void ModelChosenAfterTheInstanceIsDisconnectedLoadsItsSettings()
        {
            // Several preset lines may be printed, so Last takes the one after unregister and the
            // model choice.
            string output = Drive(Instance + " tick unregister \"preset=Windows Mobile\"");

            Assert.Equal("preset: Windows Mobile", output.Split('\n').Last(l => l.StartsWith("preset: ")).Trim());
        }

        [Fact]
        public void FolderChosenAsConfigurationIsInstalled()
        {
            // The dialog cancelled: the instance chosen before is installed.
            string output = Drive(Instance + " tick \"preset=Windows Mobile\" folder= setup");
            Assert.DoesNotContain("config: <Выберите конфигурацию>", output);
            Assert.Contains("dialog: Установка успешно завершена.", output);
            Assert.Contains("Иванов", ReadDevice(@"\Program Files\Other\Documents\" + InstanceId(output) + @"\Alnotor.Warehouse.Environment.xml"));

            // Copies the example base into temp/config and uses the copy's folder as the
            // configuration.
            string folder = Platform.CopyInstance(Path.Combine(temp, "config"), "config", source: Path.Combine(Platform.Root, "Alnotor.PocketSetup", "example", "base")).Folder;
            output = Drive("tick \"preset=Windows Mobile\" \"folder=" + folder + "\" setup");

            Assert.Contains("config: " + folder + " / Иванов", output);
            Assert.Contains("dialog: Установка успешно завершена.", output);
            // Installing from a plain folder puts the environment file directly in Documents, with
            // no instance-id subfolder as at the earlier check.
            Assert.Contains("Приемка и отгрузка", ReadDevice(@"\Program Files\Other\Documents\Alnotor.Warehouse.Environment.xml"));
        }

        [Fact]
        public void PresetWithRootInstallsTheRebrandedCab()
        {
            // The generated cab and ini are deleted, so setup must build them again and the unpack
            // below inspects the fresh cab.
            foreach (string made in new[] { "Alnotor20Adapted.x86.cab", "install20.Adapted.ini" })
                File.Delete(Path.Combine(DriverDir, made));

            string output = Drive(Instance + " tick \"preset=Windows CE (Adapted)\" setup");
            Assert.Contains("dialog: Установка успешно завершена.", output);

            Assert.True(device.DeviceFileExists(@"\Program Files\Adapted\MobileSMARTS.exe"));
            // Nothing may be installed under the default folder when the preset names its own
            // root.
            Assert.False(device.DeviceFileExists(@"\Program Files\Other"));
            Assert.Equal(@"\Program Files\Adapted\MobileSMARTS.exe", device.DeviceRegistryLocalMachine.OpenSubKey(@"SOFTWARE\Apps\Alnotor MobileSMARTS").GetValue("Path", null));
            Assert.Contains("landscape", ReadDevice(@"\Program Files\Adapted\MobileSMARTS.exe.config"));

            // The new cab's manifest (.000) was read and written again by File000.
            string unpacked = Path.Combine(temp, "cab");
            // Unpacks the rebuilt cab with the cabinet library to reach its .000 manifest, of
            // which there must be exactly one.
            new Microsoft.Deployment.Compression.Cab.CabInfo(Path.Combine(DriverDir, "Alnotor20Adapted.x86.cab")).Unpack(unpacked);
            byte[] manifest = File.ReadAllBytes(Directory.GetFiles(unpacked, "*.000").Single());
            string text = Encoding.ASCII.GetString(manifest);
            Assert.StartsWith("MSCE", text);
            // The int32 at bytes 8–11, read with BitConverter, must equal the manifest's full
            // length in bytes.
            Assert.Equal(manifest.Length, BitConverter.ToInt32(manifest, 8)); // cbLength
            Assert.Contains(@"\Program Files\Adapted\MobileSMARTS.exe", text);
            // No path from the default install folder may remain in the rewritten manifest.
            Assert.DoesNotContain("Other", text);
        }

        [Fact]
        public void CabDescriptionPast64KbReadsBackItsRegistry()
        {
            // A client cab's description (.000) with enough file names to put its registry tables past 64 KB.
            Type file000 = System.Reflection.Assembly.LoadFrom(Path.Combine(DriverDir, "Alnotor.PocketSetup.exe")).GetType("Alnotor.File000");
            object description = Activator.CreateInstance(file000, "Alnotor MobileSMARTS", "Alnotor");
            // Each name is about 48 bytes, so 2000 of them come to roughly 96 KB of strings, which
            // pushes the tables written after them past 65,536 bytes.
            for (int i = 0; i < 2000; i++)
                file000.GetMethod("AddString").Invoke(description, new object[] { @"\Program Files\Other\Alnotor.Compact.Core." + i + ".dll" });
            Assert.True((bool)file000.GetMethod("AddKey").Invoke(description, new object[] { @"HKEY_LOCAL_MACHINE\SOFTWARE\Apps\Alnotor MobileSMARTS", "Path", @"\Program Files\Other\MobileSMARTS.exe" }));
            string path = Path.Combine(temp, "client.000");
            Assert.True((bool)file000.GetMethod("Save").Invoke(description, new object[] { path }));

            // The path constructor reads the saved file back. The first key's Data dictionary maps
            // value names to values and must still hold Path.
            object read = Activator.CreateInstance(file000, path);
            object key = ((System.Collections.IList)file000.GetField("Keys").GetValue(read))[0];
            var data = (System.Collections.Generic.Dictionary<string, object>)key.GetType().GetField("Data").GetValue(key);
            Assert.Equal(@"\Program Files\Other\MobileSMARTS.exe", data["Path"]);
        }

        [Fact]
        public void ServerInstanceTakesItsConfigurationFromItsDataServer()
        {
            // The README's 010 start: the manager service starts the instance's data server (the DataService stand-in).
            string folder = Path.Combine(temp, "server-base");
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(Path.Combine(Platform.Root, "Alnotor.PocketSetup", "example", "base")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            // Separate free ports for the manager host and the instance's data service.
            ushort managerPort = Platform.FreePort(), dataPort = Platform.FreePort();
            // The data folder variable is process-wide and is cleared in finally, so later tests
            // do not inherit it.
            System.Environment.SetEnvironmentVariable(FolderInfo.DataDirVariable, Path.Combine(temp, "data"));
            Process host = null;
            ManagerService manager = null;
            try
            {
                var instance = new AppInstance { Id = "ps-server", Name = "Склад", AppId = "MobileSMARTS.Warehouse", Folder = folder };
                // Settings are switched to server mode with the data service on dataPort, saved,
                // and the instance is registered before the manager host starts.
                var settings = instance.GetSettings();
                settings.Mode = AppInstanceMode.Server;
                settings.ServerSettings = new AppInstanceServerSettings();
                settings.ServerSettings.DataService.Port = dataPort;
                instance.SaveSettings(settings);
                new AppsManager().AddInstance(instance);
                host = Platform.StartManagerHost(managerPort);
                manager = ManagerService.CreateManagerService("127.0.0.1:" + managerPort);
                manager.InitializeService(null);
                // Polls the manager until the serialized status of the instance's data server
                // deserializes to Active.
                Platform.WaitFor(() => ((WebServerStatus)new Alnotor.DataCollection.Xml.XmlSerializer().Deserialize(manager.GetDataServerStatus("ps-server"))).Code == WebServerStatus.StatusCode.Active, "data server active");

                // The driver opens the instance by id. Its config line must end with the instance
                // name and the user name served by the data server.
                Assert.EndsWith("config: Склад / Иванов", Drive("wait=5000 -- /id ps-server").Split('\n').Single(l => l.StartsWith("config: ")));
            }
            finally
            {
                // Teardown never throws: service disposal errors are swallowed, and the host is
                // killed only if it is still running.
                try { if (manager != null) manager.DisposeService(); } catch { }
                if (host != null && !host.HasExited)
                    host.Kill();
                System.Environment.SetEnvironmentVariable(FolderInfo.DataDirVariable, null);
            }
        }

        [Fact]
        public void ServerInstanceWithNoServerLeavesNoConfigurationAndNoSetup()
        {
            // A server-mode instance with no server running is opened, and the driver waits three
            // seconds before the model is chosen.
            string output = Drive("\"serverinstance=" + Path.Combine(temp, "instance") + "\" tick wait=3000 \"preset=Windows Mobile\"");

            // Carriage returns are removed so the match holds with either line ending. The user
            // part of the config line is empty, choose stays available, and setup does not.
            Assert.EndsWith("config: Склад 1 / \nchoose: True\nsetup: False", output.Trim().Replace("\r", ""));
        }

        [Fact]
        public void WithNoConfigurationChosenInstallSaysSoAndWritesNothing()
        {
            // The first run lets the terminal's registry file be created. Its exact text is kept
            // for comparison after the failed install.
            Drive("tick"); // the terminal is noticed once
            string registry = File.ReadAllText(terminal + ".registry.xml");

            // The driver answers No to the dialog it is shown, so no configuration gets chosen.
            string output = Drive("tick \"preset=Windows Mobile\" answer=No setup");

            Assert.Contains("setup: True", output);
            Assert.Contains("dialog: Не выбрана конфигурация клиента ТСД.", output);
            // The terminal folder stays empty and the registry file is unchanged byte for byte.
            Assert.Empty(Directory.GetFileSystemEntries(terminal));
            Assert.Equal(registry, File.ReadAllText(terminal + ".registry.xml"));
        }

        [Fact]
        public void SetupErrorReachesTheUserAndTheFormStays()
        {
            // Zero seconds is rejected as a connection-check interval. The error dialog is shown,
            // setup remains available as the last line, and nothing reaches the terminal.
            string output = Drive(Instance + " tick \"preset=Windows Mobile\" text=checkConnectionBox=0 setup");

            Assert.Contains("dialog: Неверное число секунд для проверки соединения.", output);
            Assert.EndsWith("setup: True", output.Trim());
            Assert.Empty(Directory.GetFileSystemEntries(terminal));
        }
    }
}
