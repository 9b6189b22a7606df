/*
 * Allocates billboard slots by type and count, fetches a billboard by slot, and refreshes a slot.
 */
using System.Collections.Generic;
namespace PlanarBillboardSet
{
	public interface IEngineHandler
	{
		List<int> AllocateNewSlots(int typeId, int count);
		Billboard AcquireSlot(int slotId);
		void RefreshSlot(int slot);
	}
}
