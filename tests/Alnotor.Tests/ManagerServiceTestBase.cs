using System;
using System.Diagnostics;
using System.IO;
using Alnotor.Infrastructure;
using static Alnotor.Tests.Platform;

namespace Alnotor.Tests
{
    /// <summary>
    /// The manager web service as the README starts it (bin/Cassini.exe hosting bin/ManagerService on
    /// a free loopback port), on instances registered in a temp data folder; stopped after the test.
    /// </summary>
    public abstract class ManagerServiceTestBase : IDisposable
    {
        protected readonly string temp = Path.Combine(Path.GetTempPath(), "alnotor-manager-" + Path.GetRandomFileName());
        Process host;
        protected ManagerService service;

        protected ManagerServiceTestBase()
        {
            Directory.CreateDirectory(temp);
            Environment.SetEnvironmentVariable(FolderInfo.DataDirVariable, Path.Combine(temp, "data"));
        }

        public void Dispose()
        {
            try { if (service != null) service.DisposeService(); } catch { }
            if (host != null && !host.HasExited)
            {
                host.Kill();
                host.WaitForExit(10000);
            }
            Environment.SetEnvironmentVariable(FolderInfo.DataDirVariable, null);
            try { Directory.Delete(temp, true); } catch { }
        }

        /// <summary>A registered copy of sample/instance in the given mode whose data and print servers use the given ports.</summary>
        protected AppInstance Register(string id, AppInstanceMode mode, ushort dataPort, ushort printPort)
        {
            var instance = CopyInstance(Path.Combine(temp, id), id);
            var settings = instance.GetSettings();
            settings.Mode = mode;
            settings.ServerSettings = new AppInstanceServerSettings();
            settings.ServerSettings.DataService.Enabled = true;
            settings.ServerSettings.DataService.Port = dataPort;
            settings.ServerSettings.PrintService.Enabled = true;
            settings.ServerSettings.PrintService.Port = printPort;
            instance.SaveSettings(settings);
            new AppsManager().AddInstance(instance);
            return instance;
        }

        /// <summary>Starts the manager service host and its client proxy; the port.</summary>
        protected ushort StartManager()
        {
            ushort port = FreePort();
            host = StartManagerHost(port);
            service = ManagerService.CreateManagerService("127.0.0.1:" + port);
            return port;
        }
    }
}
