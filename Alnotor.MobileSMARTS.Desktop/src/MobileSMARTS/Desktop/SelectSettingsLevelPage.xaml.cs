/*
 * Wizard page whose code-behind only keeps Close enabled and passes it on to the parent element
 * for the host to handle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Alnotor.MobileSMARTS.Desktop
{
	public partial class SelectSettingsLevelPage : UserForm
	{
		public SelectSettingsLevelPage()
		{
			InitializeComponent();
		}

		private void Close_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
			e.Handled = true;
		}
		private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			ApplicationCommands.Close.Execute(true, this.Parent as System.Windows.IInputElement);
		}
	}
}
