
/*
 * Fires three DispatchPsychoHarpoon shots at one target, each dealing demage, delayed 0,
 * OffsetTime2 and OffsetTime3 ms from the cast. Apply pushes all three with lifetime -1 and age 0,
 * in order of their delay.
 */
namespace Shared.Battle
{
  public partial class Trusted : Common
  {
    protected partial class AiTrusted : Common.Ai
    {
      protected partial class AbilityPsychoDefault3 : AbilityAbstract, IAbility, AiTrusted.IAbilityBuilder
      {
        private const int OffsetTime2 = 150;
        private const int OffsetTime3 = 300;
        private const int demage = 24;

        public AbilityPsychoDefault3(int castTime) : base(castTime)
        {
        }

        public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world)
        {
          // The third argument is the delay; all three harpoons share the same caster, target
          // index and damage.
          DispatchPsychoHarpoon dispatch1 = new DispatchPsychoHarpoon(unitIndex, target.targetIndex,
            0, demage, -1, 0);
          DispatchPsychoHarpoon dispatch2 = new DispatchPsychoHarpoon(unitIndex, target.targetIndex,
            OffsetTime2, demage, -1, 0);
          DispatchPsychoHarpoon dispatch3 = new DispatchPsychoHarpoon(unitIndex, target.targetIndex,
            OffsetTime3, demage, -1, 0);
          state.dispatches.Push(dispatch1);
          state.dispatches.Push(dispatch2);
          state.dispatches.Push(dispatch3);
          return true;
        }
      }
    }
  }
}
