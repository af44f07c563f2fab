namespace Alnotor.MobileSMARTS.Desktop
{
	/// <summary>
	/// The wizard's first page; Forward goes on through the wizard's own command binding.
	/// </summary>
	public partial class BeginWizardPage : UserForm
	{
		public BeginWizardPage()
		{
			InitializeComponent();
		}

		public string AppDescriptionText
		{
			get { return App.AppDescriptionText; }
		}
	}
}
