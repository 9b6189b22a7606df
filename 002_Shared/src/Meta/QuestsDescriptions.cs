using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using Shared.Protocol.Rewards;

namespace Shared.Meta.Quests.Common
{
    /// <summary>
    /// One quest of the quest data file: the counter a slot must reach, the rewards, and the hero
    /// the quest is about (0 for none).
    /// </summary>
    public class Quest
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
        public readonly List<Quest> Quests = new List<Quest>();
    }
}

namespace Shared.Meta.Quests
{
    /// <summary>
    /// Reads the quest data file:
    /// &lt;Quests&gt;&lt;Quest id name description counter [hero]&gt;&lt;Reward type subtype value/&gt;...&lt;/Quest&gt;...&lt;/Quests&gt;.
    /// </summary>
    public class XmlQuestsReader
    {
        private readonly XDocument _xmlDoc;

        public XmlQuestsReader(XDocument xmlDoc)
        {
            _xmlDoc = xmlDoc;
        }

        public Common.Descriptions Read()
        {
            var descriptions = new Common.Descriptions();
            foreach (XElement quest in _xmlDoc.Root.Elements("Quest"))
            {
                descriptions.Quests.Add(new Common.Quest
                {
                    Id = (int)quest.Attribute("id"),
                    Name = (string)quest.Attribute("name"),
                    Description = (string)quest.Attribute("description"),
                    CounterMax = (short)quest.Attribute("counter"),
                    HeroId = (short?)quest.Attribute("hero") ?? 0,
                    Rewards = quest.Elements("Reward").Select(reward => new RewardInfo
                    {
                        Type = (RewardType)Enum.Parse(typeof(RewardType), (string)reward.Attribute("type")),
                        Subtype = (short)reward.Attribute("subtype"),
                        Value = (int)reward.Attribute("value")
                    }).ToArray()
                });
            }
            return descriptions;
        }
    }

    /// <summary>
    /// The quests as the client shows them, with the texts completed from the hero descriptions.
    /// </summary>
    public static class Client
    {
        public class Quest
        {
            public string Name;
            public string Description;
            public short CounterMax;
            public RewardInfo[] Rewards;
        }

        public class Descriptions
        {
            public readonly Dictionary<int, Quest> Quests = new Dictionary<int, Quest>();

            /// <summary>
            /// Null for an id the data file does not hold.
            /// </summary>
            public Quest FindQuestById(int id)
            {
                Quest quest;
                Quests.TryGetValue(id, out quest);
                return quest;
            }
        }

        /// <summary>
        /// A description takes the counter as {0} and the name of the quest's hero as {1}, e.g.
        /// "Win {0} battles as {1}".
        /// </summary>
        public static Descriptions ConvertFrom(Common.Descriptions common, Shared.Battle.Common.Descriptions heroDescriptions)
        {
            var descriptions = new Descriptions();
            foreach (Common.Quest quest in common.Quests)
            {
                string heroName = quest.HeroId != 0 ? heroDescriptions.GetUnitDescription(quest.HeroId).DisplayName : string.Empty;
                descriptions.Quests[quest.Id] = new Quest
                {
                    Name = quest.Name,
                    Description = string.Format(quest.Description, quest.CounterMax, heroName),
                    CounterMax = quest.CounterMax,
                    Rewards = quest.Rewards
                };
            }
            return descriptions;
        }
    }
}
