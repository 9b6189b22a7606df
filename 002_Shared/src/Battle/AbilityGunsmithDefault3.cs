/*
 * Handles a single delayed DispatchGunsmithDefault3 that fires OffsetTime milliseconds after the
 * cast. Apply pushes it as pending with age 0. BuildDispatches copies the timing from the server's
 * dispatch, or, when there is none, rebuilds the pending one using the ability age.
 */
using System.Collections.Generic;

namespace Shared.Battle
{
  public partial class Trusted : Common
  {
    protected partial class AiTrusted : Common.Ai
    {
      protected class AbilityGunsmithDefault3 : AbilityAbstract, IAbility, AiTrusted.IAbilityBuilder
      {
        private const int OffsetTime = 400;

        public AbilityGunsmithDefault3(int castTime) : base(castTime) { }

        public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world)
        {
          DispatchGunsmithDefault3 dispatch = new DispatchGunsmithDefault3(unitIndex, target.targetIndex, OffsetTime, 0, false);
          state.dispatches.Push(dispatch);
          return true;
        }
        
        public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData, Dictionary<ID<IEntity>, int> idMap, World world,
          StateUnit[] unitsStates)
        {
          if (buildData.ability == null) return;
          if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out int ownerIndex)) return;
          if (!idMap.TryGetValue(buildData.ability.PrimalTarget.Target.TargetAsEntity, out int targetIndex)) return;

          int age = buildData.ability.Age.MilliSeconds;
          //берем оффсет до ближайшего события пули
          if (buildData.dispatches.Count > 0)
          {
            // Only the first server dispatch is used. Its own lifetime and age replace OffsetTime
            // and the ability age, and the flag is set to true.
            var tDispatch = buildData.dispatches[0];
            IDispatch sDispatch = new DispatchGunsmithDefault3(ownerIndex, targetIndex, tDispatch.LifeTime.MilliSeconds, tDispatch.Age.MilliSeconds, true);
            dispatches.Add(sDispatch);
          }
          else
          {
            // No age limit is checked, so an ability older than OffsetTime with no server dispatch
            // still yields a pending dispatch.
            IDispatch sDispatch = new DispatchGunsmithDefault3(ownerIndex, targetIndex, OffsetTime, age, false);
            dispatches.Add(sDispatch);
          }
        }
      }
    }
  }
}
