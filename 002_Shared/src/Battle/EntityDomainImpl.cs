/*
 * Wraps unit and dispatch entity data and turns requests keyed by an impact id into values written
 * onto the core components. The unit parameter component registers one parameter per restriction
 * or state, and each is built with a setter that writes one Core field; methods such as
 * RestrictAttacking push values under an impact id, and casting and attack restrictions also try
 * to interrupt the unit's own animation and active abilities. The position and speed components
 * send movement through the world's Movement service and bound the speeds, and the visual set
 * mirrors its visual objects into Core on each Tick. DispatchImpl follows a Trajectory every tick
 * and marks itself for destroy once that trajectory completes. DispatchRepository builds
 * dispatches by storing Construct's arguments in fields that its construction overrides then read.
 */
using Geom2d;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;
namespace Shared.Battle
{
    public partial class Trusted
    {
        partial class EntityDomainImpl
        {
            protected partial class TrustedUnitParamSetComponent : ComponentWrapper<EntityDomain.UnitParamSetComponent, IUnitData>, ITrustedUnitParamsProvider, ITrustedRPGParams, ITrustedUnitParams
            {
                /// <summary>
                /// Value held by the custom animation parameter: AffectorId is the entity that
                /// requested the animation, AnimId selects the animation (0 sends SetAnimation back
                /// to Idle), and IsAttack makes SetAnimation play it at the unit's attack speed
                /// instead of 1.0.
                /// </summary>
                protected struct AnimStateParam
                {
                    public ID<IEntity> AffectorId;
                    public byte AnimId;
                    public bool IsAttack;

                    public AnimStateParam(ID<IEntity> affectorId, byte animId, bool isAttack)
                    {
                        AffectorId = affectorId;
                        AnimId = animId;
                        IsAttack = isAttack;
                    }
                }

                /// <summary>
                /// Every parameter created in the constructor, kept in registration order;
                /// Parameters() hands out this list, so a parameter that is never registered is not
                /// exposed to callers of Parameters().
                /// </summary>
                private readonly List<IUnitParameter> mUnitParams = new List<IUnitParameter>();

                /// <summary>
                /// Each parameter is paired with a private setter that writes the matching Core
                /// field, and each is registered right after it is created. The boolean parameters
                /// take only a setter. The time parameters take MaxTime as a second argument, and
                /// the custom animation parameter takes a default AnimStateParam (invalid affector,
                /// AnimId 0, not attack) with ParamUseMode.SingleValue.
                /// </summary>
                public TrustedUnitParamSetComponent( EntityDomain.UnitParamSetComponent paramSet,
                                                     IUnitAnimationStateComponent   animState,
                                                     IUnitSpeedComponent            speedComponent,
                                                     IServerWorld                   world,
                                                     IUnitImpl                      unit)
                    : base(paramSet.Owner, paramSet)
                {
                    mAnimationState = animState;
                    mSpeedComponent = speedComponent;
                    mUnit = unit;
                    mWorld = world;
                    mNoSelfMoveParam = new UnitParameter<bool>(SetSelfMoveState);
                    RegisterUnitParameter(mNoSelfMoveParam);
                    mNoForceMoveParam = new UnitParameter<bool>(SetForceMoveState);
                    RegisterUnitParameter(mNoForceMoveParam);
                    mNoAttackParam = new UnitParameter<bool>(SetAttackState);
                    RegisterUnitParameter(mNoAttackParam);
                    mNoCastParam = new UnitParameter<bool>(SetCastState);
                    RegisterUnitParameter(mNoCastParam);
                    mCustomAnimation = new UnitParameter<AnimStateParam>(SetAnimation, new AnimStateParam(ID<IEntity>.Invalid, 0, false), ParamUseMode.SingleValue);
                    RegisterUnitParameter(mCustomAnimation);
                    mUntargetableParam = new UnitParameter<bool>(SetUntargetableState);
                    RegisterUnitParameter(mUntargetableParam);
                    mUnaffectableParam = new UnitParameter<bool>(SetUnaffectableState);
                    RegisterUnitParameter(mUnaffectableParam);
                    mInvulnerableParam = new UnitParameter<bool>(SetInvulnerableState);
                    RegisterUnitParameter(mInvulnerableParam);
                    mFreezeParam = new UnitParameter<bool>(SetFreezeState);
                    RegisterUnitParameter(mFreezeParam);
                    mHiddenParam = new UnitParameter<bool>(SetHiddenState);
                    RegisterUnitParameter(mHiddenParam);
                    mRestrictHideInBush = new UnitParameter<bool>(SetDontHideInBushState);
                    RegisterUnitParameter(mRestrictHideInBush);
                    mCatchLethalDamage = new UnitParameter<bool>(SetCatchLethalDamageState);
                    RegisterUnitParameter(mCatchLethalDamage);
                    mRestrictControl = new UnitParameter<bool>(SetRestrictControlState);
                    RegisterUnitParameter(mRestrictControl);
                    mSilence = new UnitParameter<bool>(SetSilenceState);
                    RegisterUnitParameter(mSilence);
                    mBlind = new UnitParameter<bool>(SetBlindState);
                    RegisterUnitParameter(mBlind);
                    mNoSelfMoveTillTimeParam = new UnitParamEvaluator<Time>(SetSelfMoveReadinessState, MaxTime);
                    RegisterUnitParameter(mNoSelfMoveTillTimeParam);
                    mNoAttackTillTimeParam = new UnitParamEvaluator<Time>(SetNoAttackTillTimeState, MaxTime);
                    RegisterUnitParameter(mNoAttackTillTimeParam);
                    mNoCastTillTimeParam = new UnitParamEvaluator<Time>(SetNoCastTillTimeState, MaxTime);
                    RegisterUnitParameter(mNoCastTillTimeParam);
                    mToTheSkyVisualParam = new UnitParameter<bool>(SetToTheSkyVisualState);
                    RegisterUnitParameter(mToTheSkyVisualParam);
                    mToTheSkyTillTimeParam = new UnitParamEvaluator<Time>(SetToTheSkyTillTimeState, MaxTime);
                    RegisterUnitParameter(mToTheSkyTillTimeParam);
                }

                /// <summary>
                /// Both pushes share one impact id: a boolean flag for NoSelfMove and a time for
                /// SelfMoveReadiness.
                /// </summary>
                void ITrustedUnitParams.RestrictSelfMoving(ID<LogicImpact> impactId, Time tillTime)
                {
                    mNoSelfMoveParam.Push(impactId, true);
                    mNoSelfMoveTillTimeParam.Push(impactId, tillTime);
                }

                /// <summary>
                /// Pushes the flag and the time under the same impact id, then calls
                /// TryInterruptUnitActivity with isAttack false, which affects only non-attack
                /// animations and abilities.
                /// </summary>
                void ITrustedUnitParams.RestrictCasting(ID<LogicImpact> impactId, ID<IEntity> casterId, Time tillTime)
                {
                    mNoCastParam.Push(impactId, true);
                    mNoCastTillTimeParam.Push(impactId, tillTime);
                    TryInterruptUnitActivity(impactId, casterId, false);
                }

                /// <summary>
                /// Same as RestrictCasting with the attack parameters; isAttack true makes
                /// TryInterruptUnitActivity target attack animations and attack abilities.
                /// </summary>
                void ITrustedUnitParams.RestrictAttacking(ID<LogicImpact> impactId, ID<IEntity> casterId, Time tillTime)
                {
                    mNoAttackParam.Push(impactId, true);
                    mNoAttackTillTimeParam.Push(impactId, tillTime);
                    TryInterruptUnitActivity(impactId, casterId, true);
                }

                /// <summary>
                /// Unlike the other restrictions, this one has no till-time parameter and does not
                /// interrupt any activity.
                /// </summary>
                void ITrustedUnitParams.RestrictForceMoving(ID<LogicImpact> impactId)
                {
                    mNoForceMoveParam.Push(impactId, true);
                }

                public int BaseDeathExp
                {
                    get
                    {
                        return mBaseDeathExp;
                    }
                }

                public int UnitGeneration
                {
                    get
                    {
                        return mUnitGeneration;
                    }
                }

                /// <summary>
                /// Used by the time evaluators; returns the later of two times by comparing
                /// milliseconds. For example, 500 ms and 1200 ms give 1200 ms. When the two are
                /// equal, t2 is returned.
                /// </summary>
                private Time MaxTime(Time t1, Time t2)
                {
                    return t1.MilliSeconds > t2.MilliSeconds ? t1 : t2;
                }

                /// <summary>
                /// Copies BaseDeathExp only while the stored value is still 0, so the first
                /// non-zero value supplied is kept on later calls. If initData.BaseDeathExp is 0, a
                /// later Init can still set it. Always returns true.
                /// </summary>
                public bool Init(IInitRPGParams initData, int level, int teamProgress)
                {
                    if (mBaseDeathExp == 0)
                    {
                        mBaseDeathExp = initData.BaseDeathExp;
                    }
                    return true;
                }

                public void UpdateTeamProgress(int teamProgress)
                {

                }

                private void RegisterUnitParameter(IUnitParameter param)
                {
                    mUnitParams.Add(param);
                }

                public IEnumerable<IUnitParameter> Parameters()
                {
                    return mUnitParams;
                }

                private void SetSelfMoveState(bool noSelfMove)
                {
                    Core.NoSelfMove = noSelfMove;
                }

                private void SetForceMoveState(bool noForceMove)
                {
                    Core.NoForceMove = noForceMove;
                }

                private void SetAttackState(bool noAttack)
                {
                    Core.NoAttack = noAttack;
                }

                private void SetCastState(bool noCast)
                {
                    Core.NoCast = noCast;
                }

                /// <summary>
                /// AnimId 0 resets the unit to Idle and ignores the other fields. Any other id
                /// starts a strong animation from the world's TickStart at speed 1.0. For an attack
                /// it uses the speed component's current AttackSpeed instead, so a value of 1.5
                /// plays the attack animation at 1.5.
                /// </summary>
                private void SetAnimation(AnimStateParam animParam)
                {
                    if (animParam.AnimId == 0) //reset to base animation
                    {
                        mAnimationState.Idle();
                    }
                    else
                    {
                        var speed = 1.0f;
                        if (animParam.IsAttack)
                        {
                            speed = mSpeedComponent.AttackSpeed;
                        }
                        mAnimationState.SetStrongAnimation(animParam.AnimId, speed, mWorld.TickStart);
                    }
                }

                private void SetUnaffectableState(bool unaffectable)
                {
                    Core.Unaffectable = unaffectable;
                }

                private void SetUntargetableState(bool untargetable)
                {
                    Core.Untargetable = untargetable;
                }

                private void SetInvulnerableState(bool invulnerable)
                {
                    Core.Invulnerable = invulnerable;
                }
                
                private void SetFreezeState(bool freeze)
                {
                    Core.Freeze = freeze;
                }

                private void SetHiddenState(bool hide)
                {
                    Core.Hidden = hide;
                }

                /// <summary>
                /// A true value from RestrictHideInBush is stored as VisibleInBush.
                /// </summary>
                private void SetDontHideInBushState(bool dontHide)
                {
                    Core.VisibleInBush = dontHide;
                }

                private void SetCatchLethalDamageState(bool catchDamage)
                {
                    Core.CatchLetalDamage = catchDamage;
                }

                private void SetRestrictControlState(bool restrictControl)
                {
                    Core.Uncontrollable = restrictControl;
                }

                private void SetSilenceState(bool silence)
                {
                    Core.Silence = silence;
                }

                private void SetBlindState(bool blind)
                {
                    Core.Blind = blind;
                }

                private void SetSelfMoveReadinessState(Time tillTime)
                {
                    Core.SelfMoveReadiness = tillTime;
                }

                private void SetNoAttackTillTimeState(Time tillTime)
                {
                    Core.NoAttackTillTime = tillTime;
                }

                private void SetNoCastTillTimeState(Time tillTime)
                {
                    Core.NoCastTillTime = tillTime;
                }

                private void SetToTheSkyVisualState(bool toTheSkyVisual)
                {
                    Core.InTheSkyVisual = toTheSkyVisual;
                }

                /// <summary>
                /// Unlike the other setters, this calls Core.SetToTheSky with the time instead of
                /// assigning a field.
                /// </summary>
                private void SetToTheSkyTillTimeState(Time tillTime)
                {
                    Core.SetToTheSky(tillTime);
                }

                /// <summary>
                /// CastingType is written only when it differs from the current value, while
                /// CastingTillTime is written on every call.
                /// </summary>
                public void SetCasting(AbilityCastType castType, Time tillTime)
                {
                    if (Core.CastingType != castType)
                    {
                        Core.CastingType = castType;
                    }
                    Core.CastingTillTime = tillTime;
                }

                /// <summary>
                /// The in-bush flag is placed in bit 7 on top of the given mask. For example, mask
                /// 0x05 in a bush gives 0x85, and 0x05 outside a bush stays 0x05. A mask that
                /// already has bit 7 set keeps it whatever isInBush is. Core is written only when
                /// the combined value changes.
                /// </summary>
                public void SetVisibilityState(uint mask, bool isInBush)
                {
                    uint newMask = mask | ((isInBush ? 1U : 0U) << 7);
                    uint oldMask = Core.VisibilityState;
                    if (oldMask != newMask)
                    {
                        Core.VisibilityState = newMask;
                    }
                }

                /// <summary>
                /// Reached from RestrictCasting and RestrictAttacking, and it does nothing when
                /// restrictorId is invalid.
                /// </summary>
                private void TryInterruptUnitActivity(ID<LogicImpact> impactId, ID<IEntity> restrictorId, bool isAttack)
                {
                    if (restrictorId.IsValid && restrictorId != Owner.Id) //never restrict ability's caster
                    {
                        // The unit's own animation is replaced only when the unit itself set it
                        // (AffectorId is the owner), it is of the same kind as the restriction,
                        // and it is not already animation 1. The replacement, animation 1 pushed
                        // as non-attack under the restricting impact and restrictor, is itself not
                        // attack. So it does not match again on a later attack restriction, and on
                        // a cast restriction the AffectorId check no longer passes because the
                        // affector is now the restrictor.
                        var animState = mCustomAnimation.ActiveValue;
                        if (animState.AffectorId == Owner.Id && animState.IsAttack == isAttack && animState.AnimId != 1)
                        {
                            SetAnimation(impactId, restrictorId, 1, false);
                        }

                        // Asks the world to complete the owner's active abilities of the matching
                        // kind, attack or non-attack, whether or not the animation was changed
                        // above.
                        if (mWorld.CompleteActiveAbilities(Owner.Id, isAttack))
                        {
                        }
                    }
                }

                /// <summary>
                /// Public entry for the custom animation, also used by TryInterruptUnitActivity.
                /// Pushing AnimId 0 requests the reset to Idle.
                /// </summary>
                public void SetAnimation(ID<LogicImpact> impactId, ID<IEntity> casterId, byte animId, bool isAttack)
                {
                    mCustomAnimation.Push(impactId, new AnimStateParam(casterId, animId, isAttack));
                }

                public void RestrictAffects(ID<LogicImpact> impactId)
                {
                    mUnaffectableParam.Push(impactId, true);
                }

                public void RestrictTargeting(ID<LogicImpact> impactId)
                {
                    mUntargetableParam.Push(impactId, true);
                }

                public void RestrictTakeDamage(ID<LogicImpact> impactId)
                {
                    mInvulnerableParam.Push(impactId, true);
                }

                public void Freeze(ID<LogicImpact> impactId)
                {
                    mFreezeParam.Push(impactId, true);
                }

                public void Hide(ID<LogicImpact> impactId)
                {
                    mHiddenParam.Push(impactId, true);
                }

                public void RestrictHideInBush(ID<LogicImpact> impactId)
                {
                    mRestrictHideInBush.Push(impactId, true);
                }

                public void CatchLethalDamage(ID<LogicImpact> impactId)
                {
                    mCatchLethalDamage.Push(impactId, true);
                }

                public void RestrictControl(ID<LogicImpact> impactId)
                {
                    mRestrictControl.Push(impactId, true);
                }

                public void Silence(ID<LogicImpact> impactId)
                {
                    mSilence.Push(impactId, true);
                }

                public void Blind(ID<LogicImpact> impactId)
                {
                    mBlind.Push(impactId, true);
                }

                /// <summary>
                /// The till-time is always pushed. The visual flag is pushed only when setVisual is
                /// true, under the same impact id.
                /// </summary>
                public void ToTheSky(ID<LogicImpact> impactId, Time tillTime, bool setVisual)
                {
                    mToTheSkyTillTimeParam.Push(impactId, tillTime);
                    if (setVisual)
                    {
                        mToTheSkyVisualParam.Push(impactId, true);
                    }
                }

                /// <summary>
                /// Counts revivals by incrementing UnitGeneration; no other code shown here changes
                /// mUnitGeneration.
                /// </summary>
                public void OnRevive()
                {
                    ++mUnitGeneration;
                }
            }

            /// <summary>
            /// Moves a unit through the world's Movement service using the owner's collision cache
            /// id and writes the resulting position and rotation into Core. The bool results report
            /// whether movement was blocked or, for SetPositionIgnoreCollisions, whether the new
            /// point is passable.
            /// </summary>
            protected class TrustedUnitPositionComponent : ComponentWrapper<EntityDomain.RegularPositionComponent, EntityDomain.UnitData>
            {
                private readonly IUnitModelComponent mUnitModel;
                private readonly IServerWorld mWorld;

                public TrustedUnitPositionComponent(EntityDomain.UnitData owner, EntityDomain.RegularPositionComponent entityPosition, IUnitModelComponent modelComponent, IServerWorld world)
                    : base(owner, entityPosition)
                {
                    mUnitModel = modelComponent;
                    mWorld = world;
                }

                /// <summary>
                /// The position returned by Move (sliding) or MoveNoSlide is written even when the
                /// move was blocked, so Core may end up short of the requested position. Returns
                /// true only when the move was not blocked.
                /// </summary>
                public bool SetPosition(TimeSpan timeSpan, Vector position, Rotation rotation, bool noSlide)
                {
                    bool isBlocked;
                    Vector newPos = !noSlide ? mWorld.Movement.Move(Owner.CollisionCacheId, position, out isBlocked) : mWorld.Movement.MoveNoSlide(Owner.CollisionCacheId, position, out isBlocked);
                    Core.SetPosition(timeSpan, newPos, rotation);
                    return !isBlocked;
                }

                /// <summary>
                /// Writes the requested position without any collision handling, then reports
                /// whether that stored point is passable for the owner's team at the unit model's
                /// size. A false result does not undo the move.
                /// </summary>
                public bool SetPositionIgnoreCollisions(TimeSpan timeSpan, Vector position, Rotation rotation)
                {
                    Core.SetPosition(timeSpan, position, rotation);
                    return mWorld.Movement.IsPointPassable(Owner.Role.TeamId, mUnitModel.Size, Core.Position);
                }

                /// <summary>
                /// Unlike SetPosition, a blocked teleport leaves Core's position and rotation
                /// unchanged; only an unblocked teleport stores the position returned by Teleport.
                /// </summary>
                public bool TeleportToPosition(TimeSpan timeSpan, Vector position, Rotation rotation)
                {
                    bool isBlocked;
                    Vector newPos = mWorld.Movement.Teleport(Owner.CollisionCacheId, position, out isBlocked);
                    if (!isBlocked)
                    {
                        Core.SetPosition(timeSpan, newPos, rotation);
                    }
                    return !isBlocked;
                }

                /// <summary>
                /// The target is relative: current position plus direction, moved with sliding. For
                /// example, from (2,3) with direction (1,0) the unit is moved toward (3,3). The
                /// resulting position is written even when blocked.
                /// </summary>
                public bool MoveToDirection(TimeSpan timeSpan, Vector direction, Rotation rotation)
                {
                    bool isBlocked;

                    Vector destPose = Core.Position + direction;
                    Vector newPos = mWorld.Movement.Move(Owner.CollisionCacheId, destPose, out isBlocked);
                    Core.SetPosition(timeSpan, newPos, rotation);
                    return !isBlocked;
                }

                public void RotateToDirection(Rotation rotation)
                {
                    Core.RotateToDirection(rotation);
                }
            }

            /// <summary>
            /// Holds movement speed, attack speed and active forces for a unit. The two speeds are
            /// held in RpgParamHolder objects whose update callbacks bound the value and write it
            /// to Core. Forces are kept in a unit parameter that GetForceDelta sums.
            /// </summary>
            protected class TrustedUnitSpeedComponent : ComponentWrapper<EntityDomain.UnitSpeedComponent, IUnitData>, ITrustedUnitParamsProvider, ITrustedUnitSpeed
            {
                /// <summary>
                /// Raised after Core.AttackSpeed has been updated, so handlers that read
                /// AttackSpeed see the new value.
                /// </summary>
                public event NotifierDelegate AttackSpeedNotifier;

                private RpgParamHolderSingleMinMax mMoveSpeedModifier;
                private RpgParamHolderSingle       mAttackSpeedParam;
                private IUnitParameter<IForce>      mForce;

                public TrustedUnitSpeedComponent(EntityDomain.UnitSpeedComponent unitSpeed) : base(unitSpeed.Owner, unitSpeed)
                {
                    mMoveSpeedModifier = new RpgParamHolderSingleMinMax(UpdateMoveSpeed);
                    // The attack speed holder is created with ParamUseMode.FirstUse, unlike the
                    // min/max holder used for movement speed.
                    mAttackSpeedParam = new RpgParamHolderSingle(UpdateAttackSpeed, ParamUseMode.FirstUse, true, null);
                    mForce = new UnitParameter<IForce>(SetActiveForce);
                }

                /// <summary>
                /// Set only by SetActiveForce when the force parameter reports its active value.
                /// </summary>
                public bool HasActiveForces { get; private set; }

                public float Speed
                {
                    get
                    {
                        return Core.Speed;
                    }
                }

                /// <summary>
                /// Returns the holder's base value, not the modified speed; Speed reads the value
                /// last written to Core.
                /// </summary>
                public float BaseSpeed
                {
                    get
                    {
                        return mMoveSpeedModifier.Base;
                    }
                }

                public float AttackSpeed
                {
                    get
                    {
                        return Core.AttackSpeed;
                    }
                }

                /// <summary>
                /// These three are the only parameters this component exposes, and the holders
                /// contribute their inner Parameter objects.
                /// </summary>
                public IEnumerable<IUnitParameter> Parameters()
                {
                    yield return mMoveSpeedModifier.Parameter;
                    yield return mAttackSpeedParam.Parameter;
                    yield return mForce;
                }

                /// <summary>
                /// Seeds the base values of both speed holders from the RPG parameters; the
                /// modifiers set later through SetSpeedModifier and SetAttackSpeedModifier are
                /// applied through these holders.
                /// </summary>
                public void Init(IInitRPGParams rpgParams)
                {
                    mMoveSpeedModifier.InitBaseValue(rpgParams.SpeedBase, false);
                    mAttackSpeedParam.InitBaseValue(rpgParams.AttackSpeedBase, false);
                }

                public void SetSpeedModifier(ID<LogicImpact> impactId, float value)
                {
                    mMoveSpeedModifier.SetValue(impactId, value, true);
                }

                /// <summary>
                /// The value is passed through TrimValueByLowerLimit with 0.01 before it reaches
                /// Core.Speed.
                /// </summary>
                private void UpdateMoveSpeed(float newValue)
                {
                    Trusted.TrimValueByLowerLimit(ref newValue, 0.01f);
                    Core.Speed = newValue;
                }

                public void SetAttackSpeedModifier(ID<LogicImpact> impactId, float value)
                {
                    mAttackSpeedParam.SetValue(impactId, value, true);
                }

                /// <summary>
                /// The value is passed through TrimValueByLimits with 0.01 and 2.5 before it is
                /// stored. The notifier is raised only after Core holds the new value.
                /// </summary>
                private void UpdateAttackSpeed(float newValue)
                {
                    Trusted.TrimValueByLimits(ref newValue, 0.01f, 2.5f);
                    Core.AttackSpeed = newValue;
                    if (AttackSpeedNotifier != null)
                    {
                        AttackSpeedNotifier();
                    }
                }

                public void SetForce(ID<LogicImpact> impactId, IForce force)
                {
                    mForce.Push(impactId, force);
                }

                /// <summary>
                /// HasActiveForces follows whether the active force is non-null; a null active
                /// value clears it.
                /// </summary>
                private void SetActiveForce(IForce force)
                {
                    HasActiveForces = !(force == null);
                }

                /// <summary>
                /// Sums the Delta of every active force at the given position over deltaTime. With
                /// no active forces the result is Vector.Zero.
                /// </summary>
                public Vector GetForceDelta(IServerWorld world, DeltaTime deltaTime, Vector position)
                {
                    Vector delta = Vector.Zero;

                    foreach (var force in mForce.ActiveValues())
                    {
                        delta += force.Delta(world, deltaTime, position);
                    }
                    return delta;
                }
            }

            /// <summary>
            /// Keeps a list of live visual objects alongside the core set. Every add and removal
            /// goes to both, so Core mirrors the list.
            /// </summary>
            protected class TrustedVisualObjectSetComponent : ComponentWrapper<EntityDomain.VisualObjectSetComponent, EntityDomain.UnitData>
            {
                private readonly List<VisualObject> mVisualObjects = new List<VisualObject>();

                public TrustedVisualObjectSetComponent(EntityDomain.UnitData owner, EntityDomain.VisualObjectSetComponent core) : base(owner, core) {}

                /// <summary>
                /// A null object is rejected with false and nothing is added. Otherwise the object
                /// is kept locally and its data is added to Core.
                /// </summary>
                public bool AddEffect(VisualObject visualObject)
                {
                    if (visualObject != null)
                    {
                        mVisualObjects.Add(visualObject);
                        Core.Add(visualObject.GetData());
                        return true;
                    }
                    return false;
                }

                /// <summary>
                /// Ticks every visual object. A destroyed one is removed from Core and swap-removed
                /// from the list: the last item takes its slot and i steps back, so the moved item
                /// is examined in the same pass. For example, in [A,B,C] with B destroyed, C moves
                /// to index 1 and is ticked next. List order is not preserved. A changed object is
                /// pushed to Core, and then its changed flag is cleared.
                /// </summary>
                public void Tick()
                {
                    for(int i = 0; i < mVisualObjects.Count; ++i)
                    {
                        var visual = mVisualObjects[i];
                        visual.Tick();
                        if (visual.IsDestroyed)
                        {
                            Core.Remove(visual.Id);
                            mVisualObjects[i] = mVisualObjects[mVisualObjects.Count - 1];
                            mVisualObjects.RemoveAt(mVisualObjects.Count - 1);
                            --i;
                        }
                        else if (visual.IsChanged)
                        {
                            Core.Update(visual);
                            visual.ClearChanged();
                        }
                    }
                }

                /// <summary>
                /// Only marks each object for forced destroy. Nothing leaves the list or Core here;
                /// Tick removes entries once their IsDestroyed is set.
                /// </summary>
                internal void RemoveAllEffects()
                {
                    for (int i = 0; i < mVisualObjects.Count; ++i)
                    {
                        var visual = mVisualObjects[i];
                        visual.MarkForceDestroy(true);
                    }
                }
            }

            /// <summary>
            /// Runtime object for a dispatch that follows a Trajectory. It owns existence and
            /// synchronizer components and a resource reference for its effect prefab, which is
            /// released when it is destroyed.
            /// </summary>
            protected sealed class DispatchImpl : DispatchWrapper, IDispatchImpl, ITrustedDispatch
            {
                private TrustedEntityExistenceComponent mExistence;
                private TrustedSynchronizerComponent mSynchronizer;
                private Trajectory                  mTrajectory;
                private IServerWorld                mWorld;
                private ResourcesUsageCollector.IResourceRef mFxResourceRef;

                public DispatchImpl(EntityDomain.DispatchData baseDispatchData, Trajectory trajectory, IUnitImpl caster, string castByAbility, IServerWorld world) : base(baseDispatchData)
                {
                    // Sets the back-reference from the data to this object before the components
                    // are built from Data.
                    baseDispatchData.TrustedOwner = this;

                    mExistence = new TrustedEntityExistenceComponent(Data.CoreComponent);
                    mSynchronizer = new TrustedDispatchSynchronizerComponent(this, Data.ChangeableComponents, world);
                    mTrajectory = trajectory;
                    mWorld = world;

                    // Places the dispatch at the trajectory's start with SetPlacement(true), which
                    // calls Reset, before the FX resource is acquired and OnCreated runs.
                    SetPlacement(true);
                    // The effect prefab is recorded as used by the caster's description id and the
                    // ability name; OnDestroying releases this reference.
                    mFxResourceRef = world.ResourcesUsageCollector.ResourceDispatch(EffectData.PrefabId).AcquireBy(caster.DescriptionId, castByAbility);
                    OnCreated();
                }

                ITrustedSynchronizerComponent  IDispatchImpl.Synchronizer { get { return mSynchronizer; } }
                ITrustedEntityExistenceComponent IDispatchImpl.Existence { get { return mExistence; } }
                IDispatchData IDispatchImpl.Data { get { return Data; } }

                public TrustedSynchronizerComponent  Synchronizer { get { return mSynchronizer; } }

                public TrustedEntityExistenceComponent Existence { get { return mExistence; } }

                public override WorldType InWorld
                {
                    get
                    {
                        return WorldType.Trusted;
                    }
                }

                /// <summary>
                /// Releases the FX resource and drops the reference, then marks the core data
                /// destroyed, and only after that runs the base destroy logic.
                /// </summary>
                protected override void OnDestroying()
                {
                    mFxResourceRef.Release();
                    mFxResourceRef = null;
                    Data.CoreComponent.MarkAsDestroyed();
                    base.OnDestroying();
                }

                /// <summary>
                /// Not meant to be read on this object: it asserts and returns null.
                /// </summary>
                public override IInterpolatedPosition Interpolation
                {
                    get
                    {
                        DBG.Diagnostics.Assert(false);
                        return null;
                    }
                }

                /// <summary>
                /// Not meant to be read on this object either: it asserts and returns 0.
                /// </summary>
                public override float ProgressSpeed
                {
                    get
                    {
                        DBG.Diagnostics.Assert(false);
                        return 0f;
                    }
                }

                public override bool IsReadyToDestroy
                {
                    get
                    {
                        return mExistence.IsReadyToDestroy;
                    }
                }

                /// <summary>
                /// Each tick the placement is taken from the trajectory, time is advanced to the
                /// world's TickEnd and progress is copied from the trajectory. Once the trajectory
                /// is complete, the dispatch is marked for destroy, and IsReadyToDestroy then
                /// defers to the existence component.
                /// </summary>
                public override void Tick()
                {
                    SetPlacement(false);
                    Data.TimeComponent.Advance(mWorld.TickEnd);
                    Data.ProgressComponent.Progress = mTrajectory.CurProgress;
                    if(mTrajectory.IsComplete)
                    {
                        Existence.MarkForDestroy();
                    }
                }

                /// <summary>
                /// Faces along the trajectory tangent, falling back to Rotation.Identity when the
                /// tangent is near zero so that no rotation is built from a zero direction. With
                /// reset true the position is Reset, as at creation. Otherwise it is set over the
                /// world's TickSpan.
                /// </summary>
                private void SetPlacement(bool reset)
                {
                    var dir = mTrajectory.Tangent;
                    var rotation = dir.NearZero() ? Rotation.Identity : new Rotation(dir);
                    if (reset)
                    {
                        Data.PositionComponent.Reset(mTrajectory.Position, rotation);
                    }
                    else
                    {
                        Data.PositionComponent.SetPosition(mWorld.TickSpan, mTrajectory.Position, rotation);
                    }
                }

                public LogicMessage SerializeStaticData()
                {
                    return Data.SerializeStaticData();
                }
            }

            /// <summary>
            /// Creates and enumerates dispatch entities. The Construct arguments travel to the
            /// construction overrides through the context fields below.
            /// </summary>
            protected class DispatchRepository : EntityRepository<IDispatch, IDispatchData, EntityDomain.DispatchData, IDispatchImpl>, IEntityEnumerator<IDispatch>, IDispatchRepository
            {
                private IServerWorld            mWorld;

                /// <summary>
                /// Context fields written by Construct and read by ConstructBaseEntity and
                /// ConstructEntityImpl. They keep the last call's values after Construct returns.
                /// </summary>
                private Time                    mContextCreationTime;
                private IDispatchDataProviderStatic mContextStaticData;
                private DispatchDataDynamic     mDynamicData;
                private Trajectory              mContextTrajectory;
                private IUnitImpl               mContextCaster;
                private string                  mContextCastByAbility;
 

                public DispatchRepository(IServerWorld world, EntityDomain.EntityRepositorySource<IDispatchData, EntityDomain.DispatchData> baseRepository)
                    : base(baseRepository)
                {
                    mWorld = world;
                }

                ReadOnlyCollection<IDispatch> IEntityEnumerator<IDispatch>.All
                {
                    get
                    {
                        return mEntitiesView;
                    }
                }

                IDispatch IEntityEnumerator<IDispatch>.Find(ID<IEntity> id)
                {
                    return Find(id);
                }

                /// <summary>
                /// Stores the arguments and the current TickStart, then calls DoConstruct with a
                /// new id from the world. The two overrides below read these fields, so they must
                /// be set before DoConstruct runs.
                /// </summary>
                public IDispatchImpl Construct(IDispatchDataProviderStatic staticData, DispatchDataDynamic dynamicData, Trajectory trajectory, IUnitImpl caster, string castByAbility)
                {
                    mContextCreationTime = mWorld.TickStart;

                    mContextStaticData = staticData;
                    mDynamicData = dynamicData;
                    mContextTrajectory = trajectory;
                    mContextCaster = caster;
                    mContextCastByAbility = castByAbility;

                    return DoConstruct(new ID<IEntity>(mWorld));
                }

                /// <summary>
                /// Builds the base data with the creation time and static data stored by Construct,
                /// then applies the dynamic data.
                /// </summary>
                protected override EntityDomain.DispatchData ConstructBaseEntity(ID<IEntity> id)
                {
                    var dispatchData = new EntityDomain.DispatchData(id, mContextCreationTime, mContextStaticData, mWorld);
                    dispatchData.InitDynamicData(mDynamicData);
                    return dispatchData;
                }

                /// <summary>
                /// Wraps the base data in a DispatchImpl using the trajectory, caster and ability
                /// name stored by Construct.
                /// </summary>
                protected override IDispatchImpl ConstructEntityImpl(EntityDomain.DispatchData baseEntity)
                {
                    return new DispatchImpl(baseEntity, mContextTrajectory, mContextCaster, mContextCastByAbility, mWorld);
                }

                public IEntityEnumerator<IDispatch> Interfaces
                {
                    get
                    {
                        return this;
                    }
                }

                /// <summary>
                /// Forwards subscriptions on the interface event to the repository's own OnAdded
                /// event.
                /// </summary>
                event Action<IDispatchImpl> IDispatchRepository.OnAdded
                {
                    add
                    {
                        OnAdded += value;
                    }
                    remove
                    {
                        OnAdded -= value;
                    }
                }

                /// <summary>
                /// Forwards subscriptions on the interface event to the repository's own
                /// OnBeforeRemove event.
                /// </summary>
                event Action<IDispatchImpl> IDispatchRepository.OnBeforeRemove
                {
                    add
                    {
                        OnBeforeRemove += value;
                    }
                    remove
                    {
                        OnBeforeRemove -= value;
                    }
                }
            }
        }
    }
}
