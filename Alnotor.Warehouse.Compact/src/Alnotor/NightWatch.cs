using System;
using System.Collections.Generic;
using System.Threading;

namespace Alnotor
{
	/// <summary>
	/// Watchdog of the program's own threads. Threads are registered with AddThreadRef; while it
	/// is started it checks them every interval (seconds), forgets the finished ones and logs
	/// those still running. Stop ends the check and aborts the registered threads that still
	/// run, so that none of them keeps the process alive after the main window has closed.
	/// </summary>
	public static class NightWatch
	{
		private static readonly List<Thread> threads = new List<Thread>();
		private static Timer timer;

		public static void AddThreadRef(Thread thread)
		{
			lock (threads)
			{
				threads.Add(thread);
			}
		}

		public static void Start(int intervalSeconds)
		{
			Stop(false);
			timer = new Timer(delegate { Check(); }, null, intervalSeconds * 1000, intervalSeconds * 1000);
		}

		public static void Stop()
		{
			Stop(true);
		}

		private static void Stop(bool abortThreads)
		{
			if (timer != null)
			{
				timer.Dispose();
				timer = null;
			}
			if (!abortThreads)
				return;
			lock (threads)
			{
				foreach (Thread thread in threads)
				{
					if (thread.IsAlive && thread != Thread.CurrentThread)
					{
						try
						{
							thread.Abort();
						}
						catch (Exception e)
						{
							Log.Write("NightWatch.Stop", e);
						}
					}
				}
				threads.Clear();
			}
		}

		private static void Check()
		{
			lock (threads)
			{
				threads.RemoveAll(t => !t.IsAlive);
				foreach (Thread thread in threads)
				{
					Log.Write(string.Format("NightWatch: поток '{0}' ({1}) работает.", thread.Name, thread.ManagedThreadId));
				}
			}
		}
	}
}
