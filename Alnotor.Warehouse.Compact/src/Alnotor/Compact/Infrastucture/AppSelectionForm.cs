using Alnotor.CompactForms;
using Alnotor.Infrastructure;
using Alnotor.Infrastructure.Gui;

namespace Alnotor.Compact.Infrastucture
{
	/// <summary>
	/// Choice of the instance (database) to open. It lists the instances in Session["avaibleApps"],
	/// or else every registered one; the choice is left in Session["selectedApp"] (null when the
	/// user goes back).
	/// </summary>
	public class AppSelectionForm : ListSelectionForm
	{
		public AppSelectionForm()
		{
			Title = LR.Get("Выберите базу");
			FormStack.Session["selectedApp"] = null;
			AppInstanceInfoList apps = FormStack.Session["avaibleApps"] as AppInstanceInfoList;
			if (apps == null)
				apps = AppInstanceInfoWinHelper.SearchEarlyConnectedApps();
			for (int i = 0; i < apps.Count; i++)
			{
				AddItem(apps[i], apps[i].Name);
			}
		}

		protected override void OnSelected(object item)
		{
			FormStack.Session["selectedApp"] = item;
		}
	}
}
