/*
 * Creates DispatchGunsmith3, a targeted dispatch that needs both a caster index and a target unit
 * index. Apply launches it from the caster position with age 0. BuildDispatches rebuilds it from
 * server data and takes its origin from the youngest Target decal dispatch when one exists.
 */
using System;
using System.Collections.Generic;

namespace Shared.Battle
{
  public partial class Trusted : Common
  {
    protected partial class AiTrusted : Common.Ai
    {
      protected class AbilityGunsmith3 : AbilityAbstract, IAbility, AiTrusted.IAbilityBuilder
      {
        public AbilityGunsmith3(int castTime) : base(castTime) { }
        
        public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world)
        {
          DispatchGunsmith3 dispatch = new DispatchGunsmith3(unitIndex, target.targetIndex,
            state.GetUnit(unitIndex).Position, 0);
          state.dispatches.Push(dispatch);
          return true;
        }

        public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData, Dictionary<ID<IEntity>, int> idMap, World world,
          StateUnit[] unitsStates)
        {
          if (buildData.ability == null) return;
          if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out int unitIndex)) return;
          if (!idMap.TryGetValue(buildData.ability.PrimalTarget.Target.TargetAsEntity, out int targetIndex)) return;

          // Age is the time from the ability start to the current tick start, not the ability's
          // own Age property.
          int age = iWorld.TickStart.MilliSeconds - buildData.ability.StartTime.MilliSeconds;
          Vector2D start = WorldStateBuilder.Convert(buildData.ability.Caster.Unit.Position);

          //берем оффсет до ближайшего dispatch-а target mark-а 
          int minTime = int.MaxValue;
          for (int i = 0; i < buildData.dispatches.Count; i++)
          {
            var dispatch = buildData.dispatches[i];
            if (!dispatch.Name.Equals("Target decal")) continue;
            // Strict less-than keeps the earliest listed decal on ties. With decal ages 300 and
            // 120, the 120 one is chosen and its trajectory end becomes the origin. With no decal,
            // start stays at the caster position.
            if (dispatch.Age.MilliSeconds < minTime)
            {
              minTime = dispatch.Age.MilliSeconds;
              start = WorldStateBuilder.Convert(buildData.dispatches[i].Trajectory.EndPosition);
            }
          }

          IDispatch sDispatch = new DispatchGunsmith3(unitIndex, targetIndex, start, age);
          dispatches.Add(sDispatch);
        }
      }
    }
  }
}
