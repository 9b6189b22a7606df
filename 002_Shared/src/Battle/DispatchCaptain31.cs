/*
 * After an OffsetTime delay, moves the caster onto the point of the first DispatchCaptain3 in
 * state.dispatches whose caster is on the same team, then ends. It reads that dispatch's public
 * position field, so it only has an effect while such a dispatch is still in the list.
 */
namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected class DispatchCaptain31 : IDispatch
            {
                public const int OffsetTime = 300;


                public readonly int unitIndex;
                public int age;

                public DispatchCaptain31(int unitIndex, int age = 0)
                {
                    this.unitIndex = unitIndex;
                    this.age = age;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    StateUnit stateUnit = state.GetUnit(unitIndex);

                    age += dt;

                    // Dying during the delay cancels the move.
                    if (age < OffsetTime)
                        return stateUnit.IsAlive();

                    Unit unit = world.GetUnit(unitIndex);

                    for (int i = 0; i < state.dispatches.count; ++i)
                    {
                        IDispatch d = state.dispatches.array[i];
                        if (d is DispatchCaptain3)
                        {
                            DispatchCaptain3 captain3 = d as DispatchCaptain3;
                            if (!world.GetUnit(captain3.unitIndex).IsInTeam(unit))
                                continue;

                            stateUnit.Position = captain3.position;
                            // Only the first match is used. With no match the caster stays put and
                            // the dispatch still ends.
                            break;
                        }
                    }

                    return false;
                }

                public IDispatch Copy()
                {
                    return new DispatchCaptain31(unitIndex, age);
                }
            }
        }
    }
}
