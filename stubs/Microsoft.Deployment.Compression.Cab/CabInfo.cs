// Stand-in for Microsoft.Deployment.Compression.Cab.CabInfo (one cabinet file): unpacking and
// packing hand on to Debian's gcab (apt-get install gcab).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Microsoft.Deployment.Compression.Cab
{
	public class CabInfo
	{
		private readonly string path;

		public CabInfo(string path)
		{
			this.path = Path.GetFullPath(path);
		}

		/// <summary>Extracts every file of the cabinet into the folder, creating it when missing.</summary>
		public void Unpack(string destDirectory)
		{
			Directory.CreateDirectory(destDirectory);
			RunGcab(destDirectory, "-x \"" + path + "\"");
		}

		/// <summary>
		/// Creates the cabinet (replacing it) from files of sourceDirectory: sourceFileNames[i] is
		/// stored under the name fileNames[i], in the order given.
		/// </summary>
		public void PackFiles(string sourceDirectory, IList<string> sourceFileNames, IList<string> fileNames, CompressionLevel compLevel, EventHandler progressHandler)
		{
			string staging = Path.Combine(Path.GetTempPath(), "cab-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(staging);
			try
			{
				string args = "-c -n \"" + path + "\"";
				for (int i = 0; i < sourceFileNames.Count; i++)
				{
					string name = fileNames != null ? fileNames[i] : sourceFileNames[i];
					File.Copy(Path.Combine(sourceDirectory, sourceFileNames[i]), Path.Combine(staging, name), true);
					args += " \"" + name + "\"";
				}
				if (File.Exists(path))
					File.Delete(path);
				RunGcab(staging, args);
			}
			finally
			{
				Directory.Delete(staging, true);
			}
		}

		private static void RunGcab(string workingDirectory, string args)
		{
			ProcessStartInfo info = new ProcessStartInfo("gcab", args);
			info.WorkingDirectory = workingDirectory;
			info.UseShellExecute = false;
			info.RedirectStandardError = true;
			using (Process gcab = Process.Start(info))
			{
				string error = gcab.StandardError.ReadToEnd();
				gcab.WaitForExit();
				if (gcab.ExitCode != 0)
					throw new IOException("gcab " + args + ": " + error);
			}
		}
	}
}
