namespace Alnotor.Windows.Controls
{
	/// <summary>
	/// Content of a selection tab, or the element that opened it: ModalDialogsTrain passes the pick between the two.
	/// </summary>
	public interface ISelector
	{
		object SelectedItem { get; set; }
	}
}
