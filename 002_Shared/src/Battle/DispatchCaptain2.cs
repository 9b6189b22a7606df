/*
 * Waits OffsetTime ms after the cast, then in a single tick damages every living, targetable enemy
 * within reach of the caster. It also heals the caster by an amount tied to how many were hit.
 * Hits are counted as heroes or other units. Each hit pushes an EventInterraction carrying the
 * negative of the damage actually dealt, and Tick returns false after that pulse. GetAge and Copy
 * expose age so the delay carries over to copies.
 */
namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected class DispatchCaptain2 : IDispatch
            {
                public const int OffsetTime = 400;
                public const float Radius = 3.5f;

                const int Demage = 55;
                const float CreepHealValue = 0.0386f;
                const float HeroHealValue = 0.07f;

                const float Target_Count_Limit = 4;

                public readonly int unitIndex;
                public int age;

                public DispatchCaptain2(int unitIndex, int age = 0)
                {
                    this.unitIndex = unitIndex;
                    this.age = age;
                }

                public int GetAge()
                {
                    return age;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    StateUnit stateUnit = state.GetUnit(unitIndex);

                    if (!stateUnit.IsAlive())
                    {
                        // A dead caster cancels the cast; age is set to OffsetTime so GetAge reads
                        // the delay as used up.
                        age = OffsetTime;
                        return false;
                    }

                    age += dt;

                    if (age >= OffsetTime)
                    {
                        Unit unit = world.GetUnit(unitIndex);

                        int numCreeps = 0;
                        int numHeroes = 0;

                        int unitsBegin = world.unitsIndexByType[(int)UnitType.Creep];
                        // The scan spans the index blocks of three consecutive unit types starting
                        // at Creep. Anything in it that is not a Hero counts toward numCreeps.
                        int unitsEnd = world.unitsIndexByType[(int)UnitType.Creep + 3];
                        for (int i = unitsBegin; i < unitsEnd; i++)
                        {
                            Unit targetUnit = world.GetUnit(i);
                            StateUnit targetStateUnit = state.GetUnit(i);

                            if (targetUnit.IsInTeam(unit) || targetStateUnit.Untargetable || !targetStateUnit.IsAlive())
                                continue;

                            // Reach is Radius plus the target's size, compared as squared distance
                            // against the caster's position at the moment the delay ends.
                            float radius = Radius + targetUnit.states.size;
                            if ((targetStateUnit.Position - stateUnit.Position).Magnitude2() > radius * radius)
                                continue;

                            // Demage to enemy.
                            int realDemage = targetStateUnit.Demage(Demage);
                            state.events.Push(new EventInterraction(unitIndex, i, -realDemage));

                            if (targetUnit.unitType == UnitType.Hero)
                                ++numHeroes;
                            else
                                ++numCreeps;
                        }

                        // Heal is a fraction of the caster's maxHealth per target, with non-hero
                        // hits capped at Target_Count_Limit. Example: maxHealth 1000, 6 creeps and
                        // 1 hero gives 0.0386*1000*4 + 0.07*1000*1 = 224.4, added as 224.
                        float heal = CreepHealValue * unit.states.maxHealth * System.Math.Min(Target_Count_Limit, numCreeps) +
                        HeroHealValue * unit.states.maxHealth * numHeroes;
                        stateUnit.Helth += (int)heal;
                        // Healing never raises Helth past maxHealth.
                        if (stateUnit.Helth > unit.states.maxHealth)
                            stateUnit.Helth = unit.states.maxHealth;

                        return false;
                    }

                    return true;
                }

                public IDispatch Copy()
                {
                    return new DispatchCaptain2(unitIndex, age);
                }
            }
        }
    }
}
