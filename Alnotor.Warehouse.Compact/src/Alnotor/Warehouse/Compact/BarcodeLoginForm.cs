namespace Alnotor.Warehouse.Compact
{
	/// <summary>
	/// Login screen that also takes the user's barcode: the entry is looked up as a barcode
	/// first, then as a password.
	/// </summary>
	public class BarcodeLoginForm : LoginForm
	{
		public BarcodeLoginForm()
		{
			Prompt = LR.Get("Отсканируйте штрихкод или введите пароль");
		}

		protected override User FindUser(string entry)
		{
			User user = Environment.Users.FindByBarcode(entry);
			if (user != null)
				return user;
			return base.FindUser(entry);
		}
	}
}
