/*
 * Shows one element at a time in row 1, column 0 of hostGrid, replacing whatever Open placed there
 * before.
 */
using System.Windows;
using System.Windows.Controls;

namespace Alnotor.MobileSMARTS.Desktop.Controls
{
	public partial class HostControl
	{
		public HostControl()
		{
			InitializeComponent();
		}

		private UIElement opened;

		public void Open(string header, UIElement element)
		{
			if(opened != null) hostGrid.Children.Remove(opened);

			hostGrid.Children.Add(element);
			Grid.SetColumn(element, 0);
			Grid.SetRow(element, 1);
			opened = element;
		}
	}
}
