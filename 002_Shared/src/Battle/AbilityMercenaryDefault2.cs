/*
 * Builds DispatchMercenaryDefault2, a directional dispatch aimed from the caster. Apply takes the
 * normalized offset to the target point with age 0. BuildDispatches uses the target's raw
 * direction instead and rebuilds only casts younger than 450 ms.
 */
using System.Collections.Generic;

namespace Shared.Battle
{
  public partial class Trusted : Common
  {
    protected partial class AiTrusted : Common.Ai
    {
      protected class AbilityMercenaryDefault2 : AbilityAbstract, IAbility, AiTrusted.IAbilityBuilder
      {
        public AbilityMercenaryDefault2(int castTime) : base(castTime)
        {
        }

        public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world)
        {
          StateUnit caster = state.GetUnit(unitIndex);
          Vector2D direction = (target.targetPoint - caster.Position).Normalize();
          DispatchMercenaryDefault2 dispatch = new DispatchMercenaryDefault2(unitIndex, direction, 0);
          state.dispatches.Push(dispatch);
          return true;
        }

        public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData, Dictionary<ID<IEntity>, int> idMap, World world,
          StateUnit[] unitsStates)
        {
          if (buildData.ability == null) return;
          if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out int unitIndex)) return;

          // The server's raw direction is normalized so it matches the unit heading that Apply
          // computes from positions.
          Vector2D direction = WorldStateBuilder.Convert(buildData.ability.PrimalTarget.Target.RawDirection).Normalize();
          int age = buildData.ability.Age.MilliSeconds;
          // Age 449 still yields a dispatch with age 449; at 450 and above nothing is added.
          if (age >= 450) return;

          IDispatch sDispatch = new DispatchMercenaryDefault2(unitIndex, direction, age);
          dispatches.Add(sDispatch);
        }
      }
    }
  }
}
