namespace Shared.Battle
{
    public abstract partial class Common
    {
        /// <summary>
        /// База для AI стратегий. Общие методы для всех стратегий.
        /// </summary>
        protected abstract class IStrategy
        {
            #region Fields

            /// <summary>
            /// Юнит, который делегирует управление этой стратегии.
            /// </summary>
            protected IUnit mControlledUnit;

            /// <summary>
            /// Роль игрока, владелец стратегии.
            /// </summary>
            protected BattleTopology.PlayerRole mOwner;

            #endregion

            #region Constructors

            /// <summary>
            /// A strategy belongs to a player role from the start, but it controls no unit until
            /// AttachTo is called.
            /// </summary>
            protected IStrategy(BattleTopology.PlayerRole owner)
            {
                mOwner = owner;
            } // IStrategy

            #endregion

            #region Interface

            /// <summary>
            /// Роль игрока, владелец стратегии.
            /// </summary>
            public BattleTopology.PlayerRole OwnerRole
            {
                get
                {
                    return mOwner;
                }
            }

            /// <summary>
            /// Соединяет стратегию с юнитом.
            /// </summary>
            public virtual void AttachTo(IUnit unit)
            {
                // The field is set before the hooks run, so Attaching already sees the new unit
                // and Detaching sees null.
                mControlledUnit = unit;

                // Passing null is the way to detach. There is no separate detach method.
                if(unit != null)
                    Attaching(unit);
                else
                    Detaching();
            } // AttachTo()

            /// <summary>
            /// These are hooks for derived strategies; the base versions do nothing.
            /// </summary>
            protected virtual void Attaching(IUnit unit)
            {
            } // Attaching()

            protected virtual void Detaching()
            {
            } // Detaching()


            /// <summary>
            /// Обрабатывает смерть юнита.
            /// </summary>
            public virtual void OnDie()
            {
            } // OnDie()


            /// <summary>
            /// Обрабатывает возрождение юнита.
            /// </summary>
            public virtual void OnRevive()
            {
            } // OnRevive()

            /// <summary>
            /// This is empty by default. Override it for per-tick work that is kept apart from
            /// ProcessStep.
            /// </summary>
            public virtual void OnNewTick(IWorld world)
            {
            } // OnNewTick()

            #endregion

            #region Pure Methods

            /// <summary>
            /// Метод, вызываемый каждый кадр.
            /// </summary>
            public abstract void ProcessStep(IWorld world, ICommandSet commandSet);

            #endregion
        } // class IStrategy
    } // class Common
} // namespace Shared.Battle
