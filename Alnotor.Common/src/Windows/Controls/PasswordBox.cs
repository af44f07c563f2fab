using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Alnotor.Windows.Controls
{
	/// <summary>
	/// Interaction logic for PasswordBox.xaml
	/// </summary>
	public partial class PasswordBox : UserControl
	{
		/// <summary>
		/// Wraps the inner PasswordBox so the password can be bound through a dependency property.
		/// </summary>
		public PasswordBox()
		{
			InitializeComponent();
			passwordBox.GotFocus += passwordBox_GotFocus;
			passwordBox.LostFocus += passwordBox_LostFocus;
			passwordBox.PasswordChanged += passwordBox_LostFocus;
		}

		private void passwordBox_GotFocus(object sender, RoutedEventArgs e)
		{
			passwordBox.SelectAll();
		}

		private void passwordBox_LostFocus(object sender, RoutedEventArgs e)
		{
			this.Password = passwordBox.Password;
		}

		//Password
		public static DependencyProperty PasswordProperty = DependencyProperty.RegisterAttached("Password", typeof(String), typeof(PasswordBox),
			new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordPropertyChanged));


		public String Password
		{
			get
			{
				return this.GetValue(PasswordProperty) as String;
			}
			set
			{
				// Null is stored as an empty string so the getter never returns null after a set.
				if (value == null)
					value = "";
				this.SetValue(PasswordProperty, value);
			}
		}

		/// <summary>
		/// Copies the new value into the inner box, unless it already holds it (as after typing); a
		/// null new value clears it.
		/// </summary>
		private static void OnPasswordPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			PasswordBox pb = d as PasswordBox;
			if (pb.passwordBox.Password != (e.NewValue as string))
				pb.passwordBox.Password = e.NewValue as string;
		}
	}
}
