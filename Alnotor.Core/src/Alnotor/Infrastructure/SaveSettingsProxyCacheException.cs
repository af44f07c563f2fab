using System;

namespace Alnotor.Infrastructure
{
	/// <summary>The settings were saved, but the copy the server keeps of them could not be updated.</summary>
	public class SaveSettingsProxyCacheException : Exception
	{
		public SaveSettingsProxyCacheException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}
}
