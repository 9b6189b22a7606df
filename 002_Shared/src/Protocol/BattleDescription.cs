using Shared.Battle;
using Shared.BinarySerializer;
using static Shared.Battle.BattleTopology;

namespace Shared.Protocol
{
	/// <summary>
	/// What a client needs to prepare a battle: the topology, its own role and id, the arena
	/// (mission) to load, the players' heroes and the battle id.
	/// </summary>
	public class BattleDescription : IDataStruct
	{
		public BattleTopologyModel Topology;
		public PlayerRole Role;
		public IDLong<IClient> PlayerId;
		public int ArenaId;
		public PlayerDataSet PlayersData;
		public long BattleId;

		public BattleDescription() { }

		public BattleDescription(BattleTopologyModel topology, PlayerRole role, IDLong<IClient> playerId, int arenaId, PlayerDataSet playersData, long battleId)
		{
			Topology = topology;
			Role = role;
			PlayerId = playerId;
			ArenaId = arenaId;
			PlayersData = playersData;
			BattleId = battleId;
		}

		public bool Serialize(IBinarySerializer dst)
		{
			dst.Add(ref Topology);
			dst.Add(ref Role);
			dst.AddIDLong(ref PlayerId);
			dst.Add(ref ArenaId);
			dst.Add(ref PlayersData);
			dst.Add(ref BattleId);
			return true;
		}
	}
}
