/*
 * Builds a DispatchPsychoHarpoon against a target unit, using the damage passed to the
 * constructor. Apply pushes it with no delay, lifetime -1 and age 0. BuildDispatches rebuilds it
 * only while the server's first dispatch is still alive, copying that dispatch's lifetime.
 */
using System.Collections.Generic;

namespace Shared.Battle
{
  public partial class Trusted : Common
  {
    protected partial class AiTrusted : Common.Ai
    {
      protected class AbilityPsychoDefault12 : AbilityAbstract, IAbility, AiTrusted.IAbilityBuilder
      {
        private readonly int demage;

        public AbilityPsychoDefault12(int castTime, int demage) : base(castTime)
        {
          this.demage = demage;
        }

        public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world)
        {
          DispatchPsychoHarpoon dispatch = new DispatchPsychoHarpoon(unitIndex, target.targetIndex,
            0, demage, -1, 0);
          state.dispatches.Push(dispatch);
          return true;
        }

        public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData, Dictionary<ID<IEntity>, int> idMap, World world,
          StateUnit[] unitsStates)
        {
          if (buildData.ability == null) return;

          if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out int unitIndex)) return;

          if (!idMap.TryGetValue(buildData.ability.PrimalTarget.Target.TargetAsEntity, out int targetIndex)) return;

          int age = buildData.ability.Age.MilliSeconds;
          // A cast with no server dispatch yields nothing, unlike Apply, which always pushes one.
          if (buildData.dispatches.Count == 0) return;

          var dispatch = buildData.dispatches[0];
          if (dispatch.IsLifeComplete) return;

          // The age passed is the ability's age, not the server dispatch's own age.
          IDispatch sDispatch = new DispatchPsychoHarpoon(unitIndex, targetIndex,
            0, demage, dispatch.LifeTime.MilliSeconds, age);
          dispatches.Add(sDispatch);
        }
      }
    }
  }
}
