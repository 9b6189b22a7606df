/*
 * Builds DispatchMercenary3, a directional shot that carries up to two hit unit indices. Apply
 * starts it with both slots at -1, meaning none. BuildDispatches fills the slots from
 * Mercenary_Shot statuses on the server and drops casts older than 1000 ms.
 */
using System.Collections.Generic;

namespace Shared.Battle
{
  public partial class Trusted : Common
  {
    protected partial class AiTrusted : Common.Ai
    {
      protected class AbilityMercenary3 : AbilityAbstract, IAbility, AiTrusted.IAbilityBuilder
      {
        public AbilityMercenary3(int castTime) : base(castTime)
        {
        }

        public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world)
        {
          StateUnit caster = state.GetUnit(unitIndex);
          Vector2D direction = (target.targetPoint - caster.Position).Normalize();
          DispatchMercenary3 dispatch = new DispatchMercenary3(unitIndex, direction, -1, -1, 0);
          state.dispatches.Push(dispatch);
          return true;
        }

        public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData, Dictionary<ID<IEntity>, int> idMap, World world,
          StateUnit[] unitsStates)
        {
          if (buildData.ability == null) return;

          // The heading comes from the target's raw direction, normalized, and is read before the
          // caster lookup.
          Vector2D direction = WorldStateBuilder.Convert(buildData.ability.PrimalTarget.Target.RawDirection).Normalize();

          if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out int unitIndex)) return;

          int age = buildData.ability.Age.MilliSeconds;
          if (age > 1000) return; //over shot time = 1 sec

          int slot1 = -1;
          int slot2 = -1;
          //find status
          for (int i = 0; i < buildData.statuses.Count; i++)
          {
            var status = buildData.statuses[i];
            if (!status.Name.Equals("Mercenary_Shot")) continue;

            if (!idMap.TryGetValue(status.Target.Id, out int targetIndex)) continue;

            // Slots fill in status order and stay -1 if unused. Targets 4, 7 and 9 give slot1 4
            // and slot2 7, and the third is ignored. Unmapped targets do not use a slot.
            if (slot1 < 0)
              slot1 = targetIndex;
            else if (slot2 < 0)
              slot2 = targetIndex;
          }

          IDispatch sDispatch = new DispatchMercenary3(unitIndex, direction, slot1, slot2, age);
          dispatches.Add(sDispatch);
        }
      }
    }
  }
}
