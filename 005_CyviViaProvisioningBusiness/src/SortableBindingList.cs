/*
 * Lets a bound grid sort by a column: ApplySortCore sorts the items in place with SortComparer and
 * records the property and direction. It then raises a Reset so bound controls redraw.
 * RemoveSortCore only clears the sort state, and the items keep their sorted order.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace CyviVia.Provisioning.Business
{
	/// <summary>A binding list that a grid can sort by any property (SortComparer orders it).</summary>
	public class SortableBindingList<T> : BindingList<T>
	{
		bool _isSorted;
		PropertyDescriptor _sortProperty;
		ListSortDirection _sortDirection;

		protected override bool SupportsSortingCore { get { return true; } }
		protected override bool IsSortedCore { get { return _isSorted; } }
		protected override PropertyDescriptor SortPropertyCore { get { return _sortProperty; } }
		protected override ListSortDirection SortDirectionCore { get { return _sortDirection; } }

		protected override void ApplySortCore(PropertyDescriptor prop, ListSortDirection direction)
		{
			var items = (List<T>)Items;
			items.Sort(new SortComparer<T>(prop, direction));
			_sortProperty = prop;
			_sortDirection = direction;
			_isSorted = true;
			OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
		}

		protected override void RemoveSortCore()
		{
			_isSorted = false;
			_sortProperty = null;
		}
	}
}
