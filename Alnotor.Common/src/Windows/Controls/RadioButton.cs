/*
 * Radio button whose empty overrides stop clicks toggling it and suppress Checked.
 */
using System.Windows;

namespace Alnotor.Windows.Controls
{
	public class RadioButton : System.Windows.Controls.RadioButton
	{
		protected override void OnChecked(RoutedEventArgs e)
		{
		}

		protected override void OnToggle()
		{
		}
	}
}
