/*
 * Lets the user pick one installed base from a list in a modal window. The constructor loads the
 * list and makes the window its own binding source. SelectedBase changes notify the bindings so
 * that IsCorrectData and the path text follow. OK, double-click and Cancel set DialogResult and
 * close the window.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;

namespace Alnotor.MobileSMARTS.Desktop
{
    /// <summary>
    /// Логика взаимодействия для SelectOneCBaseForm.xaml
    /// </summary>
    public partial class SelectOneCBaseForm : Window, INotifyPropertyChanged
    {
        public SelectOneCBaseForm()
        {
            InitializeComponent();

            Bases = OneCBase.GetInstalledBases(false);
            this.DataContext = this;
            basesList.Focus();
        }

        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        public bool IsCorrectData
        {
            get
            {
                if (SelectedBase != null)
                    return true;
                return false;
            }
        }

        OneCBase selectedBase;
        public OneCBase SelectedBase
        {
            get { return this.selectedBase; }
            set
            {
                this.selectedBase = value;
                OnPropertyChanged("");
            }
        }

        /// <summary>
        /// Empty when nothing is selected; otherwise one line with the selected base's Path
        /// followed by a line break.
        /// </summary>
        public string Connection1CInfo
        {
            get
            {
                var currentBase = selectedBase;
                if (currentBase != null)
                {
                    var str = new StringBuilder();
                    str.AppendFormat("Папка/Адрес базы: {0}", currentBase.Path).AppendLine();
                    return str.ToString();
                }
                return "";
            }
        }

        public List<OneCBase> Bases { get; set; }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Double-click accepts only when an item is selected; otherwise the window stays open.
        /// </summary>
        void Double_Click(object sender, MouseButtonEventArgs e)
        {
            if (SelectedBase != null)
            {
                DialogResult = true;
                Close();
            }
        }
    }
}
