namespace Alnotor.Windows.Controls
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Markup;

	/// <summary>
    /// In addition to properties of its parent class the new class has an Items property
    /// which exposes the context menu content. Define the menu items in your XAML and the button
    /// will show them in a popup menu.
    /// </summary>
    [ContentProperty("Items")]
    public partial class PopupToolboxButton : UserControl
    {
        /// <summary>
        /// Parameterless constructor so the control can be created from XAML, with the context menu
        /// declared in the XAML file.
        /// </summary>
        public PopupToolboxButton()
        {
            this.InitializeComponent();

            // Click handlers are attached to items each time the menu opens and detached here on
            // close, so repeated openings never stack handlers on the same item.
            this.ContextMenu.Closed += new RoutedEventHandler(ContextMenu_Closed);
        }

        void ContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            // remove command handlers
            foreach (object entry in this.ContextMenu.Items)
            {
                MenuItem item = entry as MenuItem;
                if (item != null && item.Command != null)
                {
                    // Uses the same filter as when attaching: only items with a Command received
                    // the handler.
                    item.Click -= menuItem_Click;
                }
            }
        }

        void menuItem_Click(object sender, RoutedEventArgs e)
        {
            // The picked item's command becomes the main button's command, so later clicks on the
            // main button run it instead of opening the menu.
            mainButton.Command = ((MenuItem)sender).Command;
        }

        public event RoutedEventHandler Click
        {
            add
            {
                this.mainButton.Click += value;
            }
            remove
            {
                this.mainButton.Click -= value;
            }
        }

        /// <summary>
        /// Reads from the current ContextMenu on every call, because OpenContextMenu swaps in a new
        /// menu that carries the same items.
        /// </summary>
        public ItemCollection Items
        {
            get
            {
                return this.ContextMenu.Items;
            }
        }

        public ICommand Command
        {
            get
            {
                return this.mainButton.Command;
            }
            set
            {
                this.mainButton.Command = value;
            }
        }

        public object Header
        {
            get
            {
                return this.mainButton.Content;
            }
            set
            {
                this.mainButton.Content = value;
            }
        }

        public void OpenContextMenu()
        {
            // workaround to remove empty space between Button and ContextMenu controls
            ContextMenu newContextMenu = new ContextMenu();
            newContextMenu.Closed += new RoutedEventHandler(ContextMenu_Closed);

            // new ItemsControl can't contain items form another ItemsControl
            // so we need to copy the items into an array and remove them from original ContextMenu

            // get a copy of the ContextMenu.Items
            object[] items = ContextMenu.Items.Cast<object>().ToArray<object>();

            // remove items from old ContextMenu and put them into new ContextMenu
            foreach (object item in items)
            {
                ContextMenu.Items.Remove(item);
                newContextMenu.Items.Add(item);
            }

            // assign new ContextMenu
            ContextMenu = newContextMenu;

            // The menu is closed and detached before handlers and placement are set, so it reopens
            // fresh below this control.
            ContextMenu.IsOpen = false;
            ContextMenu.PlacementTarget = null;

            foreach (var item in ContextMenu.Items)
            {
                MenuItem menuItem = item as MenuItem;
                if (menuItem != null && menuItem.Command != null)
                {
                    menuItem.Click += menuItem_Click;
                }
            }

            // Placed against the whole control rather than the arrow, so the menu drops below both
            // buttons.
            ContextMenu.PlacementTarget = this;
            ContextMenu.Placement = PlacementMode.Bottom;
            ContextMenu.IsOpen = true;
        }

        private void arrowButton_Click(object sender, RoutedEventArgs e)
        {
            this.OpenContextMenu();
            // Marked handled so the click does not route on to parent elements.
            e.Handled = true;
        }

        private void mainButton_Click(object sender, RoutedEventArgs e)
        {
            // Until a menu item has supplied a command, the main button behaves like the arrow and
            // opens the menu.
            if (this.Command == null)
            {
                this.OpenContextMenu();
            }
        }
    }
}
