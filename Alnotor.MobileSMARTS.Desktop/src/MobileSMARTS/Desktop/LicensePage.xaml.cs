/*
 * License wizard page that runs the license manager for the current instance, opens the license
 * instructions page, and forwards its Close command to the parent element.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alnotor.Infrastructure;

namespace Alnotor.MobileSMARTS.Desktop
{
	public partial class LicensePage : UserForm
	{
		public LicensePage()
		{
			InitializeComponent();
		}

		private void Close_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
			e.Handled = true;
		}
		private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			ApplicationCommands.Close.Execute(true, this.Parent as System.Windows.IInputElement);
		}

		private void LicManager_Click(object sender, RoutedEventArgs e)
		{
			bool result = PlatformComponents.RunLicenseManager(App.Instance);
			// A false result from RunLicenseManager is reported as the manager not being
			// installed.
			if(!result)
				MessageBox.Show("Менеджер лицензий не установлен!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
		}

		private void aboutLic_Click(object sender, RoutedEventArgs e)
		{
			// Uses the application's own instructions link when it is set, otherwise a fixed
			// vendor page.
			if (App.AppDescription != null && !String.IsNullOrEmpty(App.AppDescription.AboutLicLink))
				App.OpenPage(App.AppDescription.AboutLicLink, "");
			else
				App.OpenPage(@"http://vendor.example/support/Инструкция+по+получению+лицензии+для+Mobile+SMARTS+2008/", "");
		}
	}
}
