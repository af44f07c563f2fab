namespace Alnotor.Warehouse
{
	/// <summary>
	/// Folders of the client.
	/// </summary>
	public static class PathConfiguration
	{
		/// <summary>
		/// The folder the client runs from (the platform folder).
		/// </summary>
		public static string MainPath
		{
			get { return System.Windows.Forms.Application.StartupPath; }
		}
	}
}
