/*
 * Runs the manager service in a real host process and drives it through its client proxy, with
 * instances registered in a temp data folder. Each test registers instances with their own free
 * data and print ports, starts the host with StartManager, calls InitializeService to bring up the
 * servers, and then polls status XML until the expected code appears, because the servers start
 * and stop asynchronously. Whether a port still accepts connections is the evidence that a server
 * really stopped. Probe files in the served folders tell which copy of a service answers after a
 * restart.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Services.Protocols;
using Alnotor.DataCollection.Xml;
using Alnotor.Infrastructure;
using Alnotor.MobileSMARTS;
using Alnotor.MobileSMARTS.ServerAdmin.ServerTree;
using Xunit;
using static Alnotor.Tests.Platform;

namespace Alnotor.Tests
{
    /// <summary>
    /// 010: the service web service started as the README starts it (bin/Cassini.exe hosting
    /// bin/ManagerService on a free loopback port), called through the ManagerService client proxy,
    /// on instances registered in a temp data folder.
    /// </summary>
    [Collection("Platform data folder")]
    public class ManagerServiceTests : ManagerServiceTestBase
    {
        static WebServerStatus.StatusCode Code(string statusXml)
        {
            // The status comes back as XML text and is read with the platform's own XmlSerializer
            // before its code is taken.
            return ((WebServerStatus)new XmlSerializer().Deserialize(statusXml)).Code;
        }

        void WaitForStatus(Func<string, string> status, string id, WebServerStatus.StatusCode code)
        {
            // Polls until the status for the id reaches the code; the id and code name the wait if
            // it times out.
            WaitFor(() => Code(status(id)) == code, id + " " + code);
        }

        [Fact]
        public void InitializeServiceStartsTheServersOfEachInstanceAndDisposeStopsThem()
        {
            ushort[] ports = { FreePort(), FreePort(), FreePort(), FreePort() };
            var first = Register("base1", AppInstanceMode.Server, ports[0], ports[1]);
            Register("base2", AppInstanceMode.Server, ports[2], ports[3]);
            // The manager's port is saved in the main server settings, so that a client built from
            // an empty server address finds this computer's service.
            MainServerSettings.Current.Port = StartManager();
            MainServerSettings.Current.Save();

            // 002's About of a local-server base (no MSServerAddress): this computer's service, at 003's port.
            string dll = Path.Combine(Platform.Bin, "ManagerService", "bin", "Alnotor.MobileSMARTS.ManagerService.dll");
            // The version the service reports must equal the product version of its deployed DLL.
            Assert.Equal(FileVersionInfo.GetVersionInfo(dll).ProductVersion, ManagerService.CreateManagerService(first.GetSettings().MSServerAddress).GetVersion());

            service.InitializeService(null);
            foreach (string id in new[] { "base1", "base2" })
            {
                WaitForStatus(service.GetDataServerStatus, id, WebServerStatus.StatusCode.Active);
                WaitForStatus(service.GetPrintServerStatus, id, WebServerStatus.StatusCode.Active);
            }
            // base2's data and print servers answer on exactly the ports it was registered with.
            Assert.True(new DataServiceWebClient("localhost", ports[2]).CheckConnection(""));
            Assert.True(new PrintingServiceWebClient("localhost", ports[3]).CheckConnection(""));
            Assert.False(string.IsNullOrEmpty(first.GetDataStorage().GetVersion()));

            // The framework's XmlSerializer is named in full because the name XmlSerializer refers
            // to the platform's one here.
            var infos = (AppInstanceInfoList)new System.Xml.Serialization.XmlSerializer(typeof(AppInstanceInfoList)).Deserialize(new StringReader(service.GetServerAppInstanceInfos()));
            Assert.Equal(new[] { "base1", "base2" }, infos.Select(i => i.Id).OrderBy(i => i).ToArray());
            var info = AppInstanceInfo.Deserialize(service.GetServerAppInstanceById("base2"));
            Assert.Equal(ports[2], info.DataServerPort);
            Assert.True(info.IsDataServerActive && info.IsPrintServerActive);
            Assert.Equal(File.ReadAllBytes(Path.Combine(first.Folder, "AppDescription.xml")), service.GetServerAppDescriptionFileById("base1"));

            // An unknown id gives null from this query but a SoapException naming the id from the
            // description query, and its status is Other.
            Assert.Null(service.GetServerAppInstanceById("nope"));
            var error = Assert.Throws<SoapException>(() => service.GetServerAppDescriptionFileById("nope"));
            Assert.Contains("nope не найдена", error.Message);
            Assert.Equal(WebServerStatus.StatusCode.Other, Code(service.GetDataServerStatus("nope")));

            service.DisposeService();
            // After DisposeService none of the four ports accepts connections.
            Assert.DoesNotContain(ports, p => Listening(p));
        }

        [Fact]
        public void StopAndStartOfOneServerAndItsStatusFollows()
        {
            ushort dataPort = FreePort(), printPort = FreePort();
            var instance = Register("base1", AppInstanceMode.Server, dataPort, printPort);
            // 003 binds a base by copying the platform's service, which is in bin/ and not in the tests'
            // folder: there a link to bin/'s. A probe in bin/'s and another in the base's copy tell
            // which folder serves.
            string[] names = { "DataService", "PrintService" };
            foreach (string name in names)
            {
                // The link into bin/ is made only when the folder is missing, so repeated tests
                // reuse it.
                if (!Directory.Exists(Path.Combine(FolderInfo.GetPlatformInstallDir(), name)))
                    Process.Start("ln", string.Format("-s \"{0}\" \"{1}\"", Path.Combine(Bin, name), FolderInfo.GetPlatformInstallDir())).WaitForExit();
                File.WriteAllText(Path.Combine(Bin, name, "probe.txt"), "bin");
            }
            try
            {
                StartManager();
                service.InitializeService(null);
                WaitForStatus(service.GetDataServerStatus, "base1", WebServerStatus.StatusCode.Active);
                WaitForStatus(service.GetPrintServerStatus, "base1", WebServerStatus.StatusCode.Active);

                // As 003 binds and unbinds each service, each time with a Stop and Start of its server.
                Restart(instance.BindDataServiceToDBFolder, instance.Folders.DataServicePath, service.StopDataServer, service.StartDataServer, service.GetDataServerStatus, dataPort, "base1");
                Restart(instance.UnbindDataServiceFromDBFolder, null, service.StopDataServer, service.StartDataServer, service.GetDataServerStatus, dataPort, "bin");
                Restart(instance.BindPrintServiceToDBFolder, instance.Folders.PrintServicePath, service.StopPrintServer, service.StartPrintServer, service.GetPrintServerStatus, printPort, "base1");
                Restart(instance.UnbindPrintServiceFromDBFolder, null, service.StopPrintServer, service.StartPrintServer, service.GetPrintServerStatus, printPort, "bin");
            }
            finally
            {
                // The probes in bin/ are removed even when a restart fails, so later tests never
                // read a stale "bin".
                foreach (string name in names)
                    File.Delete(Path.Combine(Bin, name, "probe.txt"));
            }
        }

        /// <summary>
        /// Binds or unbinds one service, restarts its server and checks which folder now serves it:
        /// the probe text is "base1" from the instance's own copy and "bin" from the platform's.
        /// </summary>
        void Restart(Action bind, string boundFolder, Action<string> stop, Action<string> start, Func<string, string> status, ushort port, string probe)
        {
            bind();
            if (boundFolder != null)
                File.WriteAllText(Path.Combine(boundFolder, "probe.txt"), "base1");
            else
            {
                // 003 asks "Перезапустить сервис сейчас?" first: meanwhile the host of the deleted folder ends.
                WaitFor(() => !Listening(port), "host of the unbound folder ended");
                Thread.Sleep(2000);
            }
            // Stopping must give Inactive and free the port before the server is started again.
            stop("base1");
            WaitForStatus(status, "base1", WebServerStatus.StatusCode.Inactive);
            Assert.False(Listening(port));
            start("base1");
            // Both servers are awaited, whichever one was restarted, since the instance needs both
            // active before the probe is fetched.
            WaitForStatus(service.GetDataServerStatus, "base1", WebServerStatus.StatusCode.Active);
            WaitForStatus(service.GetPrintServerStatus, "base1", WebServerStatus.StatusCode.Active);
            Assert.Equal(probe, new WebClient().DownloadString("http://127.0.0.1:" + port + "/MobileSMARTS/probe.txt"));
        }

        [Fact]
        public void ADataServerWhoseUpdateServiceFailsDoesNotStayUp()
        {
            ushort dataPort = FreePort(), printPort = FreePort();
            var instance = Register("base1", AppInstanceMode.Server, dataPort, printPort);
            // The base's own copy of the data service, one without the update service.
            Process.Start("cp", string.Format("-r \"{0}\" \"{1}\"", Path.Combine(Bin, "DataService"), instance.Folders.DataServicePath)).WaitForExit();
            // Removing UpdateService.asmx from the base's own copy makes the update service fail.
            File.Delete(Path.Combine(instance.Folders.DataServicePath, "UpdateService.asmx"));
            StartManager();
            service.InitializeService(null);

            // The server ends in Error and does not keep its port open.
            WaitForStatus(service.GetDataServerStatus, "base1", WebServerStatus.StatusCode.Error);
            Assert.False(Listening(dataPort));
        }

        [Fact]
        public void AnInstanceRegisteredOrRemovedLaterStartsOrStopsItsServers()
        {
            StartManager();
            service.InitializeService(null);
            Thread.Sleep(1000); // the first scan finds no instance

            ushort dataPort = FreePort(), printPort = FreePort();
            var instance = Register("base1", AppInstanceMode.Server, dataPort, printPort);
            // An instance registered after the service started is picked up on a later scan
            // without another InitializeService.
            WaitForStatus(service.GetDataServerStatus, "base1", WebServerStatus.StatusCode.Active);
            WaitForStatus(service.GetPrintServerStatus, "base1", WebServerStatus.StatusCode.Active);

            new AppsManager().RemoveInstance(instance);
            // Removing the instance stops both its servers, and the service no longer reports it.
            WaitFor(() => !Listening(dataPort) && !Listening(printPort), "servers of the removed instance stopped");
            Assert.Null(service.GetServerAppInstanceById("base1"));
        }

        [Fact]
        public void PrintServiceTurnedOffInSettingsStopsItsServer()
        {
            ushort dataPort = FreePort(), printPort = FreePort();
            var instance = Register("base1", AppInstanceMode.Server, dataPort, printPort);
            // 64 more bases, in Database mode: a reload updates 65 at once
            for (int n = 0; n < 64; n++)
                new AppsManager().AddInstance(CopyInstance(Path.Combine(temp, "db" + n), "db" + n));
            StartManager();
            service.InitializeService(null);
            WaitForStatus(service.GetPrintServerStatus, "base1", WebServerStatus.StatusCode.Active);

            var settings = instance.GetSettings();
            settings.ServerSettings.PrintService.Enabled = false;
            instance.SaveSettings(settings);

            // Turning the print service off gives Deactivated rather than Inactive, and only the
            // print port closes, while the data server stays Active.
            WaitForStatus(service.GetPrintServerStatus, "base1", WebServerStatus.StatusCode.Deactivated);
            WaitFor(() => !Listening(printPort), "print server stopped");
            Assert.Equal(WebServerStatus.StatusCode.Active, Code(service.GetDataServerStatus("base1")));
        }
    }
}
