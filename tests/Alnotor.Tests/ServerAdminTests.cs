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
        [Fact]
        public void SavedSettingsReachTheManagerService()
        {
            Register("base1", AppInstanceMode.Server, FreePort(), FreePort());
            Register("local", AppInstanceMode.Database, FreePort(), FreePort());
            MainServerSettings.Current.Port = FreePort();
            var manager = new LocalServerManager();
            // The tree: only the database in local server mode.
            var node = new ServerAppTreeNode(manager.GetServerApps().Single());
            ushort port = StartManager();
            service.InitializeService(null);
            Assert.Throws<WebException>(() => manager.GetDataServiceStatus(node.Instance));

            // The main server settings: saved, then the manager's reference follows them.
            MainServerSettings.Current.Port = port;
            MainServerSettings.Current.Save();
            Assert.Contains(port.ToString(), File.ReadAllText(Path.Combine(temp, "data", MainServerSettings.FileName)));
            manager.UpdateWebServiceReference();
            WaitFor(() => manager.GetPrintServiceStatus(node.Instance).Code == WebServerStatus.StatusCode.Active, "print server active");

            // A database's settings: a password, saved to its settings.xml.
            node.DataConfig.ImpersonatePassword = "секрет";
            node.SaveSettings();
            Assert.Equal("секрет", node.Instance.GetSettings().ServerSettings.DataService.ImpersonatePassword);
        }
    }
}
