// Stand-in for the in-house Cassini web host (Cassini.Server) that 010's AppInstanceServerNode uses.
// Mono's xsp4 would host the folder, but Debian's mono-xsp4 4.2 does not start on Mono 6.8 (it
// needs the old Mono.Security TLS types), so each server runs this assembly's own small ASP.NET
// host (Program.cs) in a process of its own, for the port, virtual path and folder it is given.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Cassini
{
	public delegate void ServerRestartEventHandler(Server server);

	public class Server
	{
		private const int StartTimeoutMs = 60000;

		private readonly ushort _port;
		private readonly string _name;
		private readonly string _virtualPath;
		private readonly string _physicalPath;
		private readonly string _version;
		private readonly bool _isData;
		private readonly List<string> _mappedPaths = new List<string>();
		private readonly object _lock = new object();
		private Process _process;
		private bool _stopping;

		public Server(ushort port, string name, string vpath, string ppath, string version, bool isData)
		{
			_port = port;
			_name = name;
			_virtualPath = vpath;
			_physicalPath = ppath;
			_version = version;
			_isData = isData;
		}

		/// <summary>Raised when the host had to be started again after it went down by itself.</summary>
		public event ServerRestartEventHandler OnServerRestart;

		public ushort Port { get { return _port; } }

		/// <summary>Serves the folder <paramref name="path"/> under the server's virtual path plus <paramref name="name"/>.</summary>
		public void AddMappedPath(string name, string path)
		{
			_mappedPaths.Add(name + "=" + path);
		}

		public void Start()
		{
			lock (_lock)
			{
				_stopping = false;
				if (_process != null && !_process.HasExited)
					return;

				if (IsListening())
					throw new Exception(string.Format("Порт {0} веб-сервера '{1}' уже занят.", _port, _name));

				string exe = new Uri(typeof(Server).Assembly.CodeBase).LocalPath;
				var args = new List<string> { Quote(exe), _port.ToString(), Quote(_virtualPath), Quote(_physicalPath), Quote(_version ?? "") };
				foreach (string map in _mappedPaths)
					args.Add(Quote(map));

				var info = new ProcessStartInfo("mono", string.Join(" ", args)) { UseShellExecute = false };
				info.EnvironmentVariables["MONO_PATH"] = Path.GetDirectoryName(exe);
				info.EnvironmentVariables[Program.ParentVariable] = Process.GetCurrentProcess().Id.ToString();

				Process process = Process.Start(info);
				process.EnableRaisingEvents = true;
				process.Exited += OnProcessExited;
				_process = process;

				var watch = Stopwatch.StartNew();
				while (!IsListening())
				{
					if (process.HasExited || watch.ElapsedMilliseconds > StartTimeoutMs)
					{
						_stopping = true;
						Kill(process);
						_process = null;
						throw new Exception(string.Format("Не удалось запустить веб-сервер '{0}' на порту {1}.", _name, _port));
					}
					Thread.Sleep(200);
				}
			}
		}

		public void Stop()
		{
			lock (_lock)
			{
				_stopping = true;
				if (_process == null)
					return;
				Kill(_process);
				_process = null;
			}
		}

		private void OnProcessExited(object sender, EventArgs e)
		{
			// Raised under the lock of the Process object, which Start and Stop take (HasExited,
			// WaitForExit) while they hold _lock: waiting for _lock here could deadlock with them.
			ThreadPool.QueueUserWorkItem(delegate { Restart(sender); });
		}

		private void Restart(object sender)
		{
			lock (_lock)
			{
				if (_stopping || sender != _process)
					return;
				_process = null;

				// The host went down by itself (its application was unloaded): unless its folder is
				// gone, and with it all there was to serve, start it again (under the lock, so that a
				// Stop meanwhile is not undone) and let the owner initialise the fresh service.
				if (!Directory.Exists(_physicalPath))
					return;
				try
				{
					Start();
				}
				catch
				{
					return;
				}
			}

			ServerRestartEventHandler handler = OnServerRestart;
			if (handler != null)
				handler(this);
		}

		private bool IsListening()
		{
			try
			{
				using (var client = new TcpClient())
				{
					client.Connect("127.0.0.1", _port);
					return true;
				}
			}
			catch (SocketException)
			{
				return false;
			}
		}

		private static void Kill(Process process)
		{
			try
			{
				if (!process.HasExited)
				{
					process.Kill();
					process.WaitForExit(10000);
				}
			}
			catch (InvalidOperationException)
			{
			}
		}

		private static string Quote(string s)
		{
			return "\"" + s.Replace("\"", "\\\"") + "\"";
		}
	}
}
