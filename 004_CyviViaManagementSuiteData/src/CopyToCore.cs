using CyviVia.ManagementSuite.Database;
using System;
using System.Collections.Generic;

namespace CyviVia.ManagementSuite.Data
{
	/// <summary>
	/// This class enables Exportable.ExportTo to defer exporting related items.
	/// While we're in the exporting process we may come across other Exportable item, such
	/// as a device running knowledge you're exporting has a patch schedule that's not already there.
	/// Rather than export item by item, we implement an iterative algorithm that exports
	/// objects in batches: with each DB.Save, increment ProgressEvent, and pop the next
	/// queued item until there are no more.
	/// In order to be efficient about not reexporting the same item more than once, we
	/// also implement lookahead. (If you have 200 devices, all referencing the same patch
	/// schedule, we don't want to export that patch schedule 200 times.)
	/// </summary>
	public class CopyToCore
	{
		/// <summary>
		/// State is per thread, so each export thread has its own queue and dedup map.
		/// </summary>
		[ThreadStatic]
		static Dictionary<string, Exportable> _guidMap;
		[ThreadStatic]
		static List<Exportable> _additionalItems;

		[ThreadStatic]
		static bool _active;
		public static bool Active
		{
			get
			{
				return _active;
			}
			set
			{
				// Any assignment, true or false, clears the queue and map, so items queued earlier
				// are dropped.
				_additionalItems = new List<Exportable>();
				_guidMap = new Dictionary<string, Exportable>();
				_active = value;
			}
		}

		public static bool DeferExport(List<Exportable> items)
		{
			// Returns false when no export is active, or on null or empty input, so the caller
			// exports the items itself.
			if (!Active || _additionalItems == null || items == null || items.Count == 0)
			{
				return false;
			}
			lock (_additionalItems)
			{
				foreach (Exportable item in items)
				{
					// Dedup is by Guid across the whole active session, so an item already popped
					// is not queued again.
					if (!_guidMap.ContainsKey(item.Guid))
					{
						_additionalItems.Add(item);
						_guidMap[item.Guid] = item;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// FIFO pop; returns null when the queue is empty. Calling it before Active has been set on
		/// this thread throws, because lock on a null list fails.
		/// </summary>
		public static Exportable PopAdditionalItem()
		{
			lock(_additionalItems)
			{
				if(_additionalItems.Count == 0)
				{
					return null;
				}

				//pop the head of the queue
				Exportable ret = _additionalItems[0];
				_additionalItems.RemoveAt(0);
				return ret;
			}
		}
	}
}
