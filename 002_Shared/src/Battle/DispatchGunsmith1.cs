/*
 * Models a flame cone fixed at the cast position and direction that pulses every FireDelay ms
 * after an OffsetTime delay. On each pulse, enemy heroes inside the sector are set burning. Every
 * burning hero takes Demage at most once per AflameDelay of burn time, until AflameTime has passed
 * since its last ignition. Burn state lives in aflameHeroesStack, one entry per hero slot. Copy
 * copies the array element by element, so a copy's burn state is independent.
 */
namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected class DispatchGunsmith1 : IDispatch
            {
                /// <summary>
                /// Per-hero burn state: refreshTime is the pulse time of the last ignition, and
                /// stack is 1 while burning and 0 otherwise.
                /// </summary>
                public struct AflameHero
                {
                    public int refreshTime;
                    public int stack;
                }

                /// <summary>
                /// Built from half of SectorAngleValue, 15 of its 30 degrees.
                /// </summary>
                public static readonly Vector2D SectorAngle = new Vector2D(15 * Global.DegToRad);

                const int Demage = 19;
                public const float SectorRadius = 5;
                public const float SectorAngleValue = 30 * Global.DegToRad;

                const int OffsetTime = 100;
                const int FireTime = 3000;
                const int FireDelay = 500;

                const int AflameTime = 5000;
                const int AflameDelay = 1000;

                public readonly int unitIndex;

                public readonly Vector2D position;
                public readonly Vector2D direction;
                public readonly AflameHero[] aflameHeroesStack;

                int age;


                public DispatchGunsmith1(int unitIndex, Vector2D position, Vector2D direction, int age, AflameHero[] aflameHeroesStack)
                {
                    this.unitIndex = unitIndex;
                    this.position = position;
                    this.direction = direction.Normalize();
                    this.age = age;
                    this.aflameHeroesStack = aflameHeroesStack;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    StateUnit stateUnit = state.GetUnit(unitIndex);

                    // Only the delay is cancelled by the caster dying; after it the flames run on
                    // their own.
                    if (age < OffsetTime && !stateUnit.IsAlive())
                        return false;

                    // Pulse count before this tick, -1 while still in the delay: age 1150 gives
                    // (1150-100)/500 = 2.
                    int prevNumFire = age < OffsetTime ? -1 : (age - OffsetTime) / FireDelay;

                    age += dt;

                    if (age < OffsetTime)
                        return true;

                    // FireTime is counted from the start, delay included, so the flames last
                    // FireTime - OffsetTime ms; burning goes on for up to AflameTime after that.
                    if (age > FireTime + AflameTime)
                        return false;

                    Unit unit = world.GetUnit(unitIndex);

                    CircleSector sector = new CircleSector(position, SectorAngle, SectorRadius, direction);

                    int unitsBegin = world.unitsIndexByType[(int)UnitType.Hero];
                    int unitsEnd = world.unitsIndexByType[(int)UnitType.Hero + 1];

                    int numFire = (age - OffsetTime) / FireDelay;
                    // pulseTime is the scheduled time of the latest pulse, so burn timing does not
                    // depend on tick length.
                    int pulseTime = OffsetTime + numFire * FireDelay;
                    // All pulse work runs only on ticks that cross a pulse boundary. Several
                    // pulses crossed in one tick are handled as one.
                    if (numFire > prevNumFire)
                    {
                        for (int i = unitsBegin; i < unitsEnd; i++)
                        {
                            Unit targetUnit = world.GetUnit(i);
                            StateUnit targetStateUnit = state.GetUnit(i);

                            if (targetUnit.IsInTeam(unit) || targetStateUnit.Untargetable || !targetStateUnit.IsAlive())
                                continue;

                            // aflameHeroesStack must have an entry for every hero slot in this
                            // index range.
                            int index = i - unitsBegin;

                            // Ignition stops once age passes FireTime, but heroes already burning
                            // keep taking damage.
                            if (age <= FireTime && sector.IsRoughlyIntersect(targetStateUnit.Position, targetUnit.states.size))
                            {
                                // Aflame hero.
                                aflameHeroesStack[index].refreshTime = pulseTime;
                                aflameHeroesStack[index].stack = 1;
                            }

                            // Deal demage
                            if (aflameHeroesStack[index].stack > 0)
                            {
                                int timeAflame = pulseTime - aflameHeroesStack[index].refreshTime;
                                
                                    if (timeAflame >= AflameTime)
                                        aflameHeroesStack[index].stack = 0;
                                    else
                                    {
                                        // Damage falls on each AflameDelay boundary of burn time.
                                        // With ignition at pulse 100: timeAflame 0 (prev -1) hits;
                                        // 500 gives 0 against 0 and skips; 1000 gives 1 against 0
                                        // and hits. A re-ignited hero has timeAflame 0 again and
                                        // is hit on that pulse.
                                        int prevNumberDemage = timeAflame == 0 ? -1 : (timeAflame - (numFire - prevNumFire) * FireDelay) / AflameDelay;
                                        int numberDemage = timeAflame / AflameDelay;
                                        if (numberDemage > prevNumberDemage)
                                        {
                                            int realDemage = Demage;
                                            realDemage = targetStateUnit.Demage(realDemage);
                                            state.events.Push(new EventInterraction(unitIndex, i, -realDemage));
                                        }
                                    }
                                
                            }
                        }
                    }

                    return true;
                }

                public IDispatch Copy()
                {
                    AflameHero[] newAflameHeroes = new AflameHero[aflameHeroesStack.Length];
                    System.Array.Copy(aflameHeroesStack, newAflameHeroes, aflameHeroesStack.Length);

                    return new DispatchGunsmith1(unitIndex, position, direction, age, newAflameHeroes);
                }
            }
        }
    }
}
