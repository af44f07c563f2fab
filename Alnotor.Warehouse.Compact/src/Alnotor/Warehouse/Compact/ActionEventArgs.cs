/*
 * Carries a message and an application state, set once at construction, to an event's handlers.
 */
using System;

namespace Alnotor.Warehouse.Compact
{
	public class ActionEventArgs : EventArgs
	{
		public ActionEventArgs(string message, ApplicationState state)
		{
			Message = message;
			State = state;
		}

		public string Message { get; private set; }

		public ApplicationState State { get; private set; }
	}
}
