using System;

namespace Alnotor.Infrastructure
{
	/// <summary>The web servers the local Mobile SMARTS server runs for an instance.</summary>
	public class AppInstanceServerSettings
	{
		public AppInstanceServerSettings()
		{
			DataService = new WebServiceSettings { Enabled = true, Port = 10501 };
			PrintService = new WebServiceSettings { Enabled = false, Port = 10502 };
		}

		public WebServiceSettings DataService { get; set; }

		public WebServiceSettings PrintService { get; set; }

		/// <summary>Throws when an enabled server has no port or both servers would share one.</summary>
		public void ValidateServersPorts()
		{
			if (DataService != null && DataService.Enabled && DataService.Port == 0)
				throw new ArgumentException("Не указан порт сервера данных.");
			if (PrintService != null && PrintService.Enabled && PrintService.Port == 0)
				throw new ArgumentException("Не указан порт сервера печати.");
			if (DataService != null && PrintService != null && DataService.Enabled && PrintService.Enabled && DataService.Port == PrintService.Port)
				throw new ArgumentException(string.Format("Сервер данных и сервер печати не могут использовать один порт {0}.", DataService.Port));
		}

		public class WebServiceSettings
		{
			public bool Enabled { get; set; }

			public ushort Port { get; set; }

			/// <summary>The password of the account the server runs under (set in the server admin, 003).</summary>
			public string ImpersonatePassword { get; set; }

			public bool IsEqualTo(WebServiceSettings other)
			{
				if (other == null)
					return false;
				return Enabled == other.Enabled && Port == other.Port;
			}
		}
	}
}
