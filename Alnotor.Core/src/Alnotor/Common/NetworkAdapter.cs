using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Alnotor.Common
{
	/// <summary>A network adapter of this computer with one of its IPv4 addresses.</summary>
	public class NetworkAdapter
	{
		public NetworkAdapter(string name, IPAddress address)
		{
			Name = name;
			IPAddress = address.ToString();
		}

		public string Name { get; private set; }

		/// <summary>The address as text, e.g. "192.168.0.5".</summary>
		public string IPAddress { get; private set; }

		public override string ToString()
		{
			return IPAddress;
		}

		/// <summary>The adapters that are up, one entry per IPv4 address; onlyActive false takes every adapter.</summary>
		public static List<NetworkAdapter> GetNetworkAdapters(bool onlyActive)
		{
			var result = new List<NetworkAdapter>();
			foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (onlyActive && nic.OperationalStatus != OperationalStatus.Up)
					continue;
				if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
					continue;
				foreach (var address in nic.GetIPProperties().UnicastAddresses)
				{
					if (address.Address.AddressFamily == AddressFamily.InterNetwork)
						result.Add(new NetworkAdapter(nic.Name, address.Address));
				}
			}
			return result;
		}
	}
}
