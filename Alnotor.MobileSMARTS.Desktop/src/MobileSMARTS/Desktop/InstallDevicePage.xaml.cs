using System.Windows;
using Alnotor.Infrastructure;

namespace Alnotor.MobileSMARTS.Desktop
{
	/// <summary>
	/// The wizard's device step: starts the client installer for the instance.
	/// </summary>
	public partial class InstallDevicePage : UserForm
	{
		public InstallDevicePage()
		{
			InitializeComponent();
		}

		private void InstallDevice_Click(object sender, RoutedEventArgs e)
		{
			if (!PlatformComponents.RunClientInstaller(App.Instance))
				MessageBox.Show("Программа установки клиента на ТСД не установлена!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}
}
