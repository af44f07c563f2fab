/*
 * Lets the user edit the application instance settings as a list of SettingsItem rows bound to a
 * data grid. ReloadSettings rebuilds the shared _settings collection from
 * App.Instance.GetSettings(), and the add, remove and undo handlers change that collection. Save
 * pushes each item's SettingsValueNode back into the settings object, writes them to the instance
 * folder, and clears each item's dirty state only when the write succeeds. Save and undo outcomes
 * reach the view through the Message dependency property. When the dispatcher starts shutting
 * down, the form offers once to save pending edits.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Alnotor.Infrastructure;
using Alnotor.Common;
using Alnotor.MobileSMARTS.Desktop.ViewModels;
using System.Collections.ObjectModel;
using System.Linq;

namespace Alnotor.MobileSMARTS.Desktop
{
    /// <summary>
    /// Interaction logic for SettingsEditor.xaml
    /// </summary>
    public partial class SettingsEditor : UserForm
    {
        /// <summary>
        /// The one collection the view binds to; it is cleared and refilled in place rather than
        /// replaced, so the reference behind Settings never changes.
        /// </summary>
        private readonly ObservableCollection<SettingsItem> _settings = new ObservableCollection<SettingsItem>();
        public ObservableCollection<SettingsItem> Settings { get { return _settings; } }

        public SettingsEditor()
        {
            InitializeComponent();
            ReloadSettings();
            // The matching unsubscribe happens at the end of Dispatcher_ShutdownStarted, so the
            // prompt runs at most once.
            this.Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted; //Cannot set in xaml because window may created out dispatcher's thread
        }

        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register("Message", typeof(MessageItem), typeof(SettingsEditor), new PropertyMetadata(null));

        public MessageItem Message
        {
            get { return (MessageItem)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        //**************************************** Events ON ******************************************//

        private void AddNew_Click(object sender, RoutedEventArgs e)
        {
            // A blank item goes to the end of the list, so the grid is scrolled to the end to show
            // it.
            SettingsItem item = new SettingsItem();
            _settings.Add(item);
            ScrollToEnd();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            // The row is found through the clicked element's DataContext; clicks whose source has
            // no SettingsItem context do nothing.
            if (e.Source is FrameworkElement)
            {
                FrameworkElement source = e.Source as FrameworkElement;
                SettingsItem setting = source.DataContext as SettingsItem;
                if (setting != null)
                {
                    string message = string.Format("Удалить параметр [{0}]?", setting.Name);
                    if (MessageBox.Show(message, "Подтверждение", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        // Removal only changes the in-memory list; stored settings change only on
                        // Save.
                        _settings.Remove(setting);
                    }
                }
                
            }
        }

        private void UndoChanges_Click(object sender, RoutedEventArgs e)
        {
            // Confirmation is asked only when some item is dirty, e.g. with 3 dirty items the
            // prompt names 3; with none, the reload runs without asking.
            bool need = true;
            if (_settings.Any(x => x.Dirty))
            {
                string message = string.Format("Отменить изменения в {0} параметрах?", _settings.Count(x => x.Dirty));
                need = MessageBox.Show(message, "Подтверждение", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
            }
            if (need)
            {
                // Reloading rebuilds every item, discarding edits, added rows and removals alike.
                ReloadSettings();
                SetMessage("Изменения отменены", false);
            }
        }
        
        //**************************************** Events OFF ******************************************//
                
        private void Save()
        {
            AppInstanceSettings settings = App.Instance.GetSettings();
            // A null node in any item blocks the whole save, and nothing is written. The lazy
            // sequence is read by Any and again by SetValues.
            IEnumerable<SettingsValueNode> settingsValueNodes = _settings.Select(x => x.SettingsValueNode);
            if (settingsValueNodes.Any(x => x == null) == true)
            {
                SetMessage("Сохранение невозможно, проверьте ошибки", true);
                return;
            }
            settings.SetValues(settingsValueNodes);
            try
            {
                AppInstanceSettings.SaveCustomSettings(settings, App.Instance.Folder);
                // Items are cleared only after the write returns without an exception, so a failed
                // save leaves them dirty for a retry or the exit prompt.
                foreach (SettingsItem item in _settings)
                {
                    item.Clearing();
                }
            }
            catch (Exception ex)
            {
                // The error is shown and logged, and the return skips the success message.
                SetMessage("При сохранении возникли ошибки, подробнее: " + ex.Message, true);
                Log.Write("SaveCustomSettings Error:", ex);
                return;
            }
            SetMessage("Сохранение успешно завершено", false);
        }

        void SetMessage(string message, bool error)
        {
            // Each call creates a new MessageItem, so even a repeated text is a new value and
            // raises a property change.
            Message = new MessageItem(message, error);
        }

        private void ReloadSettings()
        {
            _settings.Clear();
            AppInstanceSettings appInstanceSettings = App.Instance.GetSettings();
            SettingsItem newItem;
            foreach (var valueNode in appInstanceSettings.Values)
            {
                newItem = new SettingsItem(valueNode);
                _settings.Add(newItem);
            }
        }

        /// <summary>
        /// Save runs here only if some item is dirty and the user answers Yes; otherwise edits are
        /// dropped on exit.
        /// </summary>
        void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            if (_settings.Any(x => x.Dirty))
            {
                string message = string.Format("Сохранить изменения {0} параметров перед выходом?", _settings.Count(x => x.Dirty));
                if (MessageBox.Show(message, "Подтверждение", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    Save();
                }
            }
            this.Dispatcher.ShutdownStarted -= Dispatcher_ShutdownStarted;
        }

        private void ScrollToEnd()
        {
            // Reaches the grid's ScrollViewer through its first visual child, taken as a
            // Decorator; if the template differs, a cast yields null and nothing scrolls.
            if (this.settingsDataGrid.Items.Count > 0)
            {
                var border = VisualTreeHelper.GetChild(this.settingsDataGrid, 0) as Decorator;
                if (border != null)
                {
                    var scroll = border.Child as ScrollViewer;
                    if (scroll != null)
                        scroll.ScrollToEnd();
                }
            }
        }
    }

    /// <summary>
    /// Immutable status text with an error flag, created by SetMessage.
    /// </summary>
    public class MessageItem
    {
        public MessageItem(string body, bool error)
        {
            Body = body;
            Error = error;
        }

        public string Body { get; private set; }
        public bool Error { get; private set; }
    }
}
