/*
 * Builds DispatchGunsmith2 casts in two ways: Apply predicts one from the caster toward the target
 * point with age 0, and BuildDispatches rebuilds one from server data. When the server reports
 * statuses, BuildDispatches instead applies a Root Status to the rooted hero's NoMoveTime in
 * unitsStates and adds no dispatch, so a single call never does both.
 */
using System;
using System.Collections.Generic;

namespace Shared.Battle
{
  public partial class Trusted : Common
  {
    protected partial class AiTrusted : Common.Ai
    {
      protected class AbilityGunsmith2 : AbilityAbstract, IAbility, AiTrusted.IAbilityBuilder
      {
        public AbilityGunsmith2(int castTime) : base(castTime) { }
        public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world)
        {
          StateUnit caster = state.GetUnit(unitIndex);
          DispatchGunsmith2 dispatch = new DispatchGunsmith2(unitIndex, caster.Position, 
            (target.targetPoint - caster.Position).Normalize(), 0);
          state.dispatches.Push(dispatch);
          return true;
        }

        public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData, Dictionary<ID<IEntity>, int> idMap, World world,
          StateUnit[] unitsStates)
        {
          if (buildData.ability == null) return;
          if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out int unitIndex)) return;

          Vector2D start = WorldStateBuilder.Convert(buildData.ability.Caster.Unit.Position);
          Vector2D direction = (WorldStateBuilder.Convert(buildData.ability.PrimalTarget.Target.RawPosition) - start);
          int age = buildData.ability.Age.MilliSeconds;

          // Any status at all sends control down this branch, even if none is named Root Status.
          // In that case nothing changes and nothing is added.
          if (buildData.statuses.Count > 0)
          {
            //stop hero
            BaseStatus status = null;
            for (int i=0; i<buildData.statuses.Count; i++)
            {
              var s = buildData.statuses[i];                
              // There is no break, so the last Root Status in the list wins.
              if (s.Name.Equals("Root Status")) status = s;
            }
            
            if (status != null && idMap.TryGetValue(status.Target.Unit.Id, out int heroIndex))
            {
              StateUnit hero = unitsStates[heroIndex];
              // Math.Max keeps a longer lock that is already set: NoMoveTime 5000 against a status
              // ending at 4200 stays 5000.
              hero.NoMoveTime = Math.Max(hero.NoMoveTime, status.LifeTimeProvider.End.MilliSeconds);  
            }
            return;
          }
          
          TDispatch dispatch = null;
          for (int i=0; i<buildData.dispatches.Count; i++)
          {
            var d = buildData.dispatches[i];
            // The first Electric Net TD dispatch is taken. Without one, start1 falls back to the
            // caster position.
            if (d.Name.Equals("Electric Net TD")) {dispatch = d; break;}               
          }
          Vector2D start1 = dispatch == null ? start : WorldStateBuilder.Convert(dispatch.Trajectory.Position);

          // The direction still runs from the caster to the target position, even when start1
          // comes from the dispatch trajectory.
          IDispatch sDispatch = new DispatchGunsmith2(unitIndex, start1, 
            direction.Normalize(), age);
          dispatches.Add(sDispatch);
        }
      }
    }
  }
}
