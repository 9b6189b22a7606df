using System.Collections.Generic;
using Shared.BinarySerializer;
using static Shared.Battle.BattleTopology;

namespace Shared.Battle
{
	/// <summary>
	/// One hero a player brings to the battle: the description, skin and level, the chosen rune
	/// indices and summoner's power, and the AI configuration the hero plays by when a bot drives
	/// it (local battles only; it does not travel).
	/// </summary>
	public class PlayerHero : IDataStruct
	{
		public short HeroId;
		public short SkinId;
		public short HeroLevel;
		public byte[] Runes;
		public short SummonersPowerId;
		public AiConfiguration AiConfig;

		public PlayerHero() { }

		public PlayerHero(short heroId, short skinId, short heroLevel, byte[] runes, short summonersPowerId, AiConfiguration aiConfig)
		{
			HeroId = heroId;
			SkinId = skinId;
			HeroLevel = heroLevel;
			Runes = runes;
			SummonersPowerId = summonersPowerId;
			AiConfig = aiConfig;
		}

		public bool Serialize(IBinarySerializer dst)
		{
			dst.Add(ref HeroId);
			dst.Add(ref SkinId);
			dst.Add(ref HeroLevel);
			dst.Add(ref Runes);
			dst.Add(ref SummonersPowerId);
			return true;
		}
	}

	/// <summary>
	/// A player of the battle: name, level, friend group and facebook account, and his heroes in
	/// the order they spawn.
	/// </summary>
	public class PlayerData : IDataStruct
	{
		public short PlayerLevel;
		public string Name;
		public int GroupId;
		public string FacebookId;
		public string FacebookEmail;
		public List<PlayerHero> Heroes = new List<PlayerHero>();

		public PlayerData() { }

		/// <summary>
		/// A player with his first hero. The last four counters are the lobby's and are not kept
		/// for the battle.
		/// </summary>
		public PlayerData(short playerLevel, short heroLevel, short heroId, short skinId, byte[] runes, string name, short summonersPowerId,
			AiConfiguration aiConfig, int groupId, string facebookId, string facebookEmail, int counter1, int counter2, int counter3, int counter4)
		{
			PlayerLevel = playerLevel;
			Name = name;
			GroupId = groupId;
			FacebookId = facebookId;
			FacebookEmail = facebookEmail;
			Heroes.Add(new PlayerHero(heroId, skinId, heroLevel, runes, summonersPowerId, aiConfig));
		}

		/// <summary>
		/// The first hero of the given description, else null.
		/// </summary>
		public PlayerHero GetPlayerHero(short heroId)
		{
			return Heroes.Find(h => h.HeroId == heroId);
		}

		public bool Serialize(IBinarySerializer dst)
		{
			dst.Add(ref PlayerLevel);
			dst.Add(ref Name);
			dst.Add(ref GroupId);
			dst.Add(ref FacebookId);
			dst.Add(ref FacebookEmail);
			var heroes = Heroes.ToArray();
			dst.Add(ref heroes);
			if (dst.isReader())
				Heroes = new List<PlayerHero>(heroes ?? new PlayerHero[0]);
			return true;
		}
	}

	/// <summary>
	/// The players of a battle by role.
	/// </summary>
	public class PlayerDataSet : IDataStruct
	{
		private readonly Dictionary<PlayerRole, PlayerData> mPlayers = new Dictionary<PlayerRole, PlayerData>();

		public void Add(PlayerRole role, PlayerData data)
		{
			mPlayers[role] = data;
		}

		/// <summary>
		/// Null for a role that brings no player.
		/// </summary>
		public PlayerData GetPlayerRoleHeroes(PlayerRole role)
		{
			PlayerData data;
			return mPlayers.TryGetValue(role, out data) ? data : null;
		}

		public IEnumerable<PlayerRole> PlayerRoles
		{
			get { return mPlayers.Keys; }
		}

		/// <summary>
		/// How many heroes of each description the players bring, by hero description id.
		/// </summary>
		public IDictionary<short, int> GetPresentHeroesList()
		{
			var present = new Dictionary<short, int>();
			foreach (PlayerData data in mPlayers.Values)
			{
				if (data == null)
					continue;
				foreach (PlayerHero hero in data.Heroes)
				{
					int count;
					present.TryGetValue(hero.HeroId, out count);
					present[hero.HeroId] = count + 1;
				}
			}
			return present;
		}

		public bool Serialize(IBinarySerializer dst)
		{
			int count = mPlayers.Count;
			dst.Add(ref count);
			if (dst.isReader())
			{
				mPlayers.Clear();
				for (int i = 0; i < count; i++)
				{
					PlayerRole role = PlayerRole.InvalidRole;
					PlayerData data = null;
					dst.Add(ref role);
					dst.Add(ref data);
					mPlayers[role] = data;
				}
			}
			else
			{
				foreach (var pair in mPlayers)
				{
					PlayerRole role = pair.Key;
					PlayerData data = pair.Value;
					dst.Add(ref role);
					dst.Add(ref data);
				}
			}
			return true;
		}
	}
}
