namespace Alnotor.Warehouse
{
	/// <summary>
	/// Devices the client opened (scanners, printers, scales).
	/// </summary>
	public static class CommonDevice
	{
		/// <summary>
		/// Releases the opened devices. The PC client opens none of its own, so there is
		/// nothing to release.
		/// </summary>
		public static void DisposeAll()
		{
		}
	}
}
