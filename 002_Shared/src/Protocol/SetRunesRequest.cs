/*
 * Selects a rune set by id; validate accepts 0, 1, 2 or the EMPTY_RUNESET marker 255.
 */
using Shared.BinarySerializer;

namespace Shared.Protocol
{
	public class SetRunesRequest : IDataStruct
	{
		public const byte EMPTY_RUNESET = 255;
		
		public short runeSetId;

		public SetRunesRequest() {}

		public bool Serialize(IBinarySerializer dst)
		{
			dst.Add(ref runeSetId);
			return true;
		}

		public bool validate()
		{
			return runeSetId == EMPTY_RUNESET || (runeSetId >= 0 && runeSetId < 3);
		}
	}
}
