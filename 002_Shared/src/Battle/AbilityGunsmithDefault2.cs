/*
 * Schedules two damage bullets per cast, at OffsetTime1 and OffsetTime2 milliseconds, each dealing
 * demage at the given speed. Apply pushes both as pending with age 0. BuildDispatches re-creates
 * the bullets the server already has and adds only the pending ones still due, so the two paths
 * never produce the same bullet twice.
 */
using System.Collections.Generic;

namespace Shared.Battle
{
  public partial class Trusted : Common
  {
    protected partial class AiTrusted : Common.Ai
    {
      protected class AbilityGunsmithDefault2 : AbilityAbstract, IAbility, AiTrusted.IAbilityBuilder
      {
        private const int OffsetTime1 = 180;
        private const int OffsetTime2 = 500;
        private const int demage = 31;
        private const float speed = 0.012f;

        public AbilityGunsmithDefault2(int castTime) : base(castTime) { }

        public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world)
        {
          // The false flag marks a bullet not yet present on the server; BuildDispatches passes
          // true for bullets rebuilt from server dispatches.
          DispatchDelayedBulletDemage dispatch1 = new DispatchDelayedBulletDemage(unitIndex, target.targetIndex, speed, OffsetTime1, 0, false, demage);
          DispatchDelayedBulletDemage dispatch2 = new DispatchDelayedBulletDemage(unitIndex, target.targetIndex, speed, OffsetTime2, 0, false, demage);
          state.dispatches.Push(dispatch1);
          state.dispatches.Push(dispatch2);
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
          //если пуля уже была запущена, то меняем форму тразектории на другую (для неподвижной цели)
          //время в милисекундах.
          bool b1 = false;
          bool b2 = false;
          for (int i = 0; i < buildData.dispatches.Count; i++)
          {
            var dispatch = buildData.dispatches[i];
            // time is the ability age at which this bullet was created. Comparing twice that value
            // with 680 splits the bullets at the 340 ms midpoint between the two offsets. For
            // example, ability age 400 and bullet age 220 give time 180, so the bullet counts as
            // the first one.
            int time = age - dispatch.Age.MilliSeconds;
            if (2 * time > OffsetTime2 + OffsetTime1) b2 = true;
            else b1 = true;
            IDispatch sDispatch = new DispatchDelayedBulletDemage(ownerIndex, targetIndex, speed, dispatch.LifeTime.MilliSeconds,
              dispatch.Age.MilliSeconds, true, demage);
            dispatches.Add(sDispatch);
          }

          // The pending first bullet is added only while its 180 ms offset has not passed and no
          // server bullet was classed as first.
          if (age <= OffsetTime1 && !b1)
          {
            IDispatch sDispatch = new DispatchDelayedBulletDemage(ownerIndex, targetIndex, speed, OffsetTime1, age, false, demage);
            dispatches.Add(sDispatch);
          }

          // Continuing the example, age 400 is within 500 and no second bullet exists, so a
          // pending second one is added with age 400.
          if (age <= OffsetTime2 && !b2)
          {
            IDispatch sDispatch = new DispatchDelayedBulletDemage(ownerIndex, targetIndex, speed, OffsetTime2, age, false, demage);
            dispatches.Add(sDispatch);
          }
        }
      }
    }
  }
}
