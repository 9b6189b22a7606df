using System;
using System.Collections.Generic;
using Shared.Protocol;

namespace Shared.Battle
{
	/// <summary>
	/// Who plays in a battle: the players of each team, by client id. Team 0 is the neutral team,
	/// whose first player is the environment (the battle itself, controlling neutral units and
	/// map dispatches); teams 1 and 2 are the sides. A role is a team and a place in it.
	/// </summary>
	public class BattleTopology
	{
		public const int NEUTRAL_TEAM_ID = 0;
		public const int FIRST_TEAM_ID = 1;
		public const int SECOND_TEAM_ID = 2;

		public static readonly IDLong<IClient> ENVIRONMENT_ID = IDLong<IClient>.DeserializeFrom(-2);
		public static readonly IDLong<IClient> ASYNC_OPPONENT_ID = IDLong<IClient>.DeserializeFrom(-3);

		public struct PlayerRole : IEquatable<PlayerRole>
		{
			public static readonly PlayerRole InvalidRole = new PlayerRole(-1, -1);

			private readonly int mTeamId;
			private readonly int mPlayerIdInTeam;

			public PlayerRole(int teamId, int playerIdInTeam)
			{
				mTeamId = teamId;
				mPlayerIdInTeam = playerIdInTeam;
			}

			public int TeamId { get { return mTeamId; } }
			public int PlayerIdInTeam { get { return mPlayerIdInTeam; } }
			public bool IsValid { get { return mTeamId >= 0 && mPlayerIdInTeam >= 0; } }

			public bool Equals(PlayerRole other)
			{
				return mTeamId == other.mTeamId && mPlayerIdInTeam == other.mPlayerIdInTeam;
			}

			public override bool Equals(object obj)
			{
				return obj is PlayerRole && Equals((PlayerRole)obj);
			}

			public override int GetHashCode()
			{
				return (mTeamId << 16) ^ mPlayerIdInTeam;
			}

			public static bool operator ==(PlayerRole a, PlayerRole b) { return a.Equals(b); }
			public static bool operator !=(PlayerRole a, PlayerRole b) { return !a.Equals(b); }

			public override string ToString()
			{
				return string.Format("[{0}:{1}]", mTeamId, mPlayerIdInTeam);
			}
		}

		private readonly List<IDLong<IClient>[]> mTeams;

		public BattleTopology(List<IDLong<IClient>[]> teams)
		{
			mTeams = teams;
		}

		/// <summary>
		/// One player against the bot opponent that the client runs itself.
		/// </summary>
		public static BattleTopology AsyncPVPTopology(IDLong<IClient> playerId)
		{
			return new BattleTopology(new List<IDLong<IClient>[]> {
				new[] { ENVIRONMENT_ID }, new[] { playerId }, new[] { ASYNC_OPPONENT_ID } });
		}

		/// <summary>
		/// One player against the units of the mission's scenario; the second side has no player.
		/// </summary>
		public static BattleTopology AsyncPVETopology(IDLong<IClient> playerId)
		{
			return new BattleTopology(new List<IDLong<IClient>[]> {
				new[] { ENVIRONMENT_ID }, new[] { playerId }, new IDLong<IClient>[0] });
		}

		public static BattleTopology FromProtocolModel(BattleTopologyModel model)
		{
			return new BattleTopology(model.playerRoles);
		}

		public BattleTopologyModel ToProtocolModel()
		{
			return new BattleTopologyModel { playerRoles = mTeams };
		}

		public int TeamsCount
		{
			get { return mTeams.Count; }
		}

		public IEnumerable<PlayerRole> EnumerateTeam(int teamId)
		{
			if (teamId < 0 || teamId >= mTeams.Count)
				yield break;
			for (int i = 0; i < mTeams[teamId].Length; i++)
				yield return new PlayerRole(teamId, i);
		}

		/// <summary>
		/// Every role of every team, the environment's included.
		/// </summary>
		public IEnumerable<PlayerRole> Enumerate()
		{
			for (int teamId = 0; teamId < mTeams.Count; teamId++)
				foreach (var role in EnumerateTeam(teamId))
					yield return role;
		}

		public IEnumerable<PlayerRole> EnumeratePlayers()
		{
			return Enumerate();
		}

		public PlayerRole GetEnviromentRole()
		{
			return new PlayerRole(NEUTRAL_TEAM_ID, 0);
		}

		/// <summary>
		/// InvalidRole for an id that does not play here.
		/// </summary>
		public PlayerRole GetPlayerRole(IDLong<IClient> playerId)
		{
			foreach (var role in Enumerate())
				if (GetPlayerID(role) == playerId)
					return role;
			return PlayerRole.InvalidRole;
		}

		public IDLong<IClient> GetPlayerID(PlayerRole role)
		{
			if (role.TeamId < 0 || role.TeamId >= mTeams.Count || role.PlayerIdInTeam < 0 || role.PlayerIdInTeam >= mTeams[role.TeamId].Length)
				return IDLong<IClient>.Invalid;
			return mTeams[role.TeamId][role.PlayerIdInTeam];
		}

		/// <summary>
		/// The players that no client drives: the environment and the async opponent.
		/// </summary>
		public bool IsPlayerBot(PlayerRole role)
		{
			var id = GetPlayerID(role);
			return id == ENVIRONMENT_ID || id == ASYNC_OPPONENT_ID;
		}

		public bool IsAlly(PlayerRole a, PlayerRole b)
		{
			return a.TeamId == b.TeamId;
		}

		/// <summary>
		/// Roles of different teams are enemies: neutral units can be fought by both sides.
		/// </summary>
		public bool IsEnemy(PlayerRole a, PlayerRole b)
		{
			return a.TeamId != b.TeamId;
		}

		public bool IsNeutral(PlayerRole a, PlayerRole b)
		{
			return a.TeamId != b.TeamId && (a.TeamId == NEUTRAL_TEAM_ID || b.TeamId == NEUTRAL_TEAM_ID);
		}
	}
}
