/*
 * Registers or unregisters an assembly for COM by running regasm.exe from the directory of the
 * runtime this process runs on. The first argument picks the mode and the second names the
 * assembly. Regasm runs hidden with its output redirected, and the helper waits for it to end.
 * Every exception is swallowed, so the helper ends quietly whatever happens.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace SetupProject.Register.x64
{
    class Program
    {
        static void Main(string[] args)
        {
            // An empty array passes this check; args[0] then throws inside the outer try, and the
            // helper ends without doing anything.
            if (args == null)
            {
                return;
            }

            var startInfo = new ProcessStartInfo();
            var process = new Process();
            // Taking regasm from the current runtime's directory ties the registration to the
            // runtime that runs this helper.
            string regasm = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "regasm.exe");
            try
            {
                // A first argument other than the two switches matches no case, so nothing runs. A
                // missing second argument throws and is caught by the outer catch.
                switch (args[0])
                {
                    case "-install":
                        {
                            startInfo.FileName = regasm;
                            startInfo.RedirectStandardOutput = true;
                            // Quotes are stripped before the path is quoted again, so an argument
                            // passed as "a b.dll" with its quotes yields /codebase "a b.dll"
                            // rather than doubled quotes.
                            startInfo.Arguments = $" /codebase \"{args[1].Replace("\"", string.Empty)}\"";
                            startInfo.RedirectStandardError = true;
                            startInfo.UseShellExecute = false;
                            startInfo.CreateNoWindow = true;
                            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            process.StartInfo = startInfo;
                            process.EnableRaisingEvents = true;
                            try
                            {
                                // The helper waits for regasm to end, reading its output so that
                                // a full pipe cannot stall it; its exit code is not observed.
                                process.Start();
                                // No ErrorDataReceived handler is attached, so the error lines are
                                // read and then dropped.
                                process.BeginErrorReadLine();
                                process.StandardOutput.ReadToEnd();
                                process.WaitForExit();
                            }
                            catch (Exception)
                            {
                            }

                            break;
                        }

                    case "-uninstall":
                        {
                            startInfo.FileName = regasm;
                            startInfo.RedirectStandardOutput = true;
                            startInfo.RedirectStandardError = true;
                            startInfo.UseShellExecute = false;
                            startInfo.CreateNoWindow = true;
                            // Unregistering passes only /u and the quoted path, without /codebase.
                            startInfo.Arguments = $"/u \"{args[1].Replace("\"", string.Empty)}\"";
                            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            process.StartInfo = startInfo;
                            process.EnableRaisingEvents = true;
                            try
                            {
                                // Waits, as for install, so that the files stay until regasm
                                // has unregistered them.
                                process.Start();
                                process.BeginErrorReadLine();
                                process.StandardOutput.ReadToEnd();
                                process.WaitForExit();
                            }
                            catch (Exception)
                            {
                            }

                            break;
                        }
                }
            }
            catch
            {
            }
        }
    }
}
