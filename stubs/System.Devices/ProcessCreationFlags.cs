// Stand-in for System.Devices.ProcessCreationFlags (RAPI CeCreateProcess flags).
namespace System.Devices
{
	public enum ProcessCreationFlags
	{
		None = 0
	}
}
