using System.IO;
using Alnotor.Infrastructure;

namespace Alnotor.Warehouse
{
	/// <summary>The local folders the terminal synchronizer keeps licence files in.</summary>
	public static class SyncFolders
	{
		/// <summary>The platform's licence folder shared by every instance.</summary>
		public static string LicenseFolder
		{
			get { return Path.Combine(FolderInfo.GetPlatformDataDir(), "Licenses"); }
		}

		/// <summary>The synchronizer's own licence folder, where the terminals' licences are copied; made when missing.</summary>
		public static string LicenseAppFolder
		{
			get
			{
				string folder = Path.Combine(Path.Combine(FolderInfo.GetPlatformDataDir(), "Synchronizer"), "Licenses");
				if (!Directory.Exists(folder))
					Directory.CreateDirectory(folder);
				return folder;
			}
		}
	}
}
