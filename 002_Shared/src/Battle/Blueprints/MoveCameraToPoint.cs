/*
 * Describes a scripted camera flight as a pooled battle message. Construct copies its six
 * arguments into fields, and Serialize passes each field by reference through the serializer in
 * declaration order. The same method therefore both writes and reads the message, and the
 * properties give the values back afterwards.
 */
using Shared.Battle.LogicMessages;

namespace Shared.Battle.Blueprints
{
    /// <summary>
    /// A scripted camera flight to a point: how far it looks from, how long it moves, and when
    /// ReturnToPlayer is set, how long it stays there and how long it takes to come back.
    /// </summary>
    public sealed class MoveCameraToPoint : BlueprintMessage
    {
        private Geom2d.Vector mPosition;
        private float mDistance;
        private float mMoveToTargetDuration;
        /// <summary>
        /// The stay and return durations are stored and serialized whatever this flag holds. When
        /// it is false, they still occupy their places in the message.
        /// </summary>
        private bool mReturnToPlayer;
        private float mStayAtTargetDuration;
        private float mReturnDuration;

        public static MoveCameraToPoint Construct(Geom2d.Vector position, float distance, float moveToTargetDuration, bool returnToPlayer, float stayAtTargetDuration, float returnDuration)
        {
            MoveCameraToPoint msg = Pool.ObjectPool<MoveCameraToPoint>.Allocate();
            msg.mPosition = position;
            msg.mDistance = distance;
            msg.mMoveToTargetDuration = moveToTargetDuration;
            msg.mReturnToPlayer = returnToPlayer;
            msg.mStayAtTargetDuration = stayAtTargetDuration;
            msg.mReturnDuration = returnDuration;
            return msg;
        }

        public override bool Serialize(BinarySerializer.IBinarySerializer saver)
        {
            // Every field goes out unconditionally in this order, including the two durations
            // after the flag. A reader using this method therefore always finds six values, and a
            // field inserted here must be inserted at the same place for both ends.
            saver.Add(ref mPosition);
            saver.Add(ref mDistance);
            saver.Add(ref mMoveToTargetDuration);
            saver.Add(ref mReturnToPlayer);
            saver.Add(ref mStayAtTargetDuration);
            saver.Add(ref mReturnDuration);
            return true;
        }

        public Geom2d.Vector Position { get { return mPosition; } }
        public float Distance { get { return mDistance; } }
        public float MoveToTargetDuration { get { return mMoveToTargetDuration; } }
        public bool ReturnToPlayer { get { return mReturnToPlayer; } }
        public float StayAtTargetDuration { get { return mStayAtTargetDuration; } }
        public float ReturnDuration { get { return mReturnDuration; } }
    }
}
