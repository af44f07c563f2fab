using System;
using System.Collections.Generic;

namespace Alnotor.Warehouse
{
	/// <summary>
	/// Connections to the data storage the client opened; all are closed when the program ends.
	/// </summary>
	public static class ConnectionManager
	{
		private static readonly List<IDisposable> connections = new List<IDisposable>();

		public static void Add(IDisposable connection)
		{
			lock (connections)
			{
				connections.Add(connection);
			}
		}

		public static void Dispose()
		{
			lock (connections)
			{
				foreach (IDisposable connection in connections)
					connection.Dispose();
				connections.Clear();
			}
		}
	}
}
