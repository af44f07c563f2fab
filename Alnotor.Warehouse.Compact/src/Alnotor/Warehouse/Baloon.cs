namespace Alnotor.Warehouse
{
	/// <summary>
	/// Short notices to the user.
	/// </summary>
	public static class Baloon
	{
		/// <summary>
		/// Writes the error to the log and shows it.
		/// </summary>
		public static void ShowError(string text)
		{
			Log.Write(text);
			Alnotor.CompactForms.MessageBox.Show(text);
		}
	}
}
