/*
 * Adds a world center and direction to logic visualizers and delays their removal. ReadyToDie
 * moves a living object into Coma, and FixedUpdate promotes it to ReadyToDie once the one-second
 * timeout has passed. Only then does IsNeedToDestroy let LogicInfoViewer despawn it.
 */
using UnityEngine;

namespace Visual
{
    using Shared.Battle;

    public abstract class LogicGeometryMonoBehavior : LogicInfoMonoBehavior, ILogicGeometry
    {
        public Geom2d.Vector Center { get; protected set; }
        public Geom2d.Vector Direction { get; protected set; }

        protected float mDeathTime;
        private float mComaTimeout = 1f;

        #region Cyclical execution manifolds

        public override void ReadyToDie()
        {
            if (IsAlive)
            {
                State = LifeState.Coma;
                mDeathTime = Time.time + mComaTimeout;
            }
        }

        protected void FixedUpdate()
        {
            if (State == LifeState.Coma && Time.time > mDeathTime)
            {
                State = LifeState.ReadyToDie;
            }
        }

        #endregion

        /// <summary>
        /// Places the object at Center and turns it to face along Direction; RectLogicMonoBehavior
        /// calls this before deriving its own shape values.
        /// </summary>
        protected void UpdateBaseGeometry(ILogicGeometryUpdate from)
        {
            // Update parameters
            Center = from.Center;
            Direction = from.Direction;

            transform.position = Center;
            transform.LookAt(Center + Direction);
        }

        protected void OnDrawGizmosBase()
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawSphere(Center, 0.1f);
        }
    }
}
