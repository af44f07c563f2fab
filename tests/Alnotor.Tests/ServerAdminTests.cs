using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Alnotor.Infrastructure;
using Alnotor.MobileSMARTS.ServerAdmin.ServerTree;
using Xunit;
using static Alnotor.Tests.Platform;

namespace Alnotor.Tests
{
    /// <summary>
    /// 003: the server admin's LocalServerManager and tree nodes (no WPF type is loaded) against the
    /// manager service as the README starts it (bin/Cassini.exe hosting bin/ManagerService on a free
    /// loopback port), on databases registered in a temp data folder. The test initialises the
    /// manager service as the Windows service hosting it would.
    /// </summary>
    [Collection("Platform data folder")]
    public class ServerAdminTests : IDisposable
    {
        readonly string temp = Path.Combine(Path.GetTempPath(), "p003-" + Path.GetRandomFileName());
        Process host;
        ManagerService proxy;

        public ServerAdminTests()
        {
            Directory.CreateDirectory(temp);
            Environment.SetEnvironmentVariable(FolderInfo.DataDirVariable, Path.Combine(temp, "data"));
        }

        public void Dispose()
        {
            try { if (proxy != null) proxy.DisposeService(); } catch { }
            if (host != null && !host.HasExited)
            {
                host.Kill();
                host.WaitForExit(10000);
            }
            Environment.SetEnvironmentVariable(FolderInfo.DataDirVariable, null);
            try { Directory.Delete(temp, true); } catch { }
        }

        AppInstance Register(string id, AppInstanceMode mode)
        {
            string folder = Path.Combine(temp, id);
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(Path.Combine(Platform.Root, "sample", "instance")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            var instance = new AppInstance { Id = id, Name = id, AppId = "MobileSMARTS.Warehouse", Folder = folder };
            var settings = instance.GetSettings();
            settings.Mode = mode;
            settings.ServerSettings = new AppInstanceServerSettings();
            settings.ServerSettings.DataService.Port = FreePort();
            settings.ServerSettings.PrintService.Enabled = true;
            settings.ServerSettings.PrintService.Port = FreePort();
            instance.SaveSettings(settings);
            new AppsManager().AddInstance(instance);
            return instance;
        }

        /// <summary>The manager service on a free port, initialised; its port.</summary>
        ushort StartManager()
        {
            ushort port = FreePort();
            host = StartManagerHost(port);
            proxy = ManagerService.CreateManagerService("127.0.0.1:" + port);
            proxy.InitializeService(null);
            return port;
        }

        [Fact]
        public void StartsStopsAndReadsTheDataAndPrintServersOfADatabase()
        {
            Register("base1", AppInstanceMode.Server);
            Register("local", AppInstanceMode.Database);
            MainServerSettings.Current.Port = StartManager();
            var manager = new LocalServerManager();

            // The tree: only the database in local server mode.
            var node = new ServerAppTreeNode(manager.GetServerApps().Single());
            AppInstance inst = node.Instance;
            Assert.Equal("base1", inst.Id);
            WaitFor(() => manager.GetDataServiceStatus(inst).Code == WebServerStatus.StatusCode.Active, "data server active");
            WaitFor(() => manager.GetPrintServiceStatus(inst).Code == WebServerStatus.StatusCode.Active, "print server active");

            manager.StopDataService(inst);
            WaitFor(() => manager.GetDataServiceStatus(inst).Code == WebServerStatus.StatusCode.Inactive, "data server stopped");
            Assert.False(Listening(node.DataConfig.Port));
            Assert.Equal(WebServerStatus.StatusCode.Active, manager.GetPrintServiceStatus(inst).Code);

            // As the window's start button does: start, reset the shown state, ask for it anew.
            manager.StartDataService(inst);
            node.DataServerStatus.SetStatusCode(WebServerStatus.StatusCode.Unknown);
            node.DataServerStatus.RequestCheckStatus();
            WaitFor(() => node.DataServerStatus.Code == WebServerStatus.StatusCode.Active, "data server shown active");

            manager.StopPrintService(inst);
            WaitFor(() => manager.GetPrintServiceStatus(inst).Code == WebServerStatus.StatusCode.Inactive, "print server stopped");
            Assert.False(Listening(node.PrintConfig.Port));
            manager.StartPrintService(inst);
            WaitFor(() => manager.GetPrintServiceStatus(inst).Code == WebServerStatus.StatusCode.Active, "print server started");
        }

        [Fact]
        public void SavedSettingsReachTheManagerService()
        {
            Register("base1", AppInstanceMode.Server);
            MainServerSettings.Current.Port = FreePort();
            var manager = new LocalServerManager();
            var node = new ServerAppTreeNode(manager.GetServerApps().Single());
            ushort port = StartManager();
            Assert.Throws<WebException>(() => manager.GetDataServiceStatus(node.Instance));

            // The main server settings: saved, then the manager's reference follows them.
            MainServerSettings.Current.Port = port;
            MainServerSettings.Current.Save();
            Assert.Contains(port.ToString(), File.ReadAllText(Path.Combine(temp, "data", MainServerSettings.FileName)));
            manager.UpteWebServiceReference();
            WaitFor(() => manager.GetPrintServiceStatus(node.Instance).Code == WebServerStatus.StatusCode.Active, "print server active");

            // A database's settings: the print server turned off and a password, saved to its settings.xml.
            node.PrintConfig.Enabled = false;
            node.DataConfig.ImpersonatePassword = "секрет";
            node.SaveSettings();
            WaitFor(() => manager.GetPrintServiceStatus(node.Instance).Code == WebServerStatus.StatusCode.Deactivated, "print server turned off");
            Assert.Equal("секрет", node.Instance.GetSettings().ServerSettings.DataService.ImpersonatePassword);
        }
    }
}
