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
using Xunit;
using static Alnotor.Tests.Platform;

namespace Alnotor.Tests
{
    /// <summary>
    /// 010: the manager web service started as the README starts it (bin/Cassini.exe hosting
    /// bin/ManagerService on a free loopback port), called through the ManagerService client proxy,
    /// on instances registered in a temp data folder.
    /// </summary>
    [Collection("Platform data folder")]
    public class ManagerServiceTests : IDisposable
    {
        readonly string temp = Path.Combine(Path.GetTempPath(), "p010-" + Path.GetRandomFileName());
        Process host;
        ManagerService manager;

        public ManagerServiceTests()
        {
            Directory.CreateDirectory(temp);
            Environment.SetEnvironmentVariable(FolderInfo.DataDirVariable, Path.Combine(temp, "data"));
        }

        public void Dispose()
        {
            try
            {
                if (manager != null)
                    manager.DisposeService();
            }
            catch
            {
            }
            if (host != null && !host.HasExited)
            {
                host.Kill();
                host.WaitForExit(10000);
            }
            Environment.SetEnvironmentVariable(FolderInfo.DataDirVariable, null);
            try { Directory.Delete(temp, true); } catch { }
        }

        /// <summary>A registered local-server instance whose data and print servers use the given ports.</summary>
        AppInstance MakeInstance(string id, ushort dataPort, ushort printPort)
        {
            string folder = Path.Combine(temp, id);
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(Path.Combine(Platform.Root, "sample", "instance")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            var instance = new AppInstance { Id = id, Name = id, AppId = "MobileSMARTS.Warehouse", Folder = folder };
            var settings = instance.GetSettings();
            settings.Mode = AppInstanceMode.Server;
            settings.ServerSettings = new AppInstanceServerSettings();
            settings.ServerSettings.DataService.Enabled = true;
            settings.ServerSettings.DataService.Port = dataPort;
            settings.ServerSettings.PrintService.Enabled = true;
            settings.ServerSettings.PrintService.Port = printPort;
            instance.SaveSettings(settings);
            new AppsManager().AddInstance(instance);
            return instance;
        }

        /// <summary>The README's start: mono bin/Cassini.exe &lt;port&gt; / bin/ManagerService.</summary>
        void StartManager()
        {
            ushort port = FreePort();
            host = StartManagerHost(port);
            manager = ManagerService.CreateManagerService("127.0.0.1:" + port);
        }

        static WebServerStatus.StatusCode Code(string statusXml)
        {
            return ((WebServerStatus)new XmlSerializer().Deserialize(statusXml)).Code;
        }

        void WaitForStatus(Func<string, string> status, string id, WebServerStatus.StatusCode code)
        {
            WaitFor(() => Code(status(id)) == code, id + " " + code);
        }

        [Fact]
        public void GetVersionAndPingAnswer()
        {
            StartManager();
            manager.Ping();
            string dll = Path.Combine(Platform.Bin, "ManagerService", "bin", "Alnotor.MobileSMARTS.ManagerService.dll");
            Assert.Equal(FileVersionInfo.GetVersionInfo(dll).ProductVersion, manager.GetVersion());
        }

        [Fact]
        public void InitializeServiceStartsTheServersOfEachInstanceAndDisposeStopsThem()
        {
            ushort[] ports = { FreePort(), FreePort(), FreePort(), FreePort() };
            var first = MakeInstance("base1", ports[0], ports[1]);
            MakeInstance("base2", ports[2], ports[3]);
            StartManager();

            manager.InitializeService(null);
            foreach (string id in new[] { "base1", "base2" })
            {
                WaitForStatus(manager.GetDataServerStatus, id, WebServerStatus.StatusCode.Active);
                WaitForStatus(manager.GetPrintServerStatus, id, WebServerStatus.StatusCode.Active);
            }
            Assert.True(new DataServiceWebClient("localhost", ports[2]).CheckConnection(""));
            Assert.True(new PrintingServiceWebClient("localhost", ports[3]).CheckConnection(""));
            Assert.False(string.IsNullOrEmpty(first.GetDataStorage().GetVersion()));

            var infos = (AppInstanceInfoList)new System.Xml.Serialization.XmlSerializer(typeof(AppInstanceInfoList)).Deserialize(new StringReader(manager.GetServerAppInstanceInfos()));
            Assert.Equal(new[] { "base1", "base2" }, infos.Select(i => i.Id).OrderBy(i => i).ToArray());
            var info = AppInstanceInfo.Deserialize(manager.GetServerAppInstanceById("base2"));
            Assert.Equal(ports[2], info.DataServerPort);
            Assert.True(info.IsDataServerActive && info.IsPrintServerActive);
            Assert.Equal(File.ReadAllBytes(Path.Combine(first.Folder, "AppDescription.xml")), manager.GetServerAppDescriptionFileById("base1"));

            Assert.Null(manager.GetServerAppInstanceById("nope"));
            var error = Assert.Throws<SoapException>(() => manager.GetServerAppDescriptionFileById("nope"));
            Assert.Contains("nope не найдена", error.Message);
            Assert.Equal(WebServerStatus.StatusCode.Other, Code(manager.GetDataServerStatus("nope")));

            manager.DisposeService();
            Assert.DoesNotContain(ports, p => Listening(p));
        }

        [Fact]
        public void StopAndStartOfOneServerAndItsStatusFollows()
        {
            ushort dataPort = FreePort(), printPort = FreePort();
            MakeInstance("base1", dataPort, printPort);
            StartManager();
            manager.InitializeService(null);
            WaitForStatus(manager.GetDataServerStatus, "base1", WebServerStatus.StatusCode.Active);
            WaitForStatus(manager.GetPrintServerStatus, "base1", WebServerStatus.StatusCode.Active);

            manager.StopDataServer("base1");
            WaitForStatus(manager.GetDataServerStatus, "base1", WebServerStatus.StatusCode.Inactive);
            Assert.False(Listening(dataPort));
            Assert.Equal(WebServerStatus.StatusCode.Active, Code(manager.GetPrintServerStatus("base1")));
            manager.StartDataServer("base1");
            WaitForStatus(manager.GetDataServerStatus, "base1", WebServerStatus.StatusCode.Active);

            manager.StopPrintServer("base1");
            WaitForStatus(manager.GetPrintServerStatus, "base1", WebServerStatus.StatusCode.Inactive);
            Assert.False(Listening(printPort));
            manager.StartPrintServer("base1");
            WaitForStatus(manager.GetPrintServerStatus, "base1", WebServerStatus.StatusCode.Active);
        }

        [Fact]
        public void AnInstanceRegisteredOrRemovedLaterStartsOrStopsItsServers()
        {
            StartManager();
            manager.InitializeService(null);
            Thread.Sleep(1000); // the first scan finds no instance

            ushort dataPort = FreePort(), printPort = FreePort();
            var instance = MakeInstance("base1", dataPort, printPort);
            WaitForStatus(manager.GetDataServerStatus, "base1", WebServerStatus.StatusCode.Active);
            WaitForStatus(manager.GetPrintServerStatus, "base1", WebServerStatus.StatusCode.Active);

            new AppsManager().RemoveInstance(instance);
            WaitFor(() => !Listening(dataPort) && !Listening(printPort), "servers of the removed instance stopped");
            Assert.Null(manager.GetServerAppInstanceById("base1"));
        }

        [Fact]
        public void PrintServiceTurnedOffInSettingsStopsItsServer()
        {
            ushort dataPort = FreePort(), printPort = FreePort();
            var instance = MakeInstance("base1", dataPort, printPort);
            StartManager();
            manager.InitializeService(null);
            WaitForStatus(manager.GetPrintServerStatus, "base1", WebServerStatus.StatusCode.Active);

            var settings = instance.GetSettings();
            settings.ServerSettings.PrintService.Enabled = false;
            instance.SaveSettings(settings);

            WaitForStatus(manager.GetPrintServerStatus, "base1", WebServerStatus.StatusCode.Deactivated);
            WaitFor(() => !Listening(printPort), "print server stopped");
            Assert.Equal(WebServerStatus.StatusCode.Active, Code(manager.GetDataServerStatus("base1")));
        }
    }
}
