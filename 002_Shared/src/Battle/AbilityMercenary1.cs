/*
 * Mercenary1 creates no dispatch. Apply calls SetSlotSynonim on the caster with slot 0, FromSlot,
 * and an expiry ReplaceTime ms after the current state time. BuildDispatches leaves the list
 * untouched.
 */
using System.Collections.Generic;

namespace Shared.Battle
{
  public partial class Trusted : Common
  {
    protected partial class AiTrusted : Common.Ai
    {
      protected class AbilityMercenary1 : AbilityAbstract, IAbility, AiTrusted.IAbilityBuilder
      {
        private const int ReplaceTime = 3000;

        private const int FromSlot = 5;

        public AbilityMercenary1(int castTime) : base(castTime)
        {
        }

        public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world)
        {
          StateUnit caster = state.GetUnit(unitIndex);
          // With state.time at 12000, the expiry passed is 15000.
          caster.SetSlotSynonim(0, FromSlot, state.time + ReplaceTime);
          return true;
        }

        public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData,
          Dictionary<ID<IEntity>, int> idMap, World world, StateUnit[] unitsStates)
        {
        }
      }
    }
  }
}
