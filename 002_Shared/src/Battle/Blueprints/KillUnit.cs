/*
 * Builds a kill announcement as a pooled battle message. Construct sets all eight fields, and one
 * Serialize method moves them through the serializer by reference in a fixed order, for both
 * writing and reading. The read-only properties then expose the values on the receiving side. Each
 * side of the kill is described twice: by its entity id and role, and by a description id.
 */
using Shared.Battle.LogicMessages;
using static Shared.Battle.BattleTopology;

namespace Shared.Battle.Blueprints
{
    /// <summary>
    /// A kill to announce: who killed whom, their roles and descriptions, the killed unit's tag
    /// and the time.
    /// </summary>
    public sealed class KillUnit : BlueprintMessage
    {
        private ID<IEntity> mKilledUnitID;
        private ID<IEntity> mSlayerUnitId;
        /// <summary>
        /// Each role is a team and a place in the battle topology; the two roles are kept apart
        /// from the entity ids.
        /// </summary>
        private PlayerRole mSlayerRole;
        private PlayerRole mKilledRole;
        private int mDescriptionIdSlayer;
        private int mDescriptionIdkilled;
        private string mKilledTag;
        private Time mKillingTime;

        /// <summary>
        /// The argument order is uneven: the ids come killed first, but the roles come slayer
        /// first, and so do the description ids. Callers must match each position, because swapped
        /// roles or ids of the same type still compile.
        /// </summary>
        public static KillUnit Construct(ID<IEntity> killedUnitId, ID<IEntity> slayerUnitId, PlayerRole slayerRole, PlayerRole killedRole, int descriptionIdSlayer, int descriptionIdKilled, string killedTag, Time killingTime)
        {
            KillUnit msg = Pool.ObjectPool<KillUnit>.Allocate();
            msg.mKilledUnitID = killedUnitId;
            msg.mSlayerUnitId = slayerUnitId;
            msg.mSlayerRole = slayerRole;
            msg.mKilledRole = killedRole;
            msg.mDescriptionIdSlayer = descriptionIdSlayer;
            msg.mDescriptionIdkilled = descriptionIdKilled;
            msg.mKilledTag = killedTag;
            msg.mKillingTime = killingTime;
            return msg;
        }

        public override bool Serialize(BinarySerializer.IBinarySerializer saver)
        {
            // The wire order is: killed id, slayer id, slayer role, killed role, slayer
            // description, killed description, tag, time. A reader that uses this same method gets
            // the same order back; changing it on one end only scrambles every later field.
            saver.Add(ref mKilledUnitID);
            saver.Add(ref mSlayerUnitId);
            saver.Add(ref mSlayerRole);
            saver.Add(ref mKilledRole);
            saver.Add(ref mDescriptionIdSlayer);
            saver.Add(ref mDescriptionIdkilled);
            saver.Add(ref mKilledTag);
            saver.Add(ref mKillingTime);
            return true;
        }

        public ID<IEntity> KilledUnitID { get { return mKilledUnitID; } }
        public ID<IEntity> SlayerUnitId { get { return mSlayerUnitId; } }
        public PlayerRole SlayerRole { get { return mSlayerRole; } }
        public PlayerRole KilledRole { get { return mKilledRole; } }
        public int DescriptionIdSlayer { get { return mDescriptionIdSlayer; } }
        public int DescriptionIdkilled { get { return mDescriptionIdkilled; } }
        public string KilledTag { get { return mKilledTag; } }
        public Time KillingTime { get { return mKillingTime; } }
    }
}
