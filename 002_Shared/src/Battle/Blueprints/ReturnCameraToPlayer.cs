/*
 * A pooled message carrying one duration from battle logic to the view: Construct takes an
 * instance from the pool and sets the time, and Serialize writes it.
 */
using Shared.Battle.LogicMessages;

namespace Shared.Battle.Blueprints
{
    /// <summary>
    /// Brings the camera back to the player's hero over Time seconds.
    /// </summary>
    public sealed class ReturnCameraToPlayer : BlueprintMessage
    {
        private float mTime;

        public static ReturnCameraToPlayer Construct(float time)
        {
            ReturnCameraToPlayer msg = Pool.ObjectPool<ReturnCameraToPlayer>.Allocate();
            msg.mTime = time;
            return msg;
        }

        public override bool Serialize(BinarySerializer.IBinarySerializer saver)
        {
            // The time is the whole payload, so any added field needs its own Add call here.
            saver.Add(ref mTime);
            return true;
        }

        public float Time { get { return mTime; } }
    }
}
