using System.Collections.Generic;
using System.Xml.Linq;
using Shared.Protocol.Rewards;

namespace Shared.Meta.Quests.Common
{
	/// <summary>
	/// A quest as the quests data file describes it. A quest for one hero has that hero's
	/// description id; its texts then take the hero's name at {0}.
	/// </summary>
	public class QuestDescription
	{
		public int Id;
		public string Name;
		public string Description;
		public short CounterMax;
		public short HeroId;
		public RewardInfo[] Rewards;
	}

	public class Descriptions
	{
		public List<QuestDescription> Quests = new List<QuestDescription>();
	}
}

namespace Shared.Meta.Quests
{
	/// <summary>
	/// Reads the quests data file, a storage XML with one folder per quest (named by its id) that
	/// holds Name, Description, CounterMax, an optional Hero and a Rewards folder with one folder
	/// (Type, Subtype, Value) per reward. A file that does not read gives null.
	/// </summary>
	public class XmlQuestsReader
	{
		private readonly XDocument _xDoc;

		public XmlQuestsReader(XDocument xDoc)
		{
			_xDoc = xDoc;
		}

		public Common.Descriptions Read()
		{
			StorageFolder root = new StorageFolder();
			if (!CStorageSerializer.loadFromXDoc(_xDoc, root, false))
			{
				return null;
			}

			var descriptions = new Common.Descriptions();
			foreach (StorageItem item in root.Items)
			{
				StorageFolder questFolder = item as StorageFolder;
				if (questFolder == null)
				{
					continue;
				}

				var rewards = new List<RewardInfo>();
				StorageFolder rewardsFolder = questFolder.GetFolder("Rewards");
				if (rewardsFolder != null)
				{
					foreach (StorageItem rewardItem in rewardsFolder.Items)
					{
						StorageFolder reward = rewardItem as StorageFolder;
						if (reward != null)
						{
							rewards.Add(new RewardInfo
							{
								Type = (RewardType)reward.GetItemAsInt("Type"),
								Subtype = (short)reward.GetItemAsInt("Subtype"),
								Value = reward.GetItemAsInt("Value"),
							});
						}
					}
				}

				descriptions.Quests.Add(new Common.QuestDescription
				{
					Id = int.Parse(questFolder.Name),
					Name = questFolder.GetItemAsString("Name", string.Empty),
					Description = questFolder.GetItemAsString("Description", string.Empty),
					CounterMax = (short)questFolder.GetItemAsInt("CounterMax"),
					HeroId = (short)questFolder.GetItemAsInt("Hero"),
					Rewards = rewards.ToArray(),
				});
			}
			return descriptions;
		}
	}

	/// <summary>
	/// The quests as the client shows them: texts ready to display, looked up by quest id.
	/// </summary>
	public static class Client
	{
		public class Quest
		{
			public int Id;
			public string Name;
			public string Description;
			public short CounterMax;
			public RewardInfo[] Rewards;
		}

		public class Descriptions
		{
			private readonly Dictionary<int, Quest> _quests = new Dictionary<int, Quest>();

			public void Add(Quest quest)
			{
				_quests[quest.Id] = quest;
			}

			/// <summary>
			/// Null for an id no quest has.
			/// </summary>
			public Quest FindQuestById(int id)
			{
				Quest quest;
				_quests.TryGetValue(id, out quest);
				return quest;
			}
		}

		/// <summary>
		/// A hero's quest gets the hero's name from the hero descriptions into its texts.
		/// </summary>
		public static Descriptions ConvertFrom(Common.Descriptions common, Shared.Battle.Common.Descriptions heroDescriptions)
		{
			var descriptions = new Descriptions();
			foreach (Common.QuestDescription description in common.Quests)
			{
				string heroName = description.HeroId != 0 ? heroDescriptions.GetUnitDescription(description.HeroId).Name : string.Empty;
				descriptions.Add(new Quest
				{
					Id = description.Id,
					Name = string.Format(description.Name, heroName),
					Description = string.Format(description.Description, heroName),
					CounterMax = description.CounterMax,
					Rewards = description.Rewards,
				});
			}
			return descriptions;
		}
	}
}
