namespace Alnotor.Infrastructure
{
	/// <summary>How an instance reaches its data.</summary>
	public enum AppInstanceMode
	{
		/// <summary>The data lies in the instance's folder (a local database).</summary>
		Database,
		/// <summary>The data lies on the terminal.</summary>
		Device,
		/// <summary>The local Mobile SMARTS server serves the instance's folder (client-server mode).</summary>
		Server,
		/// <summary>The instance is a connection to a database on another Mobile SMARTS server.</summary>
		RemoteServer
	}
}
