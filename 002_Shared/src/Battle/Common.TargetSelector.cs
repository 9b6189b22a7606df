/*
 * Builds and drives the client-side target selectors and the rune-evaluated data they read. The
 * static factory and the static validator both switch on the area-of-effect type, so a new type
 * must be added to both. A selector is aimed either with AimFromJoystickData or with AimToUnit,
 * which turns a unit into an equivalent joystick aim; GetTarget then returns what the last aim
 * produced. TargetSelectorData wraps resource data and evaluates its numeric parameters against
 * the active runes once, at construction. Its CheckTargetValidity applies shape, range, side and
 * class checks to a received target.
 */
namespace Shared.Battle
{
    using System;
    using System.Collections.Generic;

    public abstract partial class Common
    {
        #region Target Selector

        /// <summary>
        /// Represents a target selector. Is used to select a target on client side
        /// </summary>
        protected abstract class TargetSelector : ITargetSelector
        {
            #region Static

            /// <summary>
            /// Maps each area type to its selector class. WallAOE uses the wall dynamic-offset
            /// selector, and any unlisted type logs an error and falls back to a single-target
            /// selector.
            /// </summary>
            public static TargetSelector FromTargetSelectorResData(ITargetSelectorData data)
            {
                TargetSelector selector;

                switch (data.GeomData.AreaOfEffectType)
                {
                    case AreaOfEffectType.SingleTarget:
                        selector = new SingleTargetSelector(data);
                        break;
                    case AreaOfEffectType.Direction:
                        selector = new DirectionTargetSelector(data);
                        break;
                    case AreaOfEffectType.DirectionAOE:
                        selector = new DirectionAOETargetSelector(data);
                        break;
                    case AreaOfEffectType.DirectionAOEDynamicOffset:
                        selector = new DirectionAOEDynamicOffsetTargetSelector(data);
                        break;
                    case AreaOfEffectType.CircleSectorAOE:
                        selector = new CircleSectorAOETargetSelector(data);
                        break;
                    case AreaOfEffectType.CircleSectorAOEDynamicOffset:
                        selector = new CircleSectorAOEDynamicOffsetTargetSelector(data);
                        break;
                    case AreaOfEffectType.CircleAOE:
                        selector = new CircleAOETargetSelector(data);
                        break;
                    case AreaOfEffectType.WallAOE:
                        selector = new WallAOEDynamicOffsetTargetSelector(data);
                        break;

                    default:
                        Log.e("No target selector is implemented for AreaOfEffectType = {0} Using automatic", data.GeomData.AreaOfEffectType);
                        selector = new SingleTargetSelector(data);
                        break;
                }

                return selector;
            }

            /// <summary>
            /// Each selector hides this with its own static IsTargetValid, so this switch calls
            /// them explicitly. DirectionAOE and CircleSectorAOE share the plain direction check.
            /// The dynamic-offset and wall types share the offset check, which also reads attack
            /// range from the data.
            /// </summary>
            public static bool IsTargetValid(ITargetSelectorData data, UniversalTarget target, bool silence)
            {
                bool result = false;

                switch (data.GeomData.AreaOfEffectType)
                {
                    case AreaOfEffectType.SingleTarget: 
                        result = SingleTargetSelector.IsTargetValid(target);
                        break;
                    case AreaOfEffectType.Direction: 
                        result = DirectionTargetSelector.IsTargetValid(target);
                        break;
                    case AreaOfEffectType.DirectionAOE: 
                        result = DirectionTargetSelector.IsTargetValid(target);
                        break;
                    case AreaOfEffectType.DirectionAOEDynamicOffset: 
                        result = DirectionAOEDynamicOffsetTargetSelector.IsTargetValid(data, target, silence);
                        break;
                    case AreaOfEffectType.CircleSectorAOE:
                        result = DirectionTargetSelector.IsTargetValid(target);
                        break;
                    case AreaOfEffectType.CircleSectorAOEDynamicOffset:
                        result = DirectionAOEDynamicOffsetTargetSelector.IsTargetValid(data, target, silence);
                        break;
                    case AreaOfEffectType.CircleAOE:
                        result = CircleAOETargetSelector.IsTargetValid(target);
                        break;
                    case AreaOfEffectType.WallAOE:
                        result = DirectionAOEDynamicOffsetTargetSelector.IsTargetValid(data, target, silence);
                        break;

                    // Unlisted types fall back to the entity check, matching the factory's
                    // single-target fallback.
                    default:
                        Log.e("No target selector is implemented for AreaOfEffectType = {0} Using automatic");
                        result = SingleTargetSelector.IsTargetValid(target);
                        break;
                }

                return result;
            }

            #endregion

            #region Fields

            /// <summary>
            /// Set once in the constructor; every geometry and unit lookup goes through it via
            /// Data.
            /// </summary>
            private readonly ITargetSelectorData mTargetSelectorResData;

            /// <summary>
            /// World and caster are set only by the aim methods, so they are null until the first
            /// aim. IsValidTarget and the overrides that use them depend on that order.
            /// </summary>
            protected IWorld mWorld;
            protected IUnit mControlledUnit;

            /// <summary>
            /// World-space aim point. mLocalPosition holds the same point relative to the caster,
            /// and mDirection the direction as passed in.
            /// </summary>
            protected Geom2d.Vector mPosition;
            protected Geom2d.Vector mLocalPosition;
            protected Geom2d.Vector mDirection;

            /// <summary>
            /// Starts as None, so GetTarget before any aim yields no target.
            /// </summary>
            protected UniversalTarget mTarget = UniversalTarget.None;

            #endregion

            #region Constructors

            public TargetSelector(ITargetSelectorData data)
            {
                mTargetSelectorResData = data;
            }

            #endregion

            #region Interface

            /// <summary>
            /// Returns whatever the last aim stored; subclasses such as the circle selector may
            /// adjust it on read.
            /// </summary>
            public virtual UniversalTarget GetTarget()
            {
                return mTarget;
            }

            public virtual IEnumerable<IUnit> SelectedUnits()
            {
                // The base selector exposes no unit list.
                return null;
            }

            /// <summary>
            /// Virtual so a subclass can report an area centre other than the aim point, as
            /// DirectionAOETargetSelector does.
            /// </summary>
            public virtual Geom2d.Vector Position
            {
                get 
                { 
                    return mPosition; 
                }
            }
            
            public Geom2d.Vector LocalPosition
            {
                get 
                {
                    return mLocalPosition; 
                }
            }

            public Geom2d.Vector Direction
            {
                get 
                { 
                    return mDirection; 
                }
            }

            public ITargetSelectorData Data
            {
                get
                {
                    return mTargetSelectorResData;
                }
            }

            /// <summary>
            /// Shortcut to the geometry data's type, the same value the factory switched on.
            /// </summary>
            public AreaOfEffectType AreaOfEffectType
            {
                get
                {
                    return mTargetSelectorResData.GeomData.AreaOfEffectType;
                }
            }

            public virtual void AimFromJoystickData(IWorld world, IUnit controlledUnit, float power, Geom2d.Vector direction)
            {
                mWorld = world;
                mControlledUnit = controlledUnit;

                // The offset scales the radius by the stick: radius 5, direction (1,0) and power
                // 0.6 give a local offset of (3,0). Power is not clamped here.
                mLocalPosition = mTargetSelectorResData.GeomData.AreaOfTargetRadius * direction * power;
                mPosition = controlledUnit.Position + mLocalPosition;
                // mDirection keeps the direction exactly as given, without normalizing.
                mDirection = direction;
            }

            public virtual void AimToUnit(IWorld world, IUnit controlledUnit, IUnit targetUnit)
            {
                mWorld = world;
                mControlledUnit = controlledUnit;
                // Cleared before the range check so an invalid unit leaves no stale target.
                mTarget = UniversalTarget.None;

                // IsValidTarget reads mWorld and mControlledUnit, which is why they are assigned
                // just above.
                if (IsValidTarget(targetUnit))
                {
                    // Aim direction is measured centre to centre, while the range check above uses
                    // body distance.
                    var desiredDirection = targetUnit.Position - controlledUnit.Position;
                    var desiredPower = 0f;
                    
                    var dist = desiredDirection.Magnitude();

                    // Normalizing here lets the power carry the distance. A caster standing on the
                    // target falls back to Geom2d.Vector.Abscissa so the aim still has a
                    // direction.
                    if (!desiredDirection.NearZero())
                    {
                        desiredDirection /= dist;
                    }
                    else
                    {
                        desiredDirection = Geom2d.Vector.Abscissa;
                    }


                    // Power is the distance in radius units, so the joystick math lands on the
                    // target: distance 4 and radius 8 give power 0.5 and a local offset of 8 * 0.5
                    // = 4 along the direction. A target beyond the radius gives power above 1.
                    // With radius 0 the offset is zero whatever the power.
                    if (mTargetSelectorResData.GeomData.AreaOfTargetRadius != 0f)
                    {
                        desiredPower = dist / mTargetSelectorResData.GeomData.AreaOfTargetRadius;
                    }
                    else
                    {
                        desiredPower = 1f;
                    }

                    // Reuses the joystick path so each subclass's override builds its own target
                    // type from this simulated aim.
                    AimFromJoystickData(world, controlledUnit, desiredPower, desiredDirection);
                }
            }
            #endregion

            #region Protected

            /// <summary>
            /// The unit must exist, accept the caster's role as a targeter, and have its body
            /// within attack range, inclusive.
            /// </summary>
            protected bool IsValidTarget(IUnit unit)
            {
                return unit != null && 
                       unit.CanBeTargetFor(mControlledUnit.Role) && 
                       mWorld.GeometryManager.DistanceToUnitBody(mControlledUnit, unit) <= mTargetSelectorResData.GeomData.AttackRange;
            }

            /// <summary>
            /// Asks the world for units matching the data's class mask and side relative to the
            /// caster.
            /// </summary>
            protected IEnumerable<IUnit> FilterByUnitData(IWorld world, IUnit controlledUnit, ITargetSelectorUnitData unitData)
            {
                return world.BaseSelector.TargetsTemp(
                    controlledUnit.Role, 
                    new ObjectSelectors.RoleClassSideObjectSelectorPredicate(
                        world, controlledUnit, 
                        unitData.ClassMask, 
                        unitData.Side));
            }

            /// <summary>
            /// Keeps the closest unit whose body distance lies within the inclusive range
            /// [attackDistMin, attackDistMax]. Ties keep the earlier unit, and null means none
            /// qualified.
            /// </summary>
            protected IUnit FindNearest(IWorld world, IUnit controlledUnit, IEnumerable<IUnit> units, float attackDistMin, float attackDistMax)
            {
                IUnit nearest = null;
                // minDist starts at MaxValue, and the nearest == null test also forces the first
                // in-range unit to be taken.
                float minDist = float.MaxValue;
                int cnt = 0;

                foreach (IUnit unit in units)
                {
                    cnt++;

                    float dist = world.GeometryManager.DistanceToUnitBody(controlledUnit, unit);
                    if (dist <= attackDistMax && dist >= attackDistMin)
                    {
                        if (nearest == null || minDist > dist)
                        {
                            nearest = unit;
                            minDist = dist;
                        }
                    }
                }
                return nearest;
            }

            /// <summary>
            /// Wraps Geom2d.Vector.FromAngle for subclasses.
            /// </summary>
            protected Geom2d.Vector angleToDirection(float angle)
            {
                return Geom2d.Vector.FromAngle(angle);
            }

            #endregion
        } // class TargetSelector 

        #endregion

        #region Utility

        /// <summary>
        /// Resource data combined with the active runes. The three sub-data objects are built once,
        /// so later rune changes are not seen by an existing instance.
        /// </summary>
        private sealed class TargetSelectorData : ITargetSelectorData
        {
            private readonly ITargetSelectorResData mTargetSelectorResData;

            public TargetSelectorData(ITargetSelectorResData resourceData, IActiveRunes activeRunes)
            {
                mTargetSelectorResData = resourceData;

                UIData = new TargetSelectorUIData(mTargetSelectorResData.UIData, activeRunes);
                GeomData = new TargetSelectorGeomData(mTargetSelectorResData.GeomData, activeRunes);
                UnitData = new TargetSelectorUnitData(mTargetSelectorResData.UnitData, activeRunes);
            }

            #region ITargetSelectorData

            public ITargetSelectorUIData UIData { get; private set; }
            public ITargetSelectorGeomData GeomData { get; private set; }
            public ITargetSelectorUnitData UnitData { get; private set; }

            /// <summary>
            /// Read straight from the resource data, not rune-evaluated.
            /// </summary>
            public bool CollisionCorrection
            {
                get { return mTargetSelectorResData.CollisionCorrection; }
            }
            /// <summary>
            /// Checks given target for correctness of type and placement
            /// </summary>
            public bool CheckTargetValidity(IWorldView world, BattleTopology topology, IUnit caster, UniversalTarget target, Time castTime, bool silence)
            {
                // The order is: reject None, then check the shape for the area type, then check
                // range, then check side and class.
                if (target.Type == UniversalTarget.UniversalTargetType.None)
                {
                    return false;
                }

                // Passing this lets the static dispatcher switch on this data's area type and use
                // its attack range.
                if (!TargetSelector.IsTargetValid(this, target, silence))
                {
                    return false;
                }

                if (!CheckTargetPlacement(world, caster, target, castTime, silence))
                {
                    return false;
                }

                if (!CheckTargetClass(world, topology, caster, target))
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Fixed slack added to every position range check, in the same units as AttackRange.
            /// </summary>
            private static float mPositionPrecision = 0.02f;
            private bool CheckTargetPlacement(IWorldView world, IUnit caster, UniversalTarget target, Time castTime, bool silence)
            {

                // Only ground-point targets are range-checked here; entity and direction targets
                // pass.
                if (target.Type == UniversalTarget.UniversalTargetType.Position)
                {
                    var attackerPosition = caster.Position;
                    var dist = (attackerPosition - target.Position(world)).Magnitude();
                    // Time from the cast to the end of the current tick, plus one tick span.
                    // Multiplied by the caster's speed, it allows for the distance the caster
                    // could cover since the cast.
                    var castDelta = (world.TickEnd - castTime) + world.TickSpan.Length;
                    var precision = castDelta <= DeltaTime.Zero ? 0.0f : caster.Speed * (float)castDelta.Seconds;

                    // Example: AttackRange 6, speed 3 and a castDelta of 0.1 s give precision 0.3,
                    // so a point up to 6.32 from the caster's centre passes. A non-positive delta
                    // gives no movement slack. Distance here is to the caster's position, not its
                    // body.
                    if (GeomData.AttackRange + precision + mPositionPrecision < dist)
                    {
                        if (!silence) Log.e("Target position is out of range: {0}, dist: {1}, prec: {2}", GeomData.AttackRange, dist, precision + mPositionPrecision);
                        return false;
                    }
                }
                return true;
            }

            private bool CheckTargetClass(IWorldView world, BattleTopology topology, IUnit caster, UniversalTarget target)
            {
                // Targets without an entity, such as plain positions, skip the side and class
                // checks.
                if (!target.HasEntity)
                    return true;

                // The looked-up unit is used for both the side check and the class check.
                var targetObject = world.FindUnit(target.TargetAsEntity);

                // Side All has no case, so any relation passes. Self compares ids, while Enemy and
                // Ally ask the topology about the two roles.
                switch (UnitData.Side)
                {
                    case UnitSide.Self:
                        if (target.TargetAsEntity != caster.Id)
                            return false;
                        break;
                    case UnitSide.Enemy:
                        if (!topology.IsEnemy(targetObject.Role, caster.Role))
                            return false;
                        break;
                    case UnitSide.Ally:
                        if (!topology.IsAlly(targetObject.Role, caster.Role))
                            return false;
                        break;
                }

                // Class is checked for every side, including Self.
                if (!targetObject.ClassType.Matches(UnitData.ClassMask))
                    return false;

                return true;
            }

            #endregion
        }

        

        /// <summary>
        /// Each float is evaluated from its rune parameter once, at construction; the area type and
        /// WallRotateBy90 are read live from the resource data.
        /// </summary>
        private sealed class TargetSelectorGeomData : ITargetSelectorGeomData
        {
            private readonly ITargetSelectorGeomResData mResourceData;

            public TargetSelectorGeomData(ITargetSelectorGeomResData resourceData, IActiveRunes activeRunes)
            {
                mResourceData = resourceData;

                AreaOfTargetRadius = RuneParameterCommonFactory.Instance.BuidAndEvaluateFloatParameter(mResourceData.AreaOfTargetRadius, activeRunes);
                AttackRange = RuneParameterCommonFactory.Instance.BuidAndEvaluateFloatParameter(mResourceData.AttackRange, activeRunes);
                MainAxisSize = RuneParameterCommonFactory.Instance.BuidAndEvaluateFloatParameter(mResourceData.MainAxisSize, activeRunes);
                SecondaryAxisSize = RuneParameterCommonFactory.Instance.BuidAndEvaluateFloatParameter(mResourceData.SecondaryAxisSize, activeRunes);
                RadialOffset = RuneParameterCommonFactory.Instance.BuidAndEvaluateFloatParameter(mResourceData.RadialOffset, activeRunes);
                SectorAngle = RuneParameterCommonFactory.Instance.BuidAndEvaluateFloatParameter(mResourceData.SectorAngle, activeRunes);
            }

            #region ITargetSelectorGeomData

            public AreaOfEffectType AreaOfEffectType { get { return mResourceData.AreaOfEffectType; } }
            public float AreaOfTargetRadius { get; private set; }
            public float AttackRange { get; private set; }
            public float MainAxisSize { get; private set; }
            public float SecondaryAxisSize { get; private set; }
            public float RadialOffset { get; private set; }
            public float SectorAngle { get; private set; }
            public bool WallRotateBy90 { get { return mResourceData.WallRotateBy90; } }
 
            #endregion
        }
            
        /// <summary>
        /// Only the rotation speed is rune-evaluated; the prefab ids and the mini-joystick flag
        /// pass straight through.
        /// </summary>
        private class TargetSelectorUIData : ITargetSelectorUIData
        {
            private readonly ITargetSelectorUIResData mResourceData;

            public TargetSelectorUIData(ITargetSelectorUIResData resourceData, IActiveRunes activeRunes)
            {
                mResourceData = resourceData;

                CircleAOERotationSpeed = RuneParameterCommonFactory.Instance.BuidAndEvaluateFloatParameter(mResourceData.CircleAOERotationSpeed, activeRunes);
            }

            #region ITargetSelectorUIData

            public ushort JoystickIconPrefabId { get { return mResourceData.JoystickIconPrefabId; } }
            public ushort AreaOfTargetPrefabId { get { return mResourceData.AreaOfTargetPrefabId; } }
            public ushort SelectorPrefabId { get { return mResourceData.SelectorPrefabId; } }
            public float CircleAOERotationSpeed { get; private set; }
            public bool UseMiniJoystick { get { return mResourceData.UseMiniJoystick; } }
            
            #endregion
        }

        /// <summary>
        /// Ranges and weights are evaluated against the runes once, at construction; mask, side,
        /// priorities and Targetable pass straight through.
        /// </summary>
        private sealed class TargetSelectorUnitData : ITargetSelectorUnitData
        {
            private readonly ITargetSelectorUnitResData mResourceData;

            public TargetSelectorUnitData(ITargetSelectorUnitResData resourceData, IActiveRunes activeRunes)
            {
                mResourceData = resourceData;

                AutoCastRange = RuneParameterCommonFactory.Instance.BuidAndEvaluateFloatParameter(mResourceData.AutoCastRange, activeRunes);
                Range = RuneParameterCommonFactory.Instance.BuidAndEvaluateFloatParameter(mResourceData.Range, activeRunes);
                HealthWeight = RuneParameterCommonFactory.Instance.BuidAndEvaluateIntParameter(mResourceData.HealthWeight, activeRunes);
                RangeWeight = RuneParameterCommonFactory.Instance.BuidAndEvaluateIntParameter(mResourceData.RangeWeight, activeRunes);
            }

            #region ITargetSelectorUnitData

            public UnitClassValue ClassMask { get { return mResourceData.ClassMask; } }
            public UnitSide Side { get { return mResourceData.Side; } }
            public IEnumerable <UnitClassValue> Priorities { get { return mResourceData.Priorities; } }
            public bool Targetable { get { return mResourceData.Targetable; } }
            public float AutoCastRange { get; private set; }
            public float Range { get; private set; }
            public int HealthWeight { get; private set; }
            public int RangeWeight { get; private set; }
            
            #endregion
        }

        #endregion
    } // class Common
} // namespace Shared.Battle
