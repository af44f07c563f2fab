using System.Windows;
using System.Windows.Input;

namespace Alnotor.MobileSMARTS.Desktop
{
	/// <summary>
	/// Chooses the exchange type: the setting ExchangeType ("OneC" or "XlsCsv") is stored when the
	/// wizard goes forward, and the wizard's next page follows it.
	/// </summary>
	public partial class SelectConnectionTypePage : UserForm
	{
		public SelectConnectionTypePage()
		{
			InitializeComponent();
			isOneC = !App.XlsCsvMode;
		}

		bool isOneC;
		public bool IsOneC
		{
			get { return isOneC; }
			set { isOneC = value; OnPropertyChanged(""); }
		}

		public bool IsXlsCsv
		{
			get { return !isOneC; }
			set { IsOneC = !value; }
		}

		private void Close_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
			e.Handled = true;
		}

		private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			var settings = App.Instance.GetSettings();
			settings.SetValue("ExchangeType", IsOneC ? "OneC" : "XlsCsv");
			App.Instance.SaveSettings(settings);
			// The wizard reads the type from App.AppSettings, so the cached settings are dropped.
			App.Refresh(false);
			ApplicationCommands.Close.Execute(true, this.Parent as IInputElement);
		}
	}
}
