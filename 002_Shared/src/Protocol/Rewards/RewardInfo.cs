/*
 * A single reward: a type, a subtype and an amount.
 */
using System;
using Shared.BinarySerializer;
using Shared.Meta;

namespace Shared.Protocol.Rewards
{
	public class RewardInfo : IDataStruct
	{
		public RewardType Type;
		public short Subtype;
		public int Value;

		public RewardInfo() {}
		
		public bool Serialize(IBinarySerializer dst)
		{
			// The type is narrowed to one byte and cast back, so reading restores it.
			byte t = (byte)Type;
			dst.Add(ref t);
			Type = (RewardType)t;
			
			dst.Add(ref Subtype);
			dst.Add(ref Value);
			return true;
		}
	}
}
