namespace Alnotor.Warehouse.Compact
{
	/// <summary>
	/// The stage an actions application is in when an event of it happens.
	/// </summary>
	public enum ApplicationState
	{
		Startup,
		Working,
		Stopped
	}
}
