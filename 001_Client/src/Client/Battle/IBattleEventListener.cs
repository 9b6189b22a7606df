/*
 * Receives battle world changes. These cover connecting to a world controller, statistics, the
 * controlled unit set, and the input handler. They also cover units, effects and dispatches being
 * added or removed, and a refresh for each kind of entity component. Each refresh call passes both
 * the entity and the component that changed, so an implementation gets the new component data
 * directly in the call.
 */
using System.Collections.Generic;
using Shared;
using Shared.Battle;
using static Shared.Battle.Common;
using Shared.Battle.Components;
using Shared.Battle.LogicMessages;
using Shared.Protocol;
namespace Client.Battle
{
    public interface IBattleEventListener
    {
        void ConnectToBattle(IUntrustedWorldCtl world);
        void OnUpdateStatistics(StatisticsSummary statistics);
        void UpdateControlledUnitSet(List<ID<IEntity>> unitSet);
        void ChangeControlledUnit(ID<IEntity> controlledUnit);
        void UpdateUserInputHandler(IUserInputHandler handler);
        void AddUnit(IUnit unit);
        void RemoveUnit(ID<IEntity> id);
        void AddFX(IUnit unit, IVisualObject visual);
        void UpdateFX(IUnit unit, IVisualObject visual);
        void RemoveFX(IUnit unit, ID<IVisualObject> id);
        void AddDispatch(IDispatch dispatch);
        void RemoveDispatch(ID<IEntity> id);
        /// <summary>
        /// Generic over the blueprint message type. The constraint requires a BlueprintMessage
        /// subtype with a public parameterless constructor.
        /// </summary>
        void ExecuteBlueprint<TBlueprint>(Untrusted.BlueprintMessage<TBlueprint> blueprint) where TBlueprint : BlueprintMessage, new();
        void RefreshAbilitySet(IUnit unit, IAbilitySetComponent component);
        void RefreshDispatchProgress(IDispatch dispatch, IDispatchProgressComponent component);
        void RefreshPosition(IEntity entity, IPositionComponent component);
        void RefreshHealth(IUnit unit, IUnitHealthComponent component);
        void RefreshSpeed(IUnit unit, IUnitSpeedComponent component);
        void RefreshModel(IUnit unit, IUnitModelComponent component);
        void RefreshAnimationState(IUnit unit, IUnitAnimationStateComponent component);
        void RefreshParamSet(IUnit unit, IUnitParamSetComponent component);
        void RefreshClassType(IUnit unit, IUnitClassTypeComponent component);
        /// <summary>
        /// Named for towers, but it takes any IUnit paired with its aggro component.
        /// </summary>
        void RefreshTower(IUnit tower, IAggroComponent component);
        void RefreshAutoAim(IUnit unit, IAutoattackAimComponent component);
        void OnPreparedForBattle(BattleDescription description);
    }
}
