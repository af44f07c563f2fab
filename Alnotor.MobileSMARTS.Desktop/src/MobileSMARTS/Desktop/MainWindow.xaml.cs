using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Alnotor.MobileSMARTS.Desktop
{
    /// <summary>
    /// The main window: a ModalDialogsTrain that starts with StartForm; every form is opened on
    /// top of it by ApplicationCommands.Open and closed by ApplicationCommands.Close. The menu opens
    /// the forms that StartForm has no link to (About is StartForm's "Подробнее").
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Title = string.Format("{0} - {1}", App.AppDescriptionText, App.AppInstanceText);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.AppIcon != null)
            {
                var iconStream = new MemoryStream();
                App.AppIcon.Save(iconStream);
                iconStream.Seek(0, SeekOrigin.Begin);
                this.Icon = BitmapFrame.Create(iconStream);
            }
            Open(new StartForm() { Title = "Главная" });
        }

        private void Open(UserForm form)
        {
            ApplicationCommands.Open.Execute(form, dialogs);
        }

        private void ProductsBook_Click(object sender, RoutedEventArgs e)
        {
            Open(new ProductsBookSettingsForm() { Title = "Справочник номенклатуры" });
        }

        private void Devices_Click(object sender, RoutedEventArgs e)
        {
            Open(new DeviceManagementForm() { Title = "Мониторинг устройств" });
        }

        private void SettingsEditor_Click(object sender, RoutedEventArgs e)
        {
            Open(new SettingsEditor() { Title = "Редактор настроек" });
        }
    }
}
