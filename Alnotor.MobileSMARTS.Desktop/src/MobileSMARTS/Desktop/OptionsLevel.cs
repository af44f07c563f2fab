namespace Alnotor.MobileSMARTS.Desktop
{
	/// <summary>
	/// How much of the exchange the wizard sets up: Basic goes straight to the device step,
	/// Advanced opens the product catalogue settings first.
	/// </summary>
	public enum OptionsLevel
	{
		Basic,
		Advanced
	}
}
