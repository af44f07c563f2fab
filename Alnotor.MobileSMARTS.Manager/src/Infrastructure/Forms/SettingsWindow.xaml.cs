/*
 * A database settings dialog that works in a fixed order. The constructor routes the name box's
 * validation to ValidateName and fills the mode list. Window_Loaded shows the application text,
 * loads Settings from the AppInstance in DataContext when the caller gave none, and shows or hides
 * the settings panel. Changing the mode may create default server settings and decides which
 * server panel is visible. ok_Click runs every check and sets DialogResult only if all of them
 * pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Alnotor.Infrastructure.Forms
{
    /// <summary>
    /// Настройки базы: название, комментарий, папка (если разрешено её менять), режим работы и
    /// настройки сервера. DataContext - AppInstance; настройки правятся на месте в Settings
    /// (если их не передали - читаются из папки базы).
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Backing field for Settings; the setter also keeps settingsPanel's DataContext pointing
        /// at the same object.
        /// </summary>
        AppInstanceSettings settings;

        public SettingsWindow()
        {
            InitializeComponent();
            // Every CustomValitationRule on the name box's Text binding reports ValidateName's
            // verdict, so Validation.GetHasError(nameBox) in ok_Click follows the same rule.
            foreach (var rule in BindingOperations.GetBinding(nameBox, TextBox.TextProperty).ValidationRules.OfType<CustomValitationRule>())
                rule.OnValidate += ValidateName;
            // Offers exactly three modes, in this order: Database, Server, RemoteServer.
            modeBox.ItemsSource = new List<AppInstanceSettings.AppModeView>
            {
                new AppInstanceSettings.AppModeView(AppInstanceMode.Database),
                new AppInstanceSettings.AppModeView(AppInstanceMode.Server),
                new AppInstanceSettings.AppModeView(AppInstanceMode.RemoteServer)
            };
        }

        /// <summary>
        /// Read only in Window_Loaded, so it has to be set before the window is shown to appear in
        /// appText.
        /// </summary>
        public AppDescription AppDescr { get; set; }

        public AppInstanceSettings Settings
        {
            get { return settings; }
            set
            {
                settings = value;
                // Rebinds the panel to the new object. The panel's visibility is decided only in
                // Window_Loaded, so a value assigned later does not show or hide the panel.
                settingsPanel.DataContext = value;
            }
        }

        AppInstance Instance
        {
            // Null whenever DataContext is not an AppInstance; the folder check in ok_Click is
            // then skipped.
            get { return DataContext as AppInstance; }
        }

        /// <summary>
        /// Разрешить выбор папки базы (для новой базы).
        /// </summary>
        public void AllowEditFolder()
        {
            // Enables folder selection; nothing in this class disables it again.
            folderSelect.IsEnabled = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (AppDescr != null)
                appText.Text = AppDescr.GetDisplayString();
            // Settings are read from the database folder only when the caller passed none. If
            // loading fails, the error is logged, Settings stays null and the panel is collapsed,
            // so only the fields outside it can be edited.
            if (Settings == null && Instance != null)
            {
                try
                {
                    Settings = Instance.GetSettings();
                }
                catch (Exception ex)
                {
                    Log.Write(string.Format("Ошибка загрузки настроек базы данных '{0}'.", Instance.Name), ex);
                }
            }
            settingsPanel.Visibility = Settings == null ? Visibility.Collapsed : Visibility.Visible;
            UpdatePanels();
        }

        private ValidationResult ValidateName(object value, CultureInfo cultureInfo)
        {
            // Rejects null, empty and whitespace-only names, and any value that is not a string;
            // for example "   " trims to length 0 and fails.
            if (string.IsNullOrEmpty(value as string) || (value as string).Trim().Length == 0)
                return new ValidationResult(false, "Укажите название базы.");
            return new ValidationResult(true, null);
        }

        private void modeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Mode changes are ignored until settings exist, which also leaves both server panels
            // collapsed.
            if (Settings == null)
                return;
            // Entering local server mode with no server settings creates defaults. Setting
            // DataContext to null and then back to the same object makes every binding in the
            // panel read its source again, so the fields pick up the new ServerSettings.
            if (Settings.LocalServerMode && Settings.ServerSettings == null)
            {
                Settings.ServerSettings = new AppInstanceServerSettings();
                settingsPanel.DataContext = null;
                settingsPanel.DataContext = Settings;
            }
            UpdatePanels();
        }

        void UpdatePanels()
        {
            // Each server panel is visible only in its own mode, and both are collapsed when there
            // are no settings.
            serverPanel.Visibility = Settings != null && Settings.LocalServerMode ? Visibility.Visible : Visibility.Collapsed;
            remotePanel.Visibility = Settings != null && Settings.RemoteServerMode ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checks run in order and stop at the first ArgumentException, which is shown as a
                // warning while the window stays open. Other exception types, including any from
                // ValidateServersPorts, are not caught here.
                if (Validation.GetHasError(nameBox))
                    throw new ArgumentException("Укажите название базы.");
                if (Instance != null && string.IsNullOrEmpty(Instance.Folder))
                    throw new ArgumentException("Укажите папку базы.");
                if (Settings != null)
                {
                    if (Settings.RemoteServerMode && string.IsNullOrEmpty(Settings.MSServerAddress))
                        throw new ArgumentException("Укажите адрес сервера.");
                    // Ports are checked only in local server mode and only when server settings
                    // exist.
                    if (Settings.LocalServerMode && Settings.ServerSettings != null)
                        Settings.ServerSettings.ValidateServersPorts();
                }
            }
            catch (ArgumentException ex)
            {
                MessageBox.Show(ex.Message, "Настройки базы данных", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Setting DialogResult closes a window shown with ShowDialog and reports success to
            // the caller.
            DialogResult = true;
        }
    }
}
