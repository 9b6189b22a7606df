/*
 * Carries a teammate's ping on a map point as a pooled battle message: a 2D position and the kind
 * of notification. Construct fills both fields, and one Serialize method writes or reads them,
 * position first.
 */
using Shared.Battle.LogicMessages;
using static Shared.Battle.Common;

namespace Shared.Battle.Blueprints
{
    /// <summary>
    /// A team mate pinged a place on the minimap.
    /// </summary>
    public sealed class PositionPing : BlueprintMessage
    {
        private Geom2d.Vector mPosition;
        private PingNotification mNotification;

        public static PositionPing Construct(Geom2d.Vector position, PingNotification notification)
        {
            PositionPing msg = Pool.ObjectPool<PositionPing>.Allocate();
            msg.mPosition = position;
            msg.mNotification = notification;
            return msg;
        }

        public override bool Serialize(BinarySerializer.IBinarySerializer saver)
        {
            saver.Add(ref mPosition);
            // Add takes the enum only as an int, so the value is copied out and cast back in. On a
            // read, the kind the serializer filled in reaches mNotification through this cast.
            int notification = (int)mNotification;
            saver.Add(ref notification);
            mNotification = (PingNotification)notification;
            return true;
        }

        public Geom2d.Vector Position { get { return mPosition; } }
        public PingNotification Notification { get { return mNotification; } }
    }
}
