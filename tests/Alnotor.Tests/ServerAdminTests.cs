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
    public class ServerAdminTests : ManagerServiceTestBase
    {
        /// <summary>The manager service on a free port, initialised; its port.</summary>
        ushort StartInitializedManager()
        {
            ushort port = StartManager();
            service.InitializeService(null);
            return port;
        }

        [Fact]
        public void StartsStopsAndReadsTheDataAndPrintServersOfADatabase()
        {
            Register("base1", AppInstanceMode.Server, FreePort(), FreePort());
            Register("local", AppInstanceMode.Database, FreePort(), FreePort());
            MainServerSettings.Current.Port = StartInitializedManager();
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
            Register("base1", AppInstanceMode.Server, FreePort(), FreePort());
            MainServerSettings.Current.Port = FreePort();
            var manager = new LocalServerManager();
            var node = new ServerAppTreeNode(manager.GetServerApps().Single());
            ushort port = StartInitializedManager();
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
