/*
 * Lists the quest slot ids to check; Validate needs a non-null, non-empty array.
 */
using Shared.BinarySerializer;

namespace Shared.Protocol.Quests
{
	public class CheckSlotsRequest : IDataStruct
	{
		public int[] slotIds;
		
		public CheckSlotsRequest() {}
		
		public bool Serialize(IBinarySerializer dst)
		{
			dst.Add(ref slotIds);
			return true;
		}
		
		public bool Validate()
		{
			return slotIds != null && slotIds.Length > 0; 
		}
	}
}
