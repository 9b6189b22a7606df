/*
 * Builds DispatchMercenary2, a dispatch defined only by its caster, a heading and an age. Apply
 * aims it from the caster toward the target point. BuildDispatches prefers the heading of the
 * caster's move status reported by the server and otherwise falls back to the ability's target.
 */
using System.Collections.Generic;

namespace Shared.Battle
{
  public partial class Trusted : Common
  {
    protected partial class AiTrusted : Common.Ai
    {
      protected class AbilityMercenary2 : AbilityAbstract, IAbility, AiTrusted.IAbilityBuilder
      {
        public AbilityMercenary2(int castTime) : base(castTime)
        {
        }

        public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world)
        {
          StateUnit caster = state.GetUnit(unitIndex);
          Vector2D direction = (target.targetPoint - caster.Position).Normalize();
          DispatchMercenary2 dispatch = new DispatchMercenary2(unitIndex, direction, 0);
          state.dispatches.Push(dispatch);
          return true;
        }

        public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData, Dictionary<ID<IEntity>, int> idMap, World world,
          StateUnit[] unitsStates)
        {
          if (buildData.ability == null) return;

          if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out int unitIndex)) return;

          int age = buildData.ability.Age.MilliSeconds;
          MoveStatus moveStatus = null;
          //find move status
          for (int i = 0; i < buildData.statuses.Count; i++)
          {
            BaseStatus status = buildData.statuses[i];
            if (!status.Target.Id.Equals(buildData.ability.Caster.UnitId)) continue;
            if (!(status is MoveStatus)) continue;
            moveStatus = (MoveStatus)status;
            break;
          }

          // Without a move status, the cast is rebuilt only during its first 100 ms. For example,
          // age 80 proceeds using the target, while age 150 adds nothing.
          if (age > 100 && moveStatus == null) return;

          Vector2D direction;
          if (moveStatus == null)
          {
            // An explicit target direction takes priority over the offset from the caster position
            // to the target position; both are normalized.
            if (buildData.ability.PrimalTarget.Target.HasDirection)
              direction = WorldStateBuilder.Convert(buildData.ability.PrimalTarget.Target.RawDirection).Normalize();
            else
              direction = WorldStateBuilder
                .Convert(buildData.ability.PrimalTarget.Target.RawPosition - buildData.ability.Caster.Unit.Position)
                .Normalize();
          }
          else
          {
            // The move trajectory's end minus its start gives the heading, so the actual movement
            // overrides the aimed direction.
            direction = WorldStateBuilder.Convert(moveStatus.Trajectory.EndPosition - moveStatus.Trajectory.StartPosition).Normalize();
          }

          IDispatch sDispatch = new DispatchMercenary2(unitIndex, direction, age);
          dispatches.Add(sDispatch);
        }
      }
    }
  }
}
