using System;

namespace Alnotor.Infrastructure
{
	/// <summary>
	/// Finds the instances (databases) the client can open among those registered on this
	/// computer. An instance whose settings cannot be read is left out (and logged).
	/// </summary>
	public static class AppInstanceInfoWinHelper
	{
		/// <summary>
		/// Information of the registered instance with the given id, or null when the id is
		/// empty or no such instance can be read.
		/// </summary>
		public static AppInstanceInfo SearchApplicationInfoById(string appInstanceId)
		{
			if (string.IsNullOrEmpty(appInstanceId))
				return null;
			return CreateInfo(new AppsManager().FindById(appInstanceId));
		}

		/// <summary>
		/// Information of every readable instance registered on this computer.
		/// </summary>
		public static AppInstanceInfoList SearchEarlyConnectedApps()
		{
			AppInstanceInfoList list = new AppInstanceInfoList();
			foreach (AppInstance instance in new AppsManager().GetAppInstances(true))
			{
				AppInstanceInfo info = CreateInfo(instance);
				if (info != null)
					list.Add(info);
			}
			return list;
		}

		private static AppInstanceInfo CreateInfo(AppInstance instance)
		{
			if (instance == null)
				return null;
			try
			{
				return instance.CreateAppInstanceInfo(true);
			}
			catch (Exception e)
			{
				Log.Write(string.Format("Не удалось прочитать базу '{0}' ({1}).", instance.Name, instance.Folder), e);
				return null;
			}
		}
	}
}
