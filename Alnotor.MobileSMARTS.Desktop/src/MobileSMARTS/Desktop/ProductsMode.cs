namespace Alnotor.MobileSMARTS.Desktop
{
	/// <summary>
	/// Where the product catalogue is kept: on the device, on the server, or in the external base.
	/// </summary>
	public enum ProductsMode
	{
		Device,
		Server,
		Erp
	}
}
