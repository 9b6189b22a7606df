/*
 * Pairs a player id with an online flag; Serialize passes both through one serializer in fixed
 * order, the id first, then the flag.
 */
using Shared.BinarySerializer;

namespace Shared.Protocol
{
	public class OnlineStatus : IDataStruct
	{
		public long playerId;
		public bool online;

		public OnlineStatus() {}

		public OnlineStatus(long playerId, bool online)
		{
			this.playerId = playerId;
			this.online = online;
		}

		public bool Serialize(IBinarySerializer dst)
		{
			dst.Add(ref playerId);
			dst.Add(ref online);
			return true;
		}
	}
}
