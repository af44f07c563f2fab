using System;
using System.IO;
using System.Text;

namespace Alnotor
{
	/// <summary>
	/// The log every program writes: one text file set by Initialize, plus an optional second
	/// file (e.g. the instance's own log) that gets the same lines.
	/// </summary>
	public static class Log
	{
		static readonly object sync = new object();

		public static bool IsInitialized { get; private set; }

		public static string FilePath { get; private set; }

		public static string SecondFilePath { get; set; }

		/// <summary>
		/// Sets the log file; its folder is created. With clear the file is started afresh,
		/// otherwise lines are appended.
		/// </summary>
		public static void Initialize(string path, bool clear)
		{
			lock (sync)
			{
				FilePath = path;
				try
				{
					string dir = Path.GetDirectoryName(Path.GetFullPath(path));
					if (!string.IsNullOrEmpty(dir))
						Directory.CreateDirectory(dir);
					if (clear && File.Exists(path))
						File.Delete(path);
				}
				catch
				{
				}
				IsInitialized = true;
			}
		}

		public static void Write(string message)
		{
			WriteLine(message);
		}

		public static void Write(Exception ex)
		{
			WriteLine(Describe(ex));
		}

		public static void Write(string message, Exception ex)
		{
			WriteLine(message + System.Environment.NewLine + Describe(ex));
		}

		static string Describe(Exception ex)
		{
			if (ex == null)
				return "";
			return ex.ToString();
		}

		static void WriteLine(string text)
		{
			string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + System.Environment.NewLine;
			lock (sync)
			{
				if (!IsInitialized)
				{
					Console.Error.Write(line);
					return;
				}
				AppendTo(FilePath, line);
				if (!string.IsNullOrEmpty(SecondFilePath))
					AppendTo(SecondFilePath, line);
			}
		}

		static void AppendTo(string path, string line)
		{
			try
			{
				string dir = Path.GetDirectoryName(Path.GetFullPath(path));
				if (!string.IsNullOrEmpty(dir))
					Directory.CreateDirectory(dir);
				File.AppendAllText(path, line, Encoding.UTF8);
			}
			catch
			{
			}
		}
	}
}
