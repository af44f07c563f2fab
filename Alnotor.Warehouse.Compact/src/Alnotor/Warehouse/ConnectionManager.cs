namespace Alnotor.Warehouse
{
	/// <summary>
	/// Connections the client holds to remote storages, closed when the program ends. This
	/// client reads its instance's files (StorageConnector) and holds none.
	/// </summary>
	public static class ConnectionManager
	{
		public static void Dispose()
		{
		}
	}
}
