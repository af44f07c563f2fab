using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Alnotor.Infrastructure;
using Alnotor.Warehouse;
using Xunit;

namespace Alnotor.Tests
{
    /// <summary>
    /// The PC client (011) run as a user runs it: on the test's X display (xvfb-run), typed into
    /// and clicked with xdotool, on instances registered in a temp data folder (ALNOTOR_DATA_DIR).
    /// </summary>
    public class CompactClientTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "p011-" + Guid.NewGuid().ToString("N"));
        Process client;
        Process xClient;
        string mainWindow;
        bool splashSeen;

        /// <summary>
        /// Xvfb resets when its last client leaves and refuses connections until it is done, so
        /// one client (xprop) stays connected for the test: the program and xdotool then connect.
        /// The test process connects too (once, while xprop holds the display), so that the end
        /// of this test leaves no reset to the forms other tests open in this process.
        /// </summary>
        public CompactClientTests()
        {
            var watch = Stopwatch.StartNew();
            do
            {
                var info = new ProcessStartInfo("xprop", "-root -spy WM_NAME") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                xClient = Process.Start(info);
                if (xClient.StandardOutput.ReadLine() != null)
                {
                    try { System.Windows.Forms.Screen.PrimaryScreen.ToString(); } catch { }
                    return;
                }
                xClient.WaitForExit();
            } while (watch.ElapsedMilliseconds < 10000);
        }

        public void Dispose()
        {
            foreach (Process p in new[] { client, xClient })
            {
                if (p != null && !p.HasExited)
                {
                    p.Kill();
                    p.WaitForExit(5000);
                }
            }
            try { Directory.Delete(root, true); } catch { }
        }

        [Fact]
        public void IdOpensTheInstanceAndTheUserReachesTheMainMenu()
        {
            Register(MakeInstance("base1", "База 1"), MakeInstance("base2", "База 2"));
            StartClient("/id base1");

            string screen = WaitFor("Начало смены");
            Assert.True(splashSeen, "no splash before the start operation");
            Click("Готово");
            screen = WaitFor("Вход в систему");
            Assert.DoesNotContain("Выберите базу", screen);

            Type("999");
            Assert.Contains("Вход в систему", WaitFor("Пользователь не найден."));

            Type("123");
            WaitFor("Выберите склад");
            Key("Down", "Return");

            screen = WaitFor("Сменить базу");
            Assert.Contains("Иванов", screen);
            Assert.Contains("Склад Юг", screen);
            Assert.Contains("\"Приход\"", screen);
            Assert.Equal("", Splash());

            Click("Выход");
            Assert.True(client.WaitForExit(30000), "the client did not close");
            Assert.Equal(0, client.ExitCode);
        }

        [Fact]
        public void ChangingTheBaseRunsTheExitOperationAndTheClientGoesOn()
        {
            AppInstance instance = MakeInstance("base1", "База 1");
            string environment = Path.Combine(instance.Folder, StorageConnector.EnvironmentFileName);
            File.WriteAllText(environment, File.ReadAllText(environment).Replace("<OperationList>", "<OnExitHandlerName>Вход кладовщика</OnExitHandlerName><OperationList>"));
            Register(instance);
            StartClient("/id base1");

            LogInAsIvanov();
            Click("Сменить базу");
            WaitFor("Вход кладовщика");
            Click("Готово");

            WaitFor("Выберите базу");
            Key("Return");
            LogInAsIvanov();
            Key("Return");
            WaitFor("Готово");
            Click("Готово");
            WaitFor("Сменить базу");

            Click("Выход");
            WaitFor("Вход кладовщика");
            Click("Готово");
            Assert.True(client.WaitForExit(30000), "the client did not close");
            Assert.Equal(0, client.ExitCode);
        }

        [Fact]
        public void WithoutIdTheUserChoosesTheInstanceLogsInByBarcodeAndSeesHisGroupsTypes()
        {
            AppInstance empty = MakeInstance("base1", "База 1");
            File.Delete(Path.Combine(empty.Folder, StorageConnector.AuthorizationFileName));
            AppInstance instance = MakeInstance("base2", "База 2");
            // Иванов is in no group; the demo type gets an operation, the menu's last but one then.
            string authorization = Path.Combine(instance.Folder, StorageConnector.AuthorizationFileName);
            File.WriteAllText(authorization, File.ReadAllText(authorization).Replace("<GroupId>admins</GroupId>", ""));
            string environment = Path.Combine(instance.Folder, StorageConnector.EnvironmentFileName);
            File.WriteAllText(environment, File.ReadAllText(environment).Replace("</OperationList>", "<Operation><Name>Инвентаризация</Name><Actions><Action><Name>Пересчёт</Name><Interactive>true</Interactive></Action></Actions></Operation></OperationList>"));
            Register(empty, instance);
            StartClient("", "<add key=\"hideDemoDocumentTypes\" value=\"true\" />");

            WaitFor("Выберите базу");
            Key("Down", "Return");
            WaitFor("Начало смены");
            Click("Готово");
            WaitFor("Вход в систему");

            Type("2000002");
            WaitFor("Вход кладовщика");
            Click("Готово");
            string screen = WaitFor("Сменить базу");
            Assert.Contains("Петров", screen);
            Assert.Contains("Склад Север", screen);
            Assert.Contains("\"Приход\"", screen);

            // The last type of the menu is the first, "Приход", whose operation shows its actions.
            Key("End", "Return");
            WaitFor("Готово");
            Click("Готово");
            WaitFor("Сменить базу");

            // A user without a group sees every type of the configuration, the demo one too, and no other operation.
            Click("Сменить пользователя");
            WaitFor("Вход в систему");
            Type("2000001");
            WaitFor("Выберите склад");
            Key("Return");
            Assert.Contains("\"Приход\"", WaitFor("Сменить базу"));
            Key("End", "Up", "Return");
            WaitFor("Инвентаризация");
        }

        [Fact]
        public void WithMultiLoginAnotherUserGetsHisOwnSessionAndExitEndsBoth()
        {
            Register(MakeInstance("base1", "База 1"));
            StartClient("/id base1", "<add key=\"allowMultiLogin\" value=\"true\" /><add key=\"screenwidth\" value=\"400\" /><add key=\"screenheight\" value=\"500\" />");

            Assert.Contains("400x500+0+0", WaitFor("Начало смены"));
            LogInAsIvanov();
            string ivanov = mainWindow;

            Click("Сменить пользователя");
            WaitFor("Вход в систему");
            Type("2000002");
            WaitFor("Начало смены");
            Click("Готово");
            WaitFor("Вход кладовщика");
            Click("Готово");
            Assert.Contains("Петров", WaitFor("Сменить базу"));
            Assert.DoesNotContain(ivanov, Tool("xdotool", "search --onlyvisible --name \"^Mobile SMARTS PC$\""));

            Click("Выход");
            Assert.True(client.WaitForExit(30000), "the client did not close");
            Assert.Equal(0, client.ExitCode);
        }

        [Fact]
        public void AnInstanceWhoseDataCannotBeReadShowsTheErrorAndIsOpenedAgainOnRetry()
        {
            AppInstance instance = MakeInstance("base1", "База 1");
            File.WriteAllText(Path.Combine(instance.Folder, StorageConnector.AuthorizationFileName), "<Authorization><Users>");
            Register(instance);
            StartClient("/id base1");

            Assert.Contains("База 1", WaitFor("Повторить"));

            File.Copy(Path.Combine(Platform.Root, "Alnotor.Warehouse.Compact", "example", "base", StorageConnector.AuthorizationFileName), Path.Combine(instance.Folder, StorageConnector.AuthorizationFileName), true);
            Click("Повторить");
            WaitFor("Начало смены");
        }

        /// <summary>From the start operation to Иванов's main menu in his first warehouse.</summary>
        void LogInAsIvanov()
        {
            WaitFor("Начало смены");
            Click("Готово");
            WaitFor("Вход в систему");
            Type("123");
            WaitFor("Выберите склад");
            Key("Return");
            WaitFor("Сменить базу");
        }

        /// <summary>
        /// A copy of the README's example instance: warehouses "Склад Север" and "Склад Юг",
        /// types "Приход" (its operation has actions), "Подбор заказа", "Инвентаризация" (demo), the start
        /// operation "Начало смены"; users "Иванов" (password 123, barcode 2000001, both warehouses,
        /// every type) and "Петров" (password 456, barcode 2000002, "Склад Север" only, group with the
        /// login operation "Вход кладовщика" and the types "Приход", "Инвентаризация").
        /// </summary>
        AppInstance MakeInstance(string id, string name)
        {
            return Platform.CopyInstance(Path.Combine(root, id), id, name, Path.Combine(Platform.Root, "Alnotor.Warehouse.Compact", "example", "base"));
        }

        void Register(params AppInstance[] instances)
        {
            string dataDir = Path.Combine(root, "data");
            Directory.CreateDirectory(dataDir);
            var serializer = new XmlSerializer(typeof(List<AppInstance>), new XmlRootAttribute("AppInstances"));
            using (var stream = File.Create(Path.Combine(dataDir, AppsManager.ListFileName)))
                serializer.Serialize(stream, instances.ToList());
        }

        /// <summary>Starts a copy of the client (its libraries from bin/) whose .config, with comments as a hand-edited one has, holds the given appSettings.</summary>
        void StartClient(string args, string settings = "")
        {
            string exe = Path.Combine(root, "Alnotor.Warehouse.Compact.exe");
            File.Copy(Path.Combine(Platform.Bin, "Alnotor.Warehouse.Compact.exe"), exe);
            File.WriteAllText(exe + ".config", "<configuration><!-- the client's settings --><appSettings>" + settings + "</appSettings><!-- end --></configuration>");
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false };
            info.EnvironmentVariables["ALNOTOR_DATA_DIR"] = Path.Combine(root, "data");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["MONO_PATH"] = Platform.Bin;
            client = Process.Start(info);
        }

        static string Splash()
        {
            return Tool("xdotool", "search --name \"^MobileSMARTS$\"").Trim();
        }

        /// <summary>Waits until a shown main window of the client (keys can go to it) holds a window named so; returns the names of all its windows.</summary>
        string WaitFor(string name, int timeoutMs = 30000)
        {
            var watch = Stopwatch.StartNew();
            string tree = "";
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                Assert.False(client.HasExited, "the client ended; last screen: " + tree);
                if (Splash() != "")
                    splashSeen = true;
                foreach (string window in Tool("xdotool", "search --onlyvisible --name \"^Mobile SMARTS PC$\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    mainWindow = window;
                    tree = Tool("xwininfo", "-tree -id " + mainWindow);
                    if (tree.Contains("\"" + name + "\""))
                        return tree;
                }
                Thread.Sleep(20);
            }
            throw new TimeoutException("no window \"" + name + "\"; last screen: " + tree);
        }

        void Type(string text)
        {
            Tool("xdotool", "windowfocus --sync " + mainWindow);
            Tool("xdotool", "type --delay 50 " + text);
            Key("Return");
        }

        void Key(params string[] keys)
        {
            Tool("xdotool", "windowfocus --sync " + mainWindow);
            foreach (string key in keys)
                Tool("xdotool", "key " + key);
        }

        void Click(string name)
        {
            string line = Tool("xwininfo", "-tree -id " + mainWindow).Split('\n').First(l => l.Contains("\"" + name + "\""));
            string window = line.Trim().Split(' ')[0];
            Tool("xdotool", "mousemove --window " + window + " 5 5 click 1");
        }

        static string Tool(string file, string args)
        {
            var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }
    }
}
