/*
 * Describes one ability trigger rule used by AI templates: which slot to use, on whom, and under
 * what HP, range, count and fight conditions. It can be written to a binary serializer in a fixed
 * order or stored as named items in a StorageFolder. AiTemplateDescData keeps each rule in a child
 * folder named FN_TRIGGER. In both formats the enums are converted to ints, except FightType,
 * which is converted to a byte.
 */
using Shared.BinarySerializer;

namespace Shared.Battle
{
    public abstract partial class Common
    {
        public class AiTriggerAbilityData : IDataStruct
        {
            /// <summary>
            /// Public because AiTemplateDescData names each trigger's child folder with it and
            /// skips any child folder with a different name.
            /// </summary>
            public const string FN_TRIGGER = "AiAbilityTrigger";

            /// <summary>
            /// Stored as its int value under FN_TARGET_TYPE, so reordering these members changes
            /// how saved triggers are read.
            /// </summary>
            public enum TargetType
            {
                Self,
                CurrentTarget,
                Any,
            }

            public enum SlotType
            {
                Active,
                SummonersPower,
            }

            /// <summary>
            /// Backed by a byte, and stored as a byte in both formats, so its values must stay
            /// within 0 to 255.
            /// </summary>
            public enum FightType : byte
            {
                Any,
                Peace,
                Fight,
            }

            private const string FN_TARGET_TYPE = "targetType";
            private const string FN_SLOT_TYPE_ID = "slotType";
            private const string FN_SLOT_ID = "slotId";
            private const string FN_ABILITY_NAME_ID = "abilityNAme";
            private const string FN_OFFSET_TIME = "offsetTime";
            private const string FN_EXTRA_COOLDOWN = "extraCooldown";
            private const string FN_MIN_HP = "minHpPercent";
            private const string FN_MAX_HP = "maxHpPercent";
            private const string FN_MIN_RANGE = "minRange";
            private const string FN_MAX_RANGE = "maxRange";
            private const string FN_MAX_RANGEFROM_ABILITY = "maxRangeFromAbility";
            private const string FN_TARGETS_COUNT = "targetsCount";
            private const string FN_FIGHT_TYPE = "fightType";


            public TargetType targetType;
            public SlotType slotType;
            public int slotId;
            public string abilityName;
            public int offsetTime;
            public int extraCooldown;
            public float minHpPercent;
            public float maxHpPercent;
            public float minRange;
            public float maxRange;
            public bool maxRangeFromAbility;
            public int targetsCount;
            public FightType fightType;


            /// <summary>
            /// The enums go through temporaries of their stored types. After the Add calls, the
            /// temporaries are copied back, so any values the serializer placed in them reach the
            /// enum fields. The thirteen calls define the binary layout, in this exact order.
            /// </summary>
            public bool Serialize(IBinarySerializer dst)
            {
                int tmpTargetType = (int) targetType;
                int tmpSlotType = (int)slotType;
                byte tmpFightType = (byte)fightType;

                dst.Add(ref tmpTargetType);
                dst.Add(ref tmpSlotType);
                dst.Add(ref slotId);
                dst.Add(ref abilityName);
                dst.Add(ref offsetTime);
                dst.Add(ref extraCooldown);
                dst.Add(ref minHpPercent);
                dst.Add(ref maxHpPercent);                
                dst.Add(ref minRange);
                dst.Add(ref maxRange);
                dst.Add(ref maxRangeFromAbility);
                dst.Add(ref targetsCount);
                dst.Add(ref tmpFightType);

                targetType = (TargetType)tmpTargetType;
                slotType = (SlotType) tmpSlotType;
                fightType = (FightType) tmpFightType;

                return true;
            }

            /// <summary>
            /// Reads each field by key. fightType is read with GetItemAsByte to match the
            /// StorageByte written by Serialize.
            /// </summary>
            public void Deserialize(StorageFolder from)
            {
                targetType = (TargetType) from.GetItemAsInt(FN_TARGET_TYPE);
                slotType = (SlotType)from.GetItemAsInt(FN_SLOT_TYPE_ID);
                slotId = from.GetItemAsInt(FN_SLOT_ID);
                // The key string differs in case from the other keys, and it must stay exactly as
                // written for stored data to load.
                abilityName = from.GetItemAsString(FN_ABILITY_NAME_ID);
                offsetTime = from.GetItemAsInt(FN_OFFSET_TIME);
                extraCooldown = from.GetItemAsInt(FN_EXTRA_COOLDOWN);
                minHpPercent = from.GetItemAsFloat(FN_MIN_HP);
                maxHpPercent = from.GetItemAsFloat(FN_MAX_HP);
                minRange = from.GetItemAsFloat(FN_MIN_RANGE);
                maxRange = from.GetItemAsFloat(FN_MAX_RANGE);
                maxRangeFromAbility = from.GetItemAsBool(FN_MAX_RANGEFROM_ABILITY);
                targetsCount = from.GetItemAsInt(FN_TARGETS_COUNT);                
                fightType = (FightType)from.GetItemAsByte(FN_FIGHT_TYPE);
            }

            /// <summary>
            /// Uses the same keys and item types Deserialize expects. FightType is the only field
            /// written as a StorageByte.
            /// </summary>
            public void Serialize(StorageFolder to)
            {
                to.AddItem(new StorageInt(FN_TARGET_TYPE, (int) targetType));
                to.AddItem(new StorageInt(FN_SLOT_TYPE_ID, (int) slotType));
                to.AddItem(new StorageInt(FN_SLOT_ID, slotId));
                to.AddItem(new StorageString(FN_ABILITY_NAME_ID, abilityName));
                to.AddItem(new StorageInt(FN_OFFSET_TIME, offsetTime));
                to.AddItem(new StorageInt(FN_EXTRA_COOLDOWN, extraCooldown));
                to.AddItem(new StorageFloat(FN_MIN_HP, minHpPercent));
                to.AddItem(new StorageFloat(FN_MAX_HP, maxHpPercent));
                to.AddItem(new StorageFloat(FN_MIN_RANGE, minRange));
                to.AddItem(new StorageFloat(FN_MAX_RANGE, maxRange));
                to.AddItem(new StorageBool(FN_MAX_RANGEFROM_ABILITY, maxRangeFromAbility));
                to.AddItem(new StorageInt(FN_TARGETS_COUNT, targetsCount));
                to.AddItem(new StorageByte(FN_FIGHT_TYPE, (byte) fightType));
            }
        }
    }
}
