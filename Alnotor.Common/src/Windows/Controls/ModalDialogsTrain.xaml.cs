/*
 * Shows dialogs as a stack of tabs, and only the last tab counts as the active dialog. Open adds a
 * tab built from a UIElement parameter or from a DialogTemplateSelector template. OpenSelection
 * adds a picker tab and records in selectionItemsToSource which element issued the command. Close
 * always removes the last tab: for a picker it pushes the choice back to that source, and
 * otherwise it refreshes the tab now on top. Every change to the items or the selection recomputes
 * the three read-only flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Alnotor.Windows.Controls
{
	
	public partial class ModalDialogsTrain
	{
		/// <summary>
		/// Maps each picker tab from OpenSelection to the command's original source, so Close can
		/// return the chosen item; an entry is removed when its tab closes.
		/// </summary>
		private Dictionary<TabItem, object> selectionItemsToSource = new Dictionary<TabItem, object>();

		public static DependencyPropertyKey IsActiveDialogSelectedPropertyKey = DependencyProperty.RegisterReadOnly("IsActiveDialogSelected", typeof(bool), typeof(ModalDialogsTrain),
			new FrameworkPropertyMetadata(false));

		public static DependencyPropertyKey IsItemsPanelVisiblePropertyKey = DependencyProperty.RegisterReadOnly("IsItemsPanelVisible", typeof(bool), typeof(ModalDialogsTrain),
			new FrameworkPropertyMetadata(false));

		public static DependencyPropertyKey IsCloseButtonVisiblePropertyKey = DependencyProperty.RegisterReadOnly("IsCloseButtonVisible", typeof(bool), typeof(ModalDialogsTrain),
			new FrameworkPropertyMetadata(false));

		public static DependencyProperty DialogTemplateSelectorProperty = DependencyProperty.Register("DialogTemplateSelector", typeof(DataTemplateSelector),
			typeof(ModalDialogsTrain), new FrameworkPropertyMetadata(null));

		public static DependencyProperty SelectionTemplateSelectorProperty = DependencyProperty.Register("SelectionTemplateSelector", typeof(DataTemplateSelector),
			typeof(ModalDialogsTrain), new FrameworkPropertyMetadata(null));

		public static Color ActiveCaptionColorLight
		{
			// Color.Multiply scales the system caption colour, so a factor above 1 lightens it and
			// a factor below 1 darkens it.
			get { return Color.Multiply(SystemColors.ActiveCaptionColor, 2.2f); }
		}

		public static Color ActiveCaptionColorDark
		{
			get { return Color.Multiply(SystemColors.ActiveCaptionColor, 0.8f); }
		}

		public static Color InactiveCaptionColorLight
		{
			get { return Color.Multiply(SystemColors.InactiveCaptionColor, 1.3f); }
		}

		public static Color InactiveCaptionColorDark
		{
			get { return Color.Multiply(SystemColors.InactiveCaptionColor, 0.8f); }
		}

		public bool IsActiveDialogSelected
		{
			get { return (bool) GetValue(IsActiveDialogSelectedPropertyKey.DependencyProperty); }
		}

		public bool IsItemsPanelVisible
		{
			get { return (bool) GetValue(IsItemsPanelVisiblePropertyKey.DependencyProperty); }
		}

		public bool IsCloseButtonVisible
		{
			get { return (bool) GetValue(IsCloseButtonVisiblePropertyKey.DependencyProperty); }
		}

		public DataTemplateSelector DialogTemplateSelector
		{
			get { return GetValue(DialogTemplateSelectorProperty) as DataTemplateSelector; }
			set { SetValue(DialogTemplateSelectorProperty, value); }
		}

		public DataTemplateSelector SelectionTemplateSelector
		{
			get { return GetValue(SelectionTemplateSelectorProperty) as DataTemplateSelector; }
			set { SetValue(SelectionTemplateSelectorProperty, value); }
		}

		public ModalDialogsTrain()
		{
			InitializeComponent();
		}

		protected override void OnSelectionChanged(SelectionChangedEventArgs e)
		{
			UpdateReadonlyProperties();
			base.OnSelectionChanged(e);
		}

		protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
		{
			UpdateReadonlyProperties();
			base.OnItemsChanged(e);
		}

		/// <summary>
		/// Runs before the base handlers on every change to the items or the selection. Example:
		/// with three tabs and index 2 selected, all three flags are true. With one tab the close
		/// button hides, and with no tabs the panel hides.
		/// </summary>
		private void UpdateReadonlyProperties()
		{
			SetValue(IsActiveDialogSelectedPropertyKey, (SelectedIndex == Items.Count-1));
			SetValue(IsItemsPanelVisiblePropertyKey, (Items.Count > 0));
			SetValue(IsCloseButtonVisiblePropertyKey, (Items.Count > 1));
		}

		#region Open command

		/// <summary>
		/// A UIElement parameter can always be opened; any other parameter can be opened only if
		/// DialogTemplateSelector returns a template for it.
		/// </summary>
		private void Open_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			if(e.Parameter is UIElement)
			{
				e.CanExecute = true;
			}
			else
			{
                if (DialogTemplateSelector == null)
				{
					e.CanExecute = false;
				}
				else
				{
					if(DialogTemplateSelector.SelectTemplate(e.Parameter, this) != null)
					{
						e.CanExecute = true;
					}
					else
					{
						e.CanExecute = false;
					}
				}
			}
		}

		private void Open_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			if(e.Parameter is UIElement)
			{
				MDTTabItem item = new MDTTabItem();
				item.Content = e.Parameter;
				item.DataContext = e.Parameter;
				if(e.Parameter is DependencyObject)
				{
					// The header is read from Window.TitleProperty, so a Window supplies its
					// title.
					item.Header = (e.Parameter as DependencyObject).GetValue(Window.TitleProperty) as string;
				}
				else item.Header = e.Parameter.ToString();

				Items.Add(item);
				SelectedIndex = Items.Count - 1;
				e.Handled = true;
			}
			else
			{
				// Without a selector, or when it returns no template, the command is left
				// unhandled.
				if(DialogTemplateSelector == null) return;

				var dt = DialogTemplateSelector.SelectTemplate(e.Parameter, this);
				if (dt != null)
				{
					var item = new MDTTabItem();
					// LoadContent builds a fresh visual tree for each open; the parameter is both
					// the data context and the header.
					item.Content = dt.LoadContent();
					item.DataContext = e.Parameter;
					item.Header = e.Parameter;

					Items.Add(item);
					SelectedIndex = Items.Count - 1;
					e.Handled = true;
				}
			}
		}

		#endregion

		#region Close command

		/// <summary>
		/// Only the topmost tab can be closed, and only while it is selected.
		/// </summary>
		private void Close_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = Items.Count > 0 && SelectedIndex == Items.Count - 1;
			e.Handled = true;
		}

		private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			if(Items.Count > 0)
			{
				bool res = true;
				TabItem tab = Items[Items.Count - 1] as TabItem;
				// For a picker tab, the item selected in its ISelector content is written to the
				// ISelector that issued OpenSelection; if the content is not an ISelector, null is
				// written.
				if(selectionItemsToSource.ContainsKey(tab))
				{
					object selItem = null;
					if(tab.Content is ISelector)
					{
						selItem = (tab.Content as ISelector).SelectedItem;
					}
					var source = selectionItemsToSource[tab] as ISelector;
					if(source != null)
					{
						source.SelectedItem = selItem;
					}
					// Clearing res skips the Refresh below, so returning from a picker does not
					// reload the dialog underneath.
					res = false;

					selectionItemsToSource.Remove(tab);
				}

				Items.Remove(Items[Items.Count - 1]);

				if(Items.Count > 0)
				{
					SelectedItem = Items[Items.Count - 1];

					if(SelectedItem is IInputElement)
					{
						// After an ordinary dialog closes, Refresh is sent to the tab that is now
						// on top.
						if(res)
							NavigationCommands.Refresh.Execute(null, SelectedItem as IInputElement);
					}
				}

				e.Handled = true;
			}
		}

		#endregion

		#region OpenSelection command

		/// <summary>
		/// Enabled whenever either selector is set, even if neither would give a template for this
		/// parameter.
		/// </summary>
		private void OpenSelection_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			if(SelectionTemplateSelector == null && DialogTemplateSelector == null)
			{
				e.CanExecute = false;
			}
			else
			{
				e.CanExecute = true;
			}
		}

		/// <summary>
		/// Opens a picker tab for a collection, or switches to an existing tab bound to the same
		/// collection.
		/// </summary>
		private void OpenSelection_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			Mouse.OverrideCursor = Cursors.Wait;
			DataTemplate template = null;

			object itemsSource;
			object selectedItem;
			// A SelectionSource splits the parameter into the collection and the item to
			// preselect; any other parameter plays both roles.
			var selSrc = e.Parameter as SelectionSource;
			if (selSrc != null)
			{
				itemsSource = selSrc.ItemsSource;
				selectedItem = selSrc.SelectedItem;
			}
			else
			{
				itemsSource = e.Parameter;
				selectedItem = e.Parameter;
			}

			// Ищем среди существующих Tab-ов нужный
			bool tabSelected = false;
			foreach(var item in Items)
			{
				TabItem tab = item as TabItem;
				// The comparison is by reference, so a tab is reused only for the very same
				// collection object.
				if(tab != null && tab.DataContext == itemsSource)
				{
					SelectedIndex = Items.IndexOf(tab);
					tabSelected = true;

					e.Handled = true;
					break;
				}
			}

			if(!tabSelected)
			{
				if(SelectionTemplateSelector != null)
				{
					template = SelectionTemplateSelector.SelectTemplate(itemsSource, this);
				}

				// Если нет отдельного TemplateSelector-а для выбора из справочников - используем основной TemplateSelector панели
				if(template == null && DialogTemplateSelector != null)
				{
					template = DialogTemplateSelector.SelectTemplate(itemsSource, this);
				}

				// If neither selector gives a template, nothing is added and the command stays
				// unhandled.
				if(template != null)
				{
					TabItem item = new TabItem();
					item.Content = template.LoadContent();
					item.DataContext = itemsSource;
					// e.Parameter is formatted with ToString; for a SelectionSource that gives the
					// selected item's text, or an empty string when nothing is selected.
					item.Header = string.Format("Выбор ({0})", e.Parameter);

					if(item.Content is ISelector)
					{
						(item.Content as ISelector).SelectedItem = selectedItem;
					}

					Items.Add(item);
					// Records e.OriginalSource so Close can later push the chosen item back to it.
					selectionItemsToSource[item] = e.OriginalSource;

					SelectedIndex = Items.Count - 1;
					e.Handled = true;
				}
			}

			Mouse.OverrideCursor = null;
		}

		#endregion
	}

	/// <summary>
	/// Boxed true gives Auto; any other value, including null, collapses the row or column to zero
	/// pixels. ConvertBack throws, so only one-way bindings work.
	/// </summary>
	public class BooleanToGridLengthConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if(true.Equals(value))
			{
				return GridLength.Auto;
			}
			else
			{
				return new GridLength(0, GridUnitType.Pixel);
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}

}

namespace Alnotor.Windows.Controls
{
	public class SelectionSource
	{
		public SelectionSource() { }

		public SelectionSource(object itemsSource, object selectedItem)
		{
			ItemsSource = itemsSource;
			SelectedItem = selectedItem;
		}

		public object ItemsSource { get; set; }
		public object SelectedItem { get; set; }

		/// <summary>
		/// This text becomes part of the picker tab header.
		/// </summary>
		public override string ToString()
		{
			if(SelectedItem == null)
				return "";

			return SelectedItem.ToString();
		}
	}
}
