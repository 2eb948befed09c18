/*
 * Holds two factory ids, four offset/count slots and a reusable int list. Reset zeroes only the
 * slot counts and clears the list, leaving the ids and offsets as they were.
 */
using System.Collections.Generic;

namespace Evvirel.Clashes
{
	public struct ClashEntitySlots
	{
		public void Reset()
		{
			entities_cache.Clear();
			firstObjectSlotA.count = 0;
			firstObjectSlotB.count = 0;
			geometrySlotA.count = 0;
			geometrySlotB.count = 0;
		}

		/// <summary>
		/// default(ClashEntitySlots) leaves entities_cache null, so Reset throws unless the value
		/// was built through this constructor.
		/// </summary>
		public ClashEntitySlots(int unused)
		{
			entities_cache = new List<int>(4);
			factoryIdA = 0;
			factoryIdB = 0;
			firstObjectSlotA = default(Slot);
			firstObjectSlotB = default(Slot);
			geometrySlotA = default(Slot);
			geometrySlotB = default(Slot);
		}

		public int factoryIdA;
		public int factoryIdB;

		public struct Slot
		{
			public int offset;
			public int count;
		}

		public Slot firstObjectSlotA;
		public Slot firstObjectSlotB;
		public Slot geometrySlotA;
		public Slot geometrySlotB;

		public List<int> entities_cache;
	}
}
