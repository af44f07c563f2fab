/*
 * Shows a software version description: the value assigned to VersionInfo becomes DataContext for
 * the XAML bindings, and VersionInfo reads back null if DataContext holds any other type.
 */
using System.Windows;

namespace Alnotor.Infrastructure.Forms
{
    /// <summary>
    /// Описание новой версии платформы (что нового).
    /// </summary>
    public partial class ShowDescriptionWindow : Window
    {
        public ShowDescriptionWindow()
        {
            InitializeComponent();
        }

        public CheckUpdate.SoftwareVersionDescription VersionInfo
        {
            get { return DataContext as CheckUpdate.SoftwareVersionDescription; }
            set { DataContext = value; }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
