namespace Alnotor.CompactForms
{
	/// <summary>
	/// Behaviour shared by the compact screens.
	/// </summary>
	public static class FormControl
	{
		/// <summary>
		/// When set, the main window gets no menu bar ("nomenu" setting).
		/// </summary>
		public static bool NoMenuMode { get; set; }
	}
}
