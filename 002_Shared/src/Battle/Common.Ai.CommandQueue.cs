/*
 * Strategies buffer their decisions here: moves, ability casts and summoner-power casts go into
 * fixed-size arrays, and Apply runs them in the order abilities, summoner powers, moves, then
 * resets the counts. EngineWorld owns a queue of 10 slots per kind. Its Tick applies queued
 * commands at the current time, advances state.time by dt, then ticks dispatches and keeps only
 * those still active.
 */
namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            /// <summary>
            /// Each array holds at most strategyCount commands, and counts go back to zero only in
            /// Apply or Clear.
            /// </summary>
            protected class CommandQueue
            {
                protected readonly CommandMove[] moveCommands;
                protected int mCommandsCount;

                protected readonly CommandAbility[] abilityCommands;
                protected int aCommandsCount;

                protected readonly CommandSummonersPower[] summonersPowerCommands;
                protected int spCommandsCount;

                public CommandQueue(int strategyCount)
                {
                    moveCommands = new CommandMove[strategyCount];
                    abilityCommands = new CommandAbility[strategyCount];
                    summonersPowerCommands = new CommandSummonersPower[strategyCount];
                    mCommandsCount = 0;
                    aCommandsCount = 0;
                    spCommandsCount = 0;
                }

                public void PushCommandMove(int unitIndex, Vector2D delta, int duration)
                {
                    moveCommands[mCommandsCount] = new CommandMove(unitIndex, delta, duration);
                    mCommandsCount++;
                }

                public void PushCommandAbility(int unitIndex, int slotIndex, AbilityTarget target)
                {
                    abilityCommands[aCommandsCount] = new CommandAbility(unitIndex, slotIndex, target);
                    aCommandsCount++;
                }
                
                public void PushCommandSummonersPower(int unitIndex, AbilityTarget target)
                {
                    summonersPowerCommands[spCommandsCount] = new CommandSummonersPower(unitIndex, target);
                    spCommandsCount++;
                }

                /// <summary>
                /// Abilities run before moves. A cast sets BusyToTime, so a move queued for the
                /// same unit in the same Apply is skipped by CommandMove's busy check whenever the
                /// cast time is positive.
                /// </summary>
                public void Apply(StateWorld state, World world)
                {
                    for (int i = 0; i < aCommandsCount; ++i)
                        abilityCommands[i].Apply(state, world);
                    aCommandsCount = 0;

                    for (int i = 0; i < spCommandsCount; ++i)
                        summonersPowerCommands[i].Apply(state, world);
                    spCommandsCount = 0;

                    for (int i = 0; i < mCommandsCount; ++i)
                        moveCommands[i].Apply(state);
                    mCommandsCount = 0;
                }

                public bool IsEmpty()
                {
                    return mCommandsCount == 0 && aCommandsCount == 0 && spCommandsCount == 0;
                }

                /// <summary>
                /// Queued commands are discarded without being applied; only the counts are reset.
                /// </summary>
                public void Clear()
                {
                    mCommandsCount = 0;
                    aCommandsCount = 0;
                    spCommandsCount = 0;
                }
            }

            /// <summary>
            /// Adds the delta at once when applied; duration is only exposed through GetDuration.
            /// </summary>
            protected struct CommandMove
            {
                private readonly int unitIndex;
                public readonly Vector2D delta;
                private readonly int duration;

                public CommandMove(int unitIndex, Vector2D delta, int duration)
                {
                    this.unitIndex = unitIndex;
                    this.delta = delta;
                    this.duration = duration;
                }

                public void Apply(StateWorld state)
                {
                    StateUnit unitState = state.GetUnit(unitIndex);
                    // Moves are dropped, not delayed, while the unit is casting or move-locked.
                    if (unitState.BusyToTime <= state.time && unitState.NoMoveTime <= state.time)
                        unitState.Position += delta;
                }

                public int GetDuration()
                {
                    return duration;
                }
            }
            
            protected struct AbilityTarget
            {
                public readonly int targetIndex;
                public readonly Vector2D targetPoint;
                public AbilityTarget(int targetIndex, Vector2D targetPoint)
                {
                    this.targetIndex = targetIndex;
                    this.targetPoint = targetPoint;
                }
            }

            protected struct CommandAbility
            {
                private readonly int unitIndex;
                public readonly int slotIndex;
                public readonly AbilityTarget target;

                public CommandAbility(int unitIndex, int slotIndex, AbilityTarget target)
                {
                    this.unitIndex = unitIndex;
                    this.slotIndex = slotIndex;
                    this.target = target;
                }

                /// <summary>
                /// Resolves the slot synonym and applies the current stage's ability. Only a
                /// successful Apply sets cooldown, advances the stage and sets the cast time.
                /// Example: 3 stages, cooldown 500, globalCooldown 2000, casting stage 2 at time
                /// 10000 gives readiness 10500, then the stage wraps to 0 and readiness becomes
                /// 12500.
                /// </summary>
                public void Apply(StateWorld state, World world)
                {
                    var unit = world.GetUnit(unitIndex);
                    var unitState = state.GetUnit(unitIndex);
                    if (unitState.BusyToTime > state.time)
                        return;

                    int synSlot = unitState.GetSlotSynonim(slotIndex, state.time);
                    var slot = unit.GetActiveSlot(synSlot);
                    var slotState = unitState.GetSlotState(slot, state.time);
                    DBG.Diagnostics.Assert(state.time >= slotState.readiness, "Try cast before colldown");

                    var abilityDescription = slot.GetAbilityDescription(slotState.stage);
                    if (abilityDescription.Apply(unitIndex, target, state, world))
                    {
                        slotState.readiness = state.time + abilityDescription.GetCooldownTime();
                        ++slotState.stage;
                        if (slotState.stage == slot.GetStagesCount())
                        {
                            slotState.stage = 0;
                            slotState.readiness += slot.globalCooldown;
                        }
                        // The updated slot state is written back under the synonym index that was
                        // resolved above.
                        unitState.SetSlot(synSlot, slotState);

                        unitState.BusyToTime = state.time + abilityDescription.GetCastTime();
                    }
                }
            }

            protected struct CommandSummonersPower
            {
                private readonly int unitIndex;
                public readonly AbilityTarget target;

                public CommandSummonersPower(int unitIndex, AbilityTarget target)
                {
                    this.unitIndex = unitIndex;
                    this.target = target;
                }

                /// <summary>
                /// Same flow as a single-stage ability: on success, readiness is the cooldown after
                /// now and the unit is busy for the cast time.
                /// </summary>
                public void Apply(StateWorld state, World world)
                {
                    var unit = world.GetUnit(unitIndex);
                    var unitState = state.GetUnit(unitIndex);
                    if (unitState.BusyToTime > state.time)
                        return;
                    
                    DBG.Diagnostics.Assert(state.time >= unitState.SummonersPowerReadiness, "Try cast before colldown");

                    var abilityDescription = unit.summonersPower;
                    if (abilityDescription.Apply(unitIndex, target, state, world))
                    {
                        unitState.SummonersPowerReadiness = state.time + abilityDescription.GetCooldownTime();
                        unitState.BusyToTime = state.time + abilityDescription.GetCastTime();
                    }
                }
            }

            protected class EngineWorld
            {
                private readonly int selfIndex;
                public readonly CommandQueue cmdQueue;
                public readonly World world;
                public readonly int dt;

                public EngineWorld(int selfIndex, World world, int dt)
                {
                    this.world = world;
                    this.dt = dt;
                    cmdQueue = new CommandQueue(10);
                    this.selfIndex = selfIndex;
                }

                /// <summary>
                /// Commands are applied at the current time before time moves forward; dispatches
                /// are ticked with the new time.
                /// </summary>
                public void Tick(StateWorld state)
                {
                    cmdQueue.Apply(state, world);

                    state.time += dt;

                    TickDispatches(state);

                }

                /// <summary>
                /// Compacts the list in place, keeping in order the dispatches whose Tick returns
                /// true and dropping the rest.
                /// </summary>
                private void TickDispatches(StateWorld state)
                {
                    int cnt = 0;
                    for (int i = 0; i < state.dispatches.count; ++i)
                    {
                        var d = state.dispatches.array[i];
                        if (d.Tick(state, world, dt))
                        {
                            state.dispatches.array[cnt] = d;
                            ++cnt;
                        }
                    }
                    state.dispatches.count = cnt;
                }
            }
        }
    }
}
