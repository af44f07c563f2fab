/*
 * A tab item that reports whether it is the last item of its parent TabControl. It raises change
 * notifications for both flags on every selection change so that bindings read them again.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System;

namespace Alnotor.Windows.Controls
{
	public class MDTTabItem : TabItem, INotifyPropertyChanged
	{
		public bool IsLastTabItem
		{
			get
			{
				// An item not hosted directly in a TabControl, or an empty control, counts as not
				// last; an item not found gives index -1, which can't equal Count - 1 once Count
				// is above zero.
				TabControl tc = this.Parent as TabControl;
				if (tc == null || tc.Items.Count == 0)
					return false;

				if (tc.Items.IndexOf(this) == tc.Items.Count - 1)
					return true;
				else
					return false;
			}
		}
		public bool IsNotLastTabItem
		{
			get
			{
				return !IsLastTabItem;
			}
		}

		protected override void OnSelected(RoutedEventArgs e)
		{
			base.OnSelected(e);
			OnPropertyChanged("IsLastTabItem");
			OnPropertyChanged("IsNotLastTabItem");
		}
		protected override void OnUnselected(RoutedEventArgs e)
		{
			base.OnUnselected(e);
			OnPropertyChanged("IsLastTabItem");
			OnPropertyChanged("IsNotLastTabItem");
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string name = "")
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(name));
		}
	}
}
