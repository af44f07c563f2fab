// Stand-in for the client's action engine, which is not rebuilt: it only keeps which operations
// are running (ActionForm shows them), it carries out no action.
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
			StopSilent();
		}

		public void StopSilent()
		{
			Working = false;
			lock (running)
			{
				running.Remove(this);
			}
		}
	}
}
