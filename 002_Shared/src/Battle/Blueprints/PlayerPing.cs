/*
 * Carries a teammate's ping on a unit as a pooled battle message: the target entity's id and the
 * kind of notification. One Serialize method moves both, target first, in either direction.
 */
using Shared.Battle.LogicMessages;
using static Shared.Battle.Common;

namespace Shared.Battle.Blueprints
{
    /// <summary>
    /// A team mate pinged a unit on the minimap.
    /// </summary>
    public sealed class PlayerPing : BlueprintMessage
    {
        private ID<IEntity> mTarget;
        private PingNotification mNotification;

        public static PlayerPing Construct(ID<IEntity> target, PingNotification notification)
        {
            PlayerPing msg = Pool.ObjectPool<PlayerPing>.Allocate();
            msg.mTarget = target;
            msg.mNotification = notification;
            return msg;
        }

        public override bool Serialize(BinarySerializer.IBinarySerializer saver)
        {
            saver.Add(ref mTarget);
            // The notification is widened to an int for Add and cast back afterwards. When
            // reading, this cast is what stores the decoded kind in the field.
            int notification = (int)mNotification;
            saver.Add(ref notification);
            mNotification = (PingNotification)notification;
            return true;
        }

        public ID<IEntity> Target { get { return mTarget; } }
        public PingNotification Notification { get { return mNotification; } }
    }
}
