/*
 * Base for scene objects that mirror one battle logic item. InitBase copies the item's identity
 * and picks a random translucent color. The lifecycle runs from Alive to ReadyToDie to Dead, with
 * IsNeedToDestroy true for the last two, and rounding helpers are provided for derived shape
 * values.
 */
using System;
using UnityEngine;

namespace Visual
{
    using Shared;
    using Shared.Battle;

    public abstract class LogicInfoMonoBehavior : MonoBehaviour, ILogicInfo
    {
        public ID<ILogicInfo> Id { get; protected set; }
        public ID<ILogicInfo> OwnerId { get; protected set; }
        public LogicInfoType InfoType { get; protected set; }

        public string Name { get; protected set; }

        public enum LifeState
        {
            Alive,
            Coma,
            ReadyToDie,
            Dead
        }

        public bool IsAlive
        {
            get { return State == LifeState.Alive; }
        }

        public bool IsNeedToDestroy
        {
            get { return State == LifeState.ReadyToDie || State == LifeState.Dead; }
        }


        public LifeState State { get; protected set; }

        protected Color color;

        /// <summary>
        /// Ignored unless the object is Alive, so a second call never resets a later state.
        /// </summary>
        public virtual void ReadyToDie()
        {
            if (IsAlive)
            {
                State = LifeState.ReadyToDie;
            }
        }

        public virtual void Destroy()
        {
            State = LifeState.Dead;
        }


        /// <summary>
        /// Example: 1.23456 becomes 1234.56 + 0.5 = 1235.06, truncated to 1235, then divided back
        /// to 1.235.
        /// </summary>
        protected void CropParam(ref float parameter)
        {
            // End up with three decimal places
            parameter = (int)(parameter * 1000 + 0.5f) / 1000f;
        }


        protected void CropAngle(ref float angle)
        {
            // End up with [0;360)
            angle = (angle >= 0) ?
                angle
                : (360 + angle);
        }


        protected void InitBase(ILogicInfo from)
        {
            Id = from.Id;
            OwnerId = from.OwnerId;
            InfoType = from.InfoType;

            Name = from.Name;

            State = LifeState.Alive;

            // Random color, with alpha then fixed at 0.25.
            color = UnityEngine.Random.ColorHSV();
            color.a = 0.25f;
        }
    }
}
