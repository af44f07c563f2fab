namespace Alnotor.Infrastructure
{
	/// <summary>
	/// Finds the instances (databases) the client can open among those registered on this
	/// computer.
	/// </summary>
	public static class AppInstanceInfoWinHelper
	{
		/// <summary>
		/// Information of the registered instance with the given id, or null when the id is
		/// empty or no such instance is registered.
		/// </summary>
		public static AppInstanceInfo SearchApplicationInfoById(string appInstanceId)
		{
			if (string.IsNullOrEmpty(appInstanceId))
				return null;
			AppInstance instance = new AppsManager().FindById(appInstanceId);
			if (instance == null)
				return null;
			return instance.CreateAppInstanceInfo(true);
		}

		/// <summary>
		/// Information of every instance registered on this computer.
		/// </summary>
		public static AppInstanceInfoList SearchEarlyConnectedApps()
		{
			AppInstanceInfoList list = new AppInstanceInfoList();
			foreach (AppInstance instance in new AppsManager().GetAppInstances(true))
			{
				list.Add(instance.CreateAppInstanceInfo(true));
			}
			return list;
		}
	}
}
