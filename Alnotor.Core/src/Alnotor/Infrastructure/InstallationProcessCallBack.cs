namespace Alnotor.Infrastructure
{
	/// <summary>Told the percentage done while a template is installed.</summary>
	public delegate void InstallationProcessCallBack(int percent);
}
