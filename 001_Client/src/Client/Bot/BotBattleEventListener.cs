/*
 * Acts as the battle event listener for a bot and exposes what the AI needs through
 * IUserInputHandlerProvider. It tracks units by id from AddUnit and RemoveUnit, resolves the
 * controlled unit from that table, and stores the latest input handler. Every other battle event
 * is accepted and ignored, because a bot has no visuals or UI to update.
 */
using System.Collections.Generic;
using Client.Battle;
using static Client.Battle.Untrusted;
using Shared;
using Shared.Battle;
using Shared.Battle.Components;
using static Shared.Battle.Common;

namespace Client.Bot
{
    internal class BotBattleEventListener : IBattleEventListener, IUserInputHandlerProvider
    {
        private IUserInputHandler mUserInputHandler;
        private IUnit mActiveUnit;
        /// <summary>
        /// Filled only by AddUnit and RemoveUnit, and used only to resolve ChangeControlledUnit.
        /// </summary>
        private Dictionary<ID<IEntity>, IUnit> mUnits = new Dictionary<ID<IEntity>, IUnit>(); 

        public BotBattleEventListener()
        {
        }

        #region IUserInputHandlerProvider

        IUserInputHandler IUserInputHandlerProvider.UserInputHandler {
            get { return mUserInputHandler; }
        }

        IUnit IUserInputHandlerProvider.ActiveUnit {
            get { return mActiveUnit; }
        }
        #endregion

        #region IBattleEventListener
        /// <summary>
        /// The empty handlers below satisfy the interface, and the bot needs none of these events.
        /// </summary>
        void IBattleEventListener.ConnectToBattle(IUntrustedWorldCtl world)
        {}

        void IBattleEventListener.OnUpdateStatistics(StatisticsSummary statistics)
        {}

        void IBattleEventListener.UpdateControlledUnitSet(List<ID<IEntity>> unitSet)
        {}

        void IBattleEventListener.ChangeControlledUnit(ID<IEntity> controlledUnit)
        {
            // TryGetValue sets mActiveUnit to null on a miss, so switching to an unknown id clears
            // the active unit instead of keeping the old one. The switch therefore only works for
            // a unit already added.
            mUnits.TryGetValue(controlledUnit, out mActiveUnit);
            if (mActiveUnit == null)
            {
                Log.e("Cant find controlled unit {0}", controlledUnit);
            }
        }

        void IBattleEventListener.UpdateUserInputHandler(IUserInputHandler handler)
        {
            // Replaces any earlier handler. BotAICommandGenerator checks it for null before each
            // move.
            mUserInputHandler = handler;
        }

        void IBattleEventListener.AddUnit(IUnit unit)
        {
            // The indexer overwrites a unit added again with the same id rather than throwing.
            mUnits[unit.Id] = unit;
        }

        void IBattleEventListener.RemoveUnit(ID<IEntity> id)
        {
            // Removing an id that is not present does nothing.
            mUnits.Remove(id);
        }

        void IBattleEventListener.AddFX(IUnit unit, IVisualObject visual)
        {}

        void IBattleEventListener.UpdateFX(IUnit unit, IVisualObject visual)
        {}

        void IBattleEventListener.RemoveFX(IUnit unit, ID<IVisualObject> id)
        {}

        void IBattleEventListener.AddDispatch(IDispatch dispatch)
        {}

        void IBattleEventListener.RemoveDispatch(ID<IEntity> id)
        {}

        void IBattleEventListener.ExecuteBlueprint<TBlueprint>(BlueprintMessage<TBlueprint> blueprint)
        {}

        void IBattleEventListener.RefreshAbilitySet(IUnit unit, IAbilitySetComponent component)
        {}

        void IBattleEventListener.RefreshDispatchProgress(IDispatch dispatch, IDispatchProgressComponent component)
        {}

        void IBattleEventListener.RefreshPosition(IEntity entity, IPositionComponent component)
        {}

        void IBattleEventListener.RefreshHealth(IUnit unit, IUnitHealthComponent component)
        {}

        void IBattleEventListener.RefreshSpeed(IUnit unit, IUnitSpeedComponent component)
        {}

        void IBattleEventListener.RefreshModel(IUnit unit, IUnitModelComponent component)
        {}

        void IBattleEventListener.RefreshAnimationState(IUnit unit, IUnitAnimationStateComponent component)
        {
        }
        void IBattleEventListener.RefreshParamSet(IUnit unit, IUnitParamSetComponent component)
        {}

        void IBattleEventListener.RefreshClassType(IUnit unit, IUnitClassTypeComponent component)
        {}

        void IBattleEventListener.RefreshTower(IUnit tower, IAggroComponent component)
        {}

        void IBattleEventListener.RefreshAutoAim(IUnit unit, IAutoattackAimComponent component)
        {}

        void IBattleEventListener.OnPreparedForBattle(Shared.Protocol.BattleDescription description)
        {}
        #endregion
    }
}
