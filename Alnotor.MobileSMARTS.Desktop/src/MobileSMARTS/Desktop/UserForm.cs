/*
 * Provides a base control for forms. It clears the focus visual style, routes its own Loaded and
 * Unloaded events to overridable hooks, exposes Title through Window's title property, and raises
 * PropertyChanged for bindings.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Alnotor.MobileSMARTS.Desktop
{
    public class UserForm : UserControl, INotifyPropertyChanged
    {
        public UserForm()
        {
            this.FocusVisualStyle = null;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            // Делаем сброс, чтобы переключения устойчативо не прилипали от предков.
            this.FocusVisualStyle = null;
        }

        protected virtual void OnLoaded(object sender, RoutedEventArgs e) { }

        protected virtual void OnUnloaded(object sender, RoutedEventArgs e) { }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }
        public static readonly DependencyProperty TitleProperty =
            Window.TitleProperty.AddOwner(typeof(UserForm), new PropertyMetadata("title"));

        #region Support for MVVM

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// An empty name, the default, tells WPF bindings that all properties changed.
        /// </summary>
        protected void OnPropertyChanged(string name = "")
        {
            var handler = PropertyChanged; 
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion
    }
}
