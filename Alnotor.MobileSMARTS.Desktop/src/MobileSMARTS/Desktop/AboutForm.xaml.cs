/*
 * Serves as an about dialog that binds to itself and shows read-only details taken from App: the
 * instance header, the app description, server mode, the data service address and the mode view.
 * VersionInfo builds a multi-line version report lazily on a background thread and returns
 * placeholder text until it is ready. It then raises change notifications so bindings read the
 * finished text. VersionInfoLoaded stays false until that text exists and gates the Refresh
 * command. Refresh clears the cached text, so the next read of VersionInfo starts a new load.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using Alnotor.Infrastructure;

namespace Alnotor.MobileSMARTS.Desktop
{
    public partial class AboutForm : UserForm
    {
        public AboutForm() {
            InitializeComponent();
            // Binding to itself lets the XAML reach these properties directly by name.
            DataContext = this;
        }

        public Alnotor.Infrastructure.AppInstance Instance {
            get {
                return App.Instance;
            }
        }

        public string AboutHeader {
            get {
                return App.GetInstanceDescription(false);
            }
        }

        public string AppDescriptionText {
            get {
                return App.GetAppDescription(true);
            }
        }


        /// <summary>
        /// Reports false while settings are not loaded.
        /// </summary>
        public bool IsServerMode {
            get {
                if (App.AppSettings == null)
                    return false;
                return App.AppSettings.ServerMode;
            }
        }

        public string DataServiceAddress {
            get {
                if (App.Instance == null)
                    return "не удалось определить";

                // On failure the exception message is shown in place of the address.
                try {
                    var ds = App.Instance.GetDataStorage();
                    return ds.Url;
                } catch (Exception e) {
                    return e.Message;
                }
            }
        }

        string versionInfo = "";
        public string VersionInfo {
            get {
                // An empty string is the "not yet loaded" state, and it is also what
                // Refresh_Executed resets to.
                if (string.IsNullOrEmpty(versionInfo)) {
                    // The lookup runs on a background thread because it can wait on network calls.
                    // The placeholder text is shown until it finishes.
                    new Thread(() => {
                        // The text is stored before the notifications, so bindings that re-read
                        // after them get the finished report rather than the placeholder.
                        versionInfo = GenerateVersionText();
                        OnPropertyChanged("VersionInfo");
                        OnPropertyChanged("VersionInfoLoaded");
                    }) { IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();
                    return "идет получение данных";
                }
                else
                    return versionInfo;
            }
        }

        /// <summary>
        /// Also enables Refresh, so a new refresh cannot start until the current load has produced
        /// its text.
        /// </summary>
        public bool VersionInfoLoaded {
            get {
                return !string.IsNullOrEmpty(versionInfo);
            }
        }

        private string GenerateVersionText() {
            // Each component adds one formatted line, and AppendLine puts a line break after every
            // entry, the last included.
            var builder = new StringBuilder();

            // With no AppDescription the null-conditional yields null, which AppendFormat prints
            // as an empty value instead of throwing.
            builder.AppendFormat("Версия приложения: {0}", App.AppDescription?.AppVersion).AppendLine();
            builder.AppendFormat("Версия MSI платформы: {0}", Infrastructure.PlatformComponents.GetMsiPlatformVersion()).AppendLine();
            builder.AppendFormat("Версия инфраструктуры: {0}", Infrastructure.PlatformComponents.GetInfrastuctureComponentVersion()).AppendLine();
            builder.AppendFormat("Версия COM: {0}", Infrastructure.PlatformComponents.GetConnectorComponentVersion()).AppendLine();
            builder.AppendFormat("Версия 1C COM: {0}", Infrastructure.PlatformComponents.GetOneCComponentVersion()).AppendLine();

            // Server versions are queried only in server mode. Each call is limited to 4000 ms.
            if (IsServerMode) {
                string versionString = "";
                try {
                    ManagerService service = ManagerService.CreateManagerService(App.AppSettings.MSServerAddress);
                    // The timeout is set before GetVersion, so an unreachable server delays the
                    // report by at most this limit.
                    service.Timeout = 4000;
                    versionString = service.GetVersion();
                }
                catch (System.Net.WebException) {
                    versionString = "не получен ответ";
                }
                catch (Exception error) {
                    Log.Write("Получение версии сервера Mobile SMARTS", error);
                    versionString = "ошибка";
                }
                builder.AppendFormat("Версия сервера Mobile SMARTS: {0}", versionString).AppendLine();

                versionString = "";
                try {
                    // The data storage query follows the same pattern with the same timeout and
                    // handling, so the two results are reported separately.
                    var ds = App.Instance.GetDataStorage();
                    ds.Timeout = 4000;
                    versionString = ds.GetVersion();
                }
                catch (System.Net.WebException) {
                    versionString = "не получен ответ";
                }
                catch (Exception error) {
                    Log.Write("Получение версии сервера данных", error);
                    versionString = "ошибка";
                }
                builder.AppendFormat("Версия сервера данных: {0}", versionString).AppendLine();

            }

            return builder.ToString();
        }

        public Infrastructure.AppInstanceSettings.AppModeView ModeView {
            get {
                // The mode view is null when there is no instance or no settings.
                if (Instance == null || App.AppSettings == null)
                    return null;
                return App.AppSettings.ModeView;
            }
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e) {
            // Nothing is opened when there is no instance.
            if (Instance != null)
                App.OpenPage(Instance.Folder, "");
        }


        private void Refresh_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            // Marking the event handled stops the query from bubbling to parent elements. While a
            // load is in progress Refresh stays disabled.
            e.CanExecute = VersionInfoLoaded;
            e.Handled = true;
        }

        private void Refresh_Executed(object sender, ExecutedRoutedEventArgs e) {
            e.Handled = true;
            // Clearing the cached text and signalling all properties makes VersionInfo start a
            // fresh load and turns VersionInfoLoaded false.
            versionInfo = "";
            OnPropertyChanged();
        }
    }
}
