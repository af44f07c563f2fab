using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Alnotor.Infrastructure;
using Xunit;

// Tests share process-wide state (the platform data folder variable, the selected instance): run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alnotor.Tests
{
    /// <summary>The root bin/ folder that every program builds into, and a way to run one of its programs.</summary>
    public static class Platform
    {
        public static readonly string Root = FindRoot();
        public static readonly string Bin = Path.Combine(Root, "bin");

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Alnotor.sln")))
                dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>Runs bin/<paramref name="exe"/> under Mono and returns its exit code.</summary>
        public static int Run(string exe, string args, int timeoutMs = 60000)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + args) { UseShellExecute = false };
            using (var p = Process.Start(info))
            {
                if (!p.WaitForExit(timeoutMs))
                {
                    p.Kill();
                    throw new TimeoutException(exe + " " + args);
                }
                return p.ExitCode;
            }
        }
        /// <summary>An instance of the warehouse application in <paramref name="folder"/>, holding a copy of the files of <paramref name="source"/> (sample/instance when null); not registered.</summary>
        public static AppInstance CopyInstance(string folder, string id, string name = null, string source = null)
        {
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(source ?? Path.Combine(Root, "sample", "instance")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            return new AppInstance { Id = id, Name = name ?? id, AppId = "MobileSMARTS.Warehouse", Folder = folder };
        }

        public static ushort FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return (ushort)port;
        }

        public static bool Listening(int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect("127.0.0.1", port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(90))
                    throw new TimeoutException(what);
                Thread.Sleep(300);
            }
        }

        /// <summary>The README's start of the manager service: mono bin/Cassini.exe &lt;port&gt; / bin/ManagerService; returns once it listens.</summary>
        public static Process StartManagerHost(ushort port)
        {
            var info = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} / \"{2}\"", Path.Combine(Bin, "Cassini.exe"), port, Path.Combine(Bin, "ManagerService"))) { UseShellExecute = false };
            info.EnvironmentVariables["MONO_PATH"] = Bin;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            var host = Process.Start(info);
            WaitFor(() => Listening(port), "manager service host");
            return host;
        }
    }
}
