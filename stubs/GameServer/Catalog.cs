// Stand-in for the game's servers: the store and the starting account, built from the heroes in the
// client's hero descriptions (a box per hero, per buyable rune and for an extra rune set); the quests of the
// client's quest data and the PvE missions of its missions data.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Shared;
using Shared.Battle;
using Shared.Meta.Quests;
using BattleCommon = Shared.Battle.Common;
using Shared.Meta;
using Shared.Protocol.PlayerContext;
using static Shared.Meta.Purchases;

namespace GameServer
{
	public class Catalog
	{
		public const string HeroDescriptionsPath = "Assets/LogicResources/Runtime/Logic/Blobs/Descriptions/Units/HeroDescriptions.bytes";
		public const string QuestsPath = "Assets/LogicResources/Runtime/Data/Quests/QuestsFullData.xml";

		/// <summary>
		/// A new guest's balance: gems, coins, uncommon, rare (the client shows and spends uncommon and rare).
		/// </summary>
		public static readonly PlayerResources GuestBalance = new PlayerResources(0, 0, 1500, 50);
		/// <summary>
		/// The hero level each rune level asks for (index: rune level - 1).
		/// </summary>
		public static readonly short[] RequiredHeroLevelsPerRuneLevel = { 1, 1, 3 };
		/// <summary>
		/// A hero holds at most this many rune sets (SetRunesRequest takes ids 0 to 2).
		/// </summary>
		public const int MaxRuneSets = 3;

		public readonly SortedDictionary<short, BattleCommon.UnitDescription> Heroes = new SortedDictionary<short, BattleCommon.UnitDescription>();
		public readonly Box[] Boxes;
		public readonly List<Shared.Meta.Quests.Common.Quest> Quests;
		/// <summary>
		/// The names of the PvE missions.
		/// </summary>
		public readonly string[] PveMissions;

		public Catalog(string dataDir)
		{
			Quests = new XmlQuestsReader(XDocument.Load(Path.Combine(dataDir, QuestsPath))).Read().Quests;
			PveMissions = MissionsData.CreateFromBytes(File.ReadAllBytes(Path.Combine(dataDir, MissionsData.PathToMissionsData)))
				.GetAllMissionsByBattleType(BattleType.AsyncPVE).Select(m => m.Name).ToArray();

			var descriptions = new BattleCommon.Descriptions();
			if (descriptions.LoadBlob(Path.Combine(dataDir, HeroDescriptionsPath), false))
			{
				foreach (var d in descriptions.UnitDescriptions.Values)
				{
					if (d.ClassType == UnitClassType.Hero)
						Heroes.Add(d.DescriptionId, d);
				}
			}

			var boxes = new List<Box>();
			foreach (var hero in Heroes.Values)
			{
				long id = hero.DescriptionId * 100L;
				boxes.Add(NewBox(id, hero.Name, Item.Type.PurchaseHero, hero.DescriptionId, -1,
					new Price(id * 10, 0, 0, 1000, 0), new Price(id * 10 + 1, 0, 0, 0, 100)));
				var runes = Runes(hero.DescriptionId);
				for (int r = 0; r < runes.Count; r++)
				{
					if (runes[r].Enabled && !runes[r].Default)
						boxes.Add(NewBox(id + 1 + r, runes[r].Name, Item.Type.PurchaseRune, hero.DescriptionId, r, new Price((id + 1 + r) * 10, 0, 0, 300, 0)));
				}
				// A new guest's balance pays a hero, a rune and a rune set, the bots' purchases.
				boxes.Add(NewBox(id + 50, hero.Name, Item.Type.PurchaseRuneSet, hero.DescriptionId, -1, new Price((id + 50) * 10, 0, 0, 200, 0)));
			}
			Boxes = boxes.ToArray();
		}

		/// <summary>
		/// The heroes a new guest starts with: the first three, the team an async battle's lobby asks for.
		/// </summary>
		public IEnumerable<short> StarterHeroes
		{
			get { return Heroes.Keys.Take(3); }
		}

		public IList<BattleCommon.IUnitRuneItem> Runes(short heroId)
		{
			BattleCommon.UnitDescription d;
			if (!Heroes.TryGetValue(heroId, out d) || d.UnitRunes == null || d.UnitRunes.Runes == null)
				return new BattleCommon.IUnitRuneItem[0];
			return d.UnitRunes.Runes;
		}

		public Box FindBox(long id)
		{
			return Boxes.FirstOrDefault(b => b.Id == id);
		}

		/// <summary>
		/// Adds the hero with its default runes and a default rune set holding the first of each level (a set holds one a level).
		/// </summary>
		public HeroState GiveHero(Player p, short heroId)
		{
			var hero = new HeroState { Id = heroId };
			var runes = Runes(heroId);
			for (int r = 0; r < runes.Count; r++)
			{
				if (runes[r].Enabled && runes[r].Default)
					hero.Runes.Add((byte)r);
			}
			hero.RuneSets.Add(new HeroRuneSet(heroId, 0, "Default", true, ToRunes(hero.Runes.GroupBy(r => runes[r].Level).Select(g => g.First()))));
			p.Heroes.Add(heroId, hero);
			return hero;
		}

		/// <summary>
		/// The highest rune level up to which every rune of the hero is bought.
		/// </summary>
		public short RunesLevel(HeroState hero)
		{
			var runes = Runes(hero.Id);
			short level = 0;
			for (int l = 1; runes.Any(r => r.Level == l); l++)
			{
				for (int r = 0; r < runes.Count; r++)
				{
					if (runes[r].Level == l && runes[r].Enabled && !hero.Runes.Contains((byte)r))
						return level;
				}
				level = (short)l;
			}
			return level;
		}

		public static Runes ToRunes(IEnumerable<byte> ids)
		{
			return new Runes(ids.Select(i => new Rune(i)).ToArray());
		}

		static Box NewBox(long id, string name, Item.Type type, short heroId, int runeId, params Price[] prices)
		{
			var param = new List<ItemParam> { new ItemParam { Name = PurchaseHeroItemDescription.HERO_ID, ParamType = ItemParam.Type.Long, LongValue = heroId } };
			if (runeId >= 0)
				param.Add(new ItemParam { Name = PurchaseRuneItemDescription.RUNE_ID, ParamType = ItemParam.Type.Long, LongValue = runeId });
			return new Box(id, name, type.ToString(), string.Empty, new Item(id, type, param.ToArray()), prices);
		}
	}
}
