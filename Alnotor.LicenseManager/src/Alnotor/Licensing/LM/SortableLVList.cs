/*
 * Sortable binding list of LicensingView rows whose comparison keeps the row for the current
 * device ahead of the others.
 */
using System.Collections.Generic;

namespace Alnotor.Licensing.LM
{
	public class SortableLVList : SortableBindingList<LicensingView>
	{
		public SortableLVList() { }
		public SortableLVList(IList<LicensingView> list)
			: base(list)
		{ }

		/// <summary>
		/// When exactly one row matches Program.CurrentDeviceCode, it compares as smaller; nulls
		/// and all other pairs use the base comparison.
		/// </summary>
		protected override int Compare(LicensingView lhs, LicensingView rhs)
		{
			if (lhs != null && rhs != null)
			{
				if (lhs.DeviceId == Program.CurrentDeviceCode && rhs.DeviceId != Program.CurrentDeviceCode)
				{
					return -1;
				}
				else
					if (lhs.DeviceId != Program.CurrentDeviceCode && rhs.DeviceId == Program.CurrentDeviceCode)
					{
						return 1;
					}
			}
			return base.Compare(lhs, rhs);
		}
	}
}
