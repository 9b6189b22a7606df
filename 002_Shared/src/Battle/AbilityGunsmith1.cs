/*
 * Turns a Gunsmith cast into a DispatchGunsmith1 in one of two ways. Apply predicts it on a
 * StateWorld, pushing a dispatch that runs from the caster toward the target point with age 0.
 * BuildDispatches rebuilds it from server AbilityBuildData, mapping entity IDs to unit indices
 * through idMap. Both methods size an AflameHero array by the unit index range from
 * unitsIndexByType[2] to unitsIndexByType[3]. Only BuildDispatches fills that array, using Aflame
 * statuses on heroes.
 */
using System;
using System.Collections.Generic;

namespace Shared.Battle
{
  public partial class Trusted : Common
  {
    protected partial class AiTrusted : Common.Ai
    {
      protected class AbilityGunsmith1 : AbilityAbstract, IAbility, AiTrusted.IAbilityBuilder
      {
        public AbilityGunsmith1(int castTime) : base(castTime) { }
        
        public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world)
        {
          StateUnit caster = state.GetUnit(unitIndex);
          int start = world.unitsIndexByType[2];
          int end  = world.unitsIndexByType[3];

          // Apply writes no entry of this array before handing it to the dispatch.
          var aflameHeros = new DispatchGunsmith1.AflameHero[end-start];
                   
          DispatchGunsmith1 dispatch = new DispatchGunsmith1(unitIndex, caster.Position, 
            target.targetPoint - caster.Position, 0, aflameHeros);
          state.dispatches.Push(dispatch);
          return true;
        }

        public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData, Dictionary<ID<IEntity>, int> idMap, World world,
          StateUnit[] unitsStates)
        {
          if (buildData.ability == null) return;
          if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out int unitIndex)) return;
          
          Vector2D direction = WorldStateBuilder.Convert(buildData.ability.PrimalTarget.Target.RawDirection);
          int age = buildData.ability.Age.MilliSeconds;

          //собираем состояние гореть - тут так как ключи - это индексы.
          int start = world.unitsIndexByType[2];
          int end  = world.unitsIndexByType[3];

          var aflameHeros = new DispatchGunsmith1.AflameHero[end-start];

          //берем оффсет до ближайшего события флеймтроуера
          if (buildData.dispatches.Count > 0)
          {
            // Statuses are read only when at least one server dispatch exists. Each Aflame status
            // on a mapped hero writes its start time and stack count into slot heroIndex minus
            // start. For example, with start 4, a hero at index 6 fills slot 2.
            for (int i=0; i<buildData.statuses.Count; i++)
            {
              BaseStatus status = buildData.statuses[i];
              if (!status.Name.Equals("Aflame")) continue;
              if (!status.Target.ClassType.Matches(UnitClassType.Hero)) continue;
              if (!idMap.TryGetValue(status.Target.Id, out int heroIndex)) continue;
              heroIndex -= start;
              aflameHeros[heroIndex].refreshTime = status.StartTime.MilliSeconds;
              aflameHeros[heroIndex].stack = status.StackableState.CurStackCount;
            }
            
            TDispatch dispatch = null;
            for (int i=0; i<buildData.dispatches.Count; i++)
            {
              var d = buildData.dispatches[i];
              // There is no break, so when several Flamethrower dispatches exist, the last one in
              // the list is used. With none, nothing is added even though the ability exists.
              if (d.Name.Equals("Flamethrower")) dispatch = d;                
            }
            if (dispatch == null) return;

            // The rebuilt dispatch starts at the Flamethrower trajectory position, while direction
            // and age still come from the ability.
            Vector2D start1 = WorldStateBuilder.Convert(dispatch.Trajectory.Position);
            
            IDispatch sDispatch = new DispatchGunsmith1(unitIndex, start1, direction, age, aflameHeros);
            dispatches.Add(sDispatch);
          }
          else
          {
            // With no server dispatch yet, the caster's current position is the origin and the
            // array is passed unfilled.
            IDispatch sDispatch = new DispatchGunsmith1(unitIndex, WorldStateBuilder.Convert(buildData.ability.Caster.Unit.Position), direction, age, aflameHeros);
            dispatches.Add(sDispatch);
          }
        }
      }
    }
  }
}
