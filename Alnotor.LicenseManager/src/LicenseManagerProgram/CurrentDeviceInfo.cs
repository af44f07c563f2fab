using System.Management;

namespace LicenseManagerProgram
{
	/// <summary>
	/// Информация о терминале
	/// </summary>
	public class CurrentDeviceInfo : Alnotor.Warehouse.DeviceInfo
	{
	}
}
