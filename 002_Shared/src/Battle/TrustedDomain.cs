/*
 * Holds trusted-side logic for three concerns. RpgParamShieldHolder.TryToBreakShields spends
 * incoming damage against the active shield values in enumeration order. It reduces the caller's
 * damage by the amount absorbed and removes the impacts of the shields it empties.
 * TrustedSpawnerControllerComponent records a spawned entity's owner and lifetime, and raises
 * OnDieByTimer once when the world tick reaches its expiry. TrustedStrategyComponent chooses which
 * strategy drives a unit: an impact-pushed override first, otherwise the base strategy while
 * enabled and not paused. Whenever that choice changes, it switches the unit's control between
 * trusted and untrusted.
 */
using System;
using System.Collections.Generic;
using DBG;
using Geom2d;
using Shared.Battle.LogicMessages;
using Shared.BinarySerializer;
using Shared.Pool;
using Shared.Protocol;
using UnityEngine;
using Random = System.Random;

namespace Shared.Battle
{
    public partial class Trusted
    {
        protected partial class EntityDomainImpl
        {
            protected partial class RpgParamShieldHolder
            {
                /// <summary>
                /// Returns the amount absorbed, rounded up, and subtracts it from totalDamage in
                /// place. Example: totalDamage 30 with shields 10 then 25 breaks the first (10
                /// absorbed, 20 left) and leaves the second at 5 (20 absorbed); it returns 30 and
                /// sets totalDamage to 0. With a single shield of 10 it returns 10 and leaves
                /// totalDamage at 20.
                /// </summary>
                public int TryToBreakShields(ref int totalDamage)
                {
                    int shieldConsumed = 0;

                    if (mShieldModifier.Parameter.HasValues)
                    {
                        // Damage still to be absorbed, kept as a float because shield values are
                        // floats.
                        float damage = totalDamage;
                        // Running total absorbed across every shield touched, rounded up to an int
                        // after the loop.
                        float activeDamageModifier = 0; 
                        // Taken from the pool only once a shield actually breaks, so a hit that
                        // breaks nothing allocates no list.
                        List<ID<LogicImpact>> outdatedIds = null;
                        foreach (var shieldImpact in mShieldModifier.Parameter.ActiveValuesRaw())
                        {
                            float shield = shieldImpact.Value;
                            float modifiedShield = shield - damage;
                            // A shield equal to or smaller than the remaining damage is fully
                            // spent; an exact match (modifiedShield 0) also counts as broken and
                            // is removed.
                            if (modifiedShield <= 0f)
                            {
                                damage -= shield;
                                activeDamageModifier += shield;
                                shieldImpact.Modify(0f);
                                outdatedIds = outdatedIds ?? Pool.Lists<ID<LogicImpact>>.Allocate();
                                outdatedIds.Add(shieldImpact.Id);
                            }
                            else
                            {
                                // The remaining damage fits inside this shield, so it absorbs all
                                // of it and the shields after it stay untouched.
                                activeDamageModifier += damage;
                                damage = 0;
                                shieldImpact.Modify(modifiedShield);
                                break;
                            }
                        }

                        // Recomputes the parameter's value after the loop has modified the
                        // individual shield values.
                        mShieldModifier.Parameter.UpdateValue(true);

                        // Ceiling rounds partial absorption up; for example, 7.2 absorbed lowers
                        // totalDamage by 8.
                        shieldConsumed = (int)Math.Ceiling(activeDamageModifier);
                        totalDamage -= shieldConsumed;

                        // Impact removal waits until the loop is over, so shield values are not
                        // removed while they are being enumerated; the list then goes back to the
                        // pool.
                        if (outdatedIds != null)
                        {
                            for (int i = 0, count = outdatedIds.Count; i < count; ++i)
                            {
                                mLogicSet.RemoveImpact(outdatedIds[i]);
                            }
                            Pool.Lists<ID<LogicImpact>>.Free(ref outdatedIds);
                        }
                    }
                    return shieldConsumed;
                }
            }

            protected class TrustedSpawnerControllerComponent : 
                Common.BaseComponent<Common.EntityDomain.EntityData>,
                ITrustedSpawnerController
            {
                private readonly IServerWorld mWorld;
                /// <summary>
                /// Latch that keeps OnDieByTimer from firing more than once.
                /// </summary>
                private bool mTimed = false;

                    public TrustedSpawnerControllerComponent(Common.EntityDomain.EntityData owner, IServerWorld world, ISpawnOwner spawnOwner)
                    : base(owner)
                {
                    mWorld = world;
                    SpawnOwnerId = spawnOwner.OwnerId;
                    TimeToLife = spawnOwner.TimeToLife;
                    // An infinite lifetime maps to an infinite expiry; otherwise expiry is the
                    // world's tick start at construction plus the lifetime.
                    TimeToDesintegrate = TimeToLife == DeltaTime.Infinity ? Time.Infinity : world.TickStart + TimeToLife;
                }

                public event System.Action OnDieByTimer;

                public ID<IEntity> SpawnOwnerId { get; private set; }

                public DeltaTime TimeToLife { get; private set; }

                public Time TimeToDesintegrate { get; private set; }

                /// <summary>
                /// Resolved through the world by id on each access rather than cached.
                /// </summary>
                public IUnitImpl SpawnOwner
                {
                    get { return mWorld.FindUnit(SpawnOwnerId); }
                }

                /// <summary>
                /// Fires OnDieByTimer on the first tick whose start is at or past the expiry; later
                /// ticks do nothing.
                /// </summary>
                public void Tick()
                {
                    if (!mTimed && IsTimeToDesintegrate())
                    {
                        mTimed = true;
                        if (OnDieByTimer != null)
                        {
                            OnDieByTimer();
                        }
                    }
                }

                private bool IsTimeToDesintegrate()
                {
                    return mWorld.TickStart >= TimeToDesintegrate;
                }
            }

            protected class TrustedStrategyComponent :
                Common.EntityDomain.BaseStrategyComponent,
                ITrustedUnitParamsProvider,
                ITrustedStrategyComponent
            {
                /// <summary>
                /// Used only when no override is active and the component is enabled and not
                /// paused.
                /// </summary>
                private Common.IStrategy mBaseStrategy;
                /// <summary>
                /// Override strategies keyed by impact id; its ActiveValue wins over the base
                /// strategy, and changes to it call back into SetOverridedStrategy.
                /// </summary>
                private readonly IUnitParameter<Common.IStrategy> mOverridenStartegyStack;
                private bool mEnabled = true;
                private bool mPaused;
                private readonly IUnitImpl mOwner;

                public TrustedStrategyComponent(UnitImpl owner)
                    : base(owner.Data, owner)
                {
                    mOverridenStartegyStack = new UnitParameter<Common.IStrategy>(SetOverridedStrategy);
                    mOwner = owner;
                }

                /// <summary>
                /// Drops the active and base strategy references without touching the unit's
                /// control mode.
                /// </summary>
                public void Free()
                {
                    Strategy = null;
                    mBaseStrategy = null;
                }

                /// <summary>
                /// Setting either flag re-evaluates the selection; Paused and Enabled suppress only
                /// the base strategy, never an override.
                /// </summary>
                public bool Paused
                {
                    get { return mPaused; }
                    set
                    {
                        mPaused = value;
                        UpdateStrategy();
                    }
                }

                public bool Enabled
                {
                    get { return mEnabled; }
                    set
                    {
                        mEnabled = value;
                        UpdateStrategy();
                    }
                }

                public Common.IStrategy ActiveStrategy {
                    get { return Strategy; }
                }
                
                public void SetBaseStrategy(Common.IStrategy strategy)
                {
                    mBaseStrategy = strategy;
                    UpdateStrategy();
                }

                /// <summary>
                /// A null strategy is ignored, so it neither pushes an entry nor triggers
                /// re-evaluation.
                /// </summary>
                public void PushImpactStrategy(Common.IStrategy strategy, ID<LogicImpact> impactId)
                {
                    if (strategy != null)
                    {
                        mOverridenStartegyStack.Push(impactId, strategy);
                        UpdateStrategy();
                    }
                }

                /// <summary>
                /// Priority is the override stack's active value, then the base strategy only while
                /// enabled and not paused, else null. Control mode is written only when the chosen
                /// strategy actually changes: trusted when one is set, untrusted when none is.
                /// </summary>
                private void UpdateStrategy()
                {
                    if (mOwner != null)
                    {
                        var strategy = mOverridenStartegyStack.ActiveValue;
                        if (strategy == null && mEnabled && !mPaused)
                        {
                            strategy = mBaseStrategy;
                        }
                        if (strategy != Strategy)
                        {
                            Strategy = strategy;
                            Owner.ControlComponent.ControlledBy = strategy != null ? WorldType.Trusted : WorldType.Untrusted;
                        }
                    }
                }

                /// <summary>
                /// The base strategy and the active override both get their per-tick update, even
                /// when paused or disabled or not the one processing steps.
                /// </summary>
                public void OnNewTick(IServerWorld world)
                {
                    if (mBaseStrategy != null)
                    {
                        mBaseStrategy.OnNewTick(world);
                    }
                    var overridedStrategy = mOverridenStartegyStack.ActiveValue;
                    if (overridedStrategy != null)
                    {
                        overridedStrategy.OnNewTick(world);
                    }
                }

                /// <summary>
                /// Only the currently selected strategy issues commands.
                /// </summary>
                public void ProcessStep(Common.IWorld world, Common.ICommandSet commandSet)
                {
                    var strategy = Strategy;
                    if (strategy != null)
                    {
                        strategy.ProcessStep(world, commandSet);
                    }
                }

                public IEnumerable<IUnitParameter> Parameters()
                {
                    yield return mOverridenStartegyStack;
                }

                /// <summary>
                /// The argument is ignored; the selection is recomputed from the stack's current
                /// state.
                /// </summary>
                private void SetOverridedStrategy(Common.IStrategy overridedStrategy)
                {
                    UpdateStrategy();
                }
            } // TrustedStrategyComponent
        }
    }
}
