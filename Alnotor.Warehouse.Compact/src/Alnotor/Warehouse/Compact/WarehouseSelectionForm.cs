using Alnotor.Infrastructure.Gui;

namespace Alnotor.Warehouse.Compact
{
	/// <summary>
	/// Choice among the warehouses of the logged-in user; the choice becomes
	/// MainApp.CurrentWarehouse (null when the user goes back).
	/// </summary>
	public class WarehouseSelectionForm : ListSelectionForm
	{
		public WarehouseSelectionForm()
		{
			Title = LR.Get("Выберите склад");
			User user = MainApp.CurrentUser;
			for (int i = 0; i < user.WarehouseIds.Count; i++)
			{
				Warehouse warehouse = user.GetWarehouse(i);
				if (warehouse != null)
					AddItem(warehouse, warehouse.Name);
			}
		}

		protected override void OnSelected(object item)
		{
			MainApp.CurrentWarehouse = (Warehouse)item;
		}

		protected override void OnCancelled()
		{
			MainApp.CurrentWarehouse = null;
		}
	}
}
