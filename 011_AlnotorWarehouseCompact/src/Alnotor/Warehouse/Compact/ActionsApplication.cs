using System;
using System.Collections.Generic;

namespace Alnotor.Warehouse.Compact
{
	/// <summary>
	/// A running operation. Running operations nest (an operation started from another);
	/// Current is the innermost one.
	/// </summary>
	public class ActionsApplication
	{
		private static readonly List<ActionsApplication> running = new List<ActionsApplication>();

		public ActionsApplication(Operation operation)
		{
			Operation = operation;
		}

		public static ActionsApplication Current
		{
			get
			{
				lock (running)
				{
					return running.Count == 0 ? null : running[running.Count - 1];
				}
			}
		}

		public Operation Operation { get; private set; }

		public bool Working { get; private set; }

		/// <summary>
		/// Raised when the application stops.
		/// </summary>
		public event EventHandler<ActionEventArgs> Stopped;

		/// <summary>
		/// Makes the application current.
		/// </summary>
		public void Start()
		{
			lock (running)
			{
				running.Add(this);
			}
			Working = true;
		}

		public void Stop(ActionEventArgs e)
		{
			if (!Remove())
				return;
			if (Stopped != null)
				Stopped(this, e);
		}

		/// <summary>
		/// Stops without raising Stopped.
		/// </summary>
		public void StopSilent()
		{
			Remove();
		}

		private bool Remove()
		{
			Working = false;
			lock (running)
			{
				return running.Remove(this);
			}
		}
	}
}
