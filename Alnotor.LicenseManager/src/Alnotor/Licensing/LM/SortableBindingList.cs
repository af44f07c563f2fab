/*
 * Keeps the sort property, direction and a sorted flag, which the Core overrides report so bound
 * grids show the sort state. ApplySortCore reorders the items and raises one Reset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Alnotor.Licensing.LM
{
	/// <summary>
	/// A BindingList that a grid can sort by a column: the rows are ordered by Compare, which
	/// compares the values of the sort property (IComparable, else their text).
	/// </summary>
	public class SortableBindingList<T> : BindingList<T>
	{
		bool isSorted;
		PropertyDescriptor sortProperty;
		ListSortDirection sortDirection;

		public SortableBindingList() { }
		public SortableBindingList(IList<T> list)
			: base(list)
		{ }

		protected override bool SupportsSortingCore { get { return true; } }
		protected override bool IsSortedCore { get { return isSorted; } }
		protected override PropertyDescriptor SortPropertyCore { get { return sortProperty; } }
		protected override ListSortDirection SortDirectionCore { get { return sortDirection; } }

		protected override void ApplySortCore(PropertyDescriptor prop, ListSortDirection direction)
		{
			sortProperty = prop;
			sortDirection = direction;
			// Items is the wrapped list: a List<T> is sorted in place, and anything else is sorted
			// as a copy and written back slot by slot, which raises no per-item change events.
			var items = Items as List<T>;
			if (items == null)
			{
				items = new List<T>(Items);
			}
			items.Sort(Compare);
			if (!ReferenceEquals(items, Items))
			{
				for (int i = 0; i < items.Count; i++)
					Items[i] = items[i];
			}
			isSorted = true;
			OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
		}

		protected override void RemoveSortCore()
		{
			// The current order stays; removing the sort neither restores the earlier order nor
			// raises a notification.
			isSorted = false;
			sortProperty = null;
		}

		protected virtual int Compare(T lhs, T rhs)
		{
			if (sortProperty == null) return 0;
			object l = lhs == null ? null : sortProperty.GetValue(lhs);
			object r = rhs == null ? null : sortProperty.GetValue(rhs);
			int result;
			// Nulls sort first when ascending: null, 5, 2 gives null, 2, 5, and descending negates
			// each result to give 5, 2, null.
			if (l == null) result = r == null ? 0 : -1;
			else if (r == null) result = 1;
			else if (l is IComparable) result = ((IComparable)l).CompareTo(r);
			else result = string.Compare(l.ToString(), r.ToString(), StringComparison.CurrentCulture);
			return sortDirection == ListSortDirection.Ascending ? result : -result;
		}
	}
}
