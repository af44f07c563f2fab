namespace Alnotor.CompactForms
{
	/// <summary>
	/// Display options of the compact screens, set from the program's settings at start.
	/// </summary>
	public static class FormOptions
	{
		/// <summary>
		/// Full-screen mode without window frame and buttons ("kiosk" setting).
		/// </summary>
		public static bool Kiosk { get; set; }
	}
}
