using System;
using System.Diagnostics;
using System.IO;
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
    }
}
