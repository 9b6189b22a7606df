/*
 * Returns the current quest slot information.
 */
using Shared.BinarySerializer;

namespace Shared.Protocol.Quests
{
	public class GetSlotsInfoResponse : IDataStruct
	{
		public SlotsInfo Slots;
		
		public GetSlotsInfoResponse() {}
		
		public bool Serialize(IBinarySerializer dst)
		{
			dst.Add(ref Slots);
			return true;
		}
	}
}
