namespace Alnotor.Licensing
{
	/// <summary>
	/// An accounting system a licence allows the terminal to work with (element &lt;ExternalSystem&gt;
	/// of a licence file), or the one a program tells the storage it works for.
	/// </summary>
	public class LicenseExternalSystem
	{
		public string Type { get; set; }
		public string Name { get; set; }
		public bool RemoteCallsEnabled { get; set; }

		public override string ToString()
		{
			return string.IsNullOrEmpty(Name) ? Type : Name;
		}
	}
}
