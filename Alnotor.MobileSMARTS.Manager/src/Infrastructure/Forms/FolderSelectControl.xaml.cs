/*
 * A reusable folder picker: a text box and a browse button around a Folder dependency property
 * that binds two-way by default, so a bound source is updated when the user types and presses
 * Enter or picks a folder. Every change of the property, from any source, raises FolderChanged
 * through the static property callback.
 */
using Alnotor.Infrastructure;         //AppInstance, AppInstanceSettings
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Data;



namespace Alnotor.Infrastructure.Forms
{
    /// <summary>
    /// Логика взаимодействия для FolderSelectControl.xaml
    /// </summary>
    public partial class FolderSelectControl : UserControl
    {
        /// <summary>
        /// Registered as attached but read and written through the Folder wrapper; the default is
        /// an empty string.
        /// </summary>
        public static DependencyProperty FolderProperty = DependencyProperty.RegisterAttached(
            "Folder", typeof(string), typeof(FolderSelectControl), new FrameworkPropertyMetadata("",
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                new PropertyChangedCallback(OnFolderPropertyChanged)));


        public event DependencyPropertyChangedEventHandler FolderChanged;
        protected void OnFolderChanged(DependencyPropertyChangedEventArgs e)
        {
            if (FolderChanged != null)
                FolderChanged(this, e);
        }
        public string Folder
        {
            get { return GetValue(FolderProperty) as string; }
            set
            {
                // Null becomes an empty string only when set through this wrapper; bindings and
                // direct SetValue calls go around it.
                if (value == null)
                    value = "";
                SetValue(FolderProperty, value);
            }
        }
        private static void OnFolderPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as FolderSelectControl).OnFolderChanged(e);
        }
      
        public FolderSelectControl()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Выбрать папку
        /// </summary>
        private void folderSelect_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.SelectedPath = Folder;

            // Dialog failures are ignored, and a cancelled dialog keeps the current folder.
            try { dlg.ShowDialog(); }
            catch { }

            if (!string.IsNullOrEmpty(dlg.SelectedPath))
                Folder = dlg.SelectedPath;
        }

        private void tb_Keydown(object sender, KeyEventArgs e)
        {
            if (!(sender is TextBox))
                return;

            // Enter commits the typed path to the bound source without the box losing focus.
            if (e.Key == Key.Return)
            {
                BindingExpression b = (sender as TextBox).GetBindingExpression(TextBox.TextProperty);
                if (b != null)
                    b.UpdateSource();
            }
            
        }

    }
}
