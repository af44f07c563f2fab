namespace Alnotor.Warehouse
{
	/// <summary>A program running on a Windows CE terminal (Terminal.GetProcessInfo).</summary>
	public class ProcessInfo
	{
		/// <summary>The program's file name, e.g. "MobileSMARTS.exe".</summary>
		public string ExeFile { get; set; }
	}
}
