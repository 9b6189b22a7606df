/*
 * Carries the result of a cheat command as a pooled battle message. Construct fills its four
 * fields, and a single Serialize method both writes and reads them by reference, in one fixed
 * order.
 */
using Shared.Battle.LogicMessages;

namespace Shared.Battle.Blueprints
{
    /// <summary>
    /// The answer to a cheat command: the command line as typed, its sequence id, the entity it
    /// acted on (Invalid when none) and whether it ran.
    /// </summary>
    public sealed class CheatResponce : BlueprintMessage
    {
        public enum CHEAT_EXECUTION_STATUS
        {
            STATUS_OK,
            STATUS_FAILED
        }

        private ID<IEntity> mEntityId;
        private int mSequenceId;
        private CHEAT_EXECUTION_STATUS mStatus;
        private string mChatCommand;

        /// <summary>
        /// The instance comes from the object pool rather than a constructor, and each of the four
        /// fields is set here from the arguments.
        /// </summary>
        public static CheatResponce Construct(ID<IEntity> entityId, int sequenceId, CHEAT_EXECUTION_STATUS status, string chatCommand)
        {
            CheatResponce msg = Pool.ObjectPool<CheatResponce>.Allocate();
            msg.mEntityId = entityId;
            msg.mSequenceId = sequenceId;
            msg.mStatus = status;
            msg.mChatCommand = chatCommand;
            return msg;
        }

        public override bool Serialize(BinarySerializer.IBinarySerializer saver)
        {
            // This sequence is the wire order: entity id, sequence id, status, command text.
            // Writing and reading share this method, so a field added anywhere lands at the same
            // place on both sides.
            saver.Add(ref mEntityId);
            saver.Add(ref mSequenceId);
            // The status travels as an int and is cast back after Add. When the serializer reads,
            // the enum takes the value it filled in; when it writes, the round trip leaves the
            // value unchanged.
            int status = (int)mStatus;
            saver.Add(ref status);
            mStatus = (CHEAT_EXECUTION_STATUS)status;
            saver.Add(ref mChatCommand);
            return true;
        }

        public ID<IEntity> EntityId { get { return mEntityId; } }
        public int SequenceId { get { return mSequenceId; } }
        public CHEAT_EXECUTION_STATUS Status { get { return mStatus; } }
        public string ChatCommand { get { return mChatCommand; } }
    }
}
