namespace Alnotor.CompactForms
{
	/// <summary>
	/// Marked-up texts of the screens.
	/// </summary>
	public static class TextMarkup
	{
		/// <summary>
		/// Folder of the style files shared by all applications of the platform.
		/// </summary>
		public static string CssStyleFolderCommon { get; set; }
	}
}
