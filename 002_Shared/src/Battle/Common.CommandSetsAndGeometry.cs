using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Geom2d;
using Shared.BinarySerializer;
using Shared.Pool;
using Shared.Protocol;

namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class SizelessCommandSet :
            ICommandQueueReader,
            ICommandQueue
        {
            public IEnumerable<ICommand> ShowAll()
            {
                return mCommands;
            }

            public IDataStruct[]  Serialize()
            {
                return Serialize(false);
            }

            /// <summary>
            /// With preserveCommands false, the queue is drained through PopAll; with true, the
            /// commands stay queued. The core struct of each command is copied into a pooled list
            /// and then into an array, and the list is returned to the pool before the array is
            /// handed back.
            /// </summary>
            public IDataStruct[] Serialize(bool preserveCommands)
            {
                var structs = Lists<IDataStruct>.Allocate();
                // Prepare commands for serialization
                // NOTE очень дорого, на клиенте на этом этапе контроллер команд может сгенерировать новую часть.
                var serializableCommands = preserveCommands ? ShowAll() : PopAll();
                foreach (var c in serializableCommands)
                {
                    structs.Add(c.GetCore<ICommand>());
                }
                var t = structs.ToArray();
                Lists<IDataStruct>.Free(ref structs);
                return t;
            }

            public IDSource<ICommand> IDSource { get { return mIDSource; } }


            public virtual DeltaTime Offset { get { return DeltaTime.Zero; } }
        }


        /// <summary>
        /// A command set that also keeps a time span, taken from the world on Prepare, so its
        /// offset can be reported and moved.
        /// </summary>
        protected class CommandSet : SizelessCommandSet, ICollectable
        {
            /// <summary>
            /// Time interval, including authors delay
            /// </summary>
            private TimeSpan mTimeSpan;


            public CommandSet()
            {}

            // Unpooled, do nothing
            void ICollectable.Initialize(IObjectPool owner)
            {}

            /// <summary>
            /// Collect and Restore both call Free, so returning this set to a pool or restoring it
            /// leaves it empty in the same way.
            /// </summary>
            void ICollectable.Collect()
            {
                Free();
            }

            void ICollectable.Restore()
            {
                Free();
            }


            /// <summary>
            /// Runs the base preparation first, then copies the world's current tick span.
            /// </summary>
            public override void Prepare(IWorldView world)
            {
                base.Prepare(world);
                mTimeSpan = world.TickSpan;
            }

            public DeltaTime Length { get { return mTimeSpan.Length; } }


            // NOTE может быть получена путём интерполяции двух соседних оффсетов
            public override DeltaTime Offset { get { return mTimeSpan.Start - Time.Zero; } } // can't be zero in real cases

            /// <summary>
            /// Keeps the length and moves the start to Time.Zero plus the offset. Example: a span
            /// starting at 100 ms and lasting 33 ms, after SetOffset of 120 ms, starts at 120 ms
            /// and still lasts 33 ms.
            /// </summary>
            public void SetOffset(DeltaTime offset)
            {
                mTimeSpan = new TimeSpan(Time.Zero + offset, mTimeSpan.Length);
            }
        }


        /// <summary>
        /// Spatial helper for the world. ID-based queries look up entities in the unit and dispatch
        /// enumerators, and region queries go through a sorted circle set.
        /// </summary>
        protected class GeometryManager<TUnitImpl> : IGeometryManagerInt<TUnitImpl>
            where TUnitImpl : IUnit
        {
            //NOTE можно использовать мутабельные коллекции в непубличном интерфейсе (подумать), конечно в рамках мира.
            private readonly IEntityEnumerator<IUnit> mUnits;
            private readonly IEntityEnumerator<IDispatch> mDispatches;
            /// <summary>
            /// The sorted circle set that answers region queries and supplies MaxUnitSize;
            /// GeomSelector is its only other access point.
            /// </summary>
            private readonly Geom2d.BaseCircleObjectSet<TUnitImpl> mUnitsGeomSelector;

            public GeometryManager(IEntityEnumerator<IUnit> units, IEntityEnumerator<IDispatch> dispatches)
            {
                mUnits = units;
                mDispatches = dispatches;
                mUnitsGeomSelector = new Geom2d.CircleObjectSortedSet<TUnitImpl>();
            }

            /// <summary>
            /// Returns NaN when either ID resolves to no entity, so callers should test with
            /// float.IsNaN.
            /// </summary>
            float IGeometryManager.Distance(ID<IEntity> u1, ID<IEntity> u2)
            {
                var first = FindEntity(u1); DBG.Diagnostics.Assert(first != null); if (first == null) return float.NaN;
                var second = FindEntity(u2); DBG.Diagnostics.Assert(second != null); if (second == null) return float.NaN;
                return Geom2d.Vector.Distance(first.Position, second.Position);
            }

            float IGeometryManager.Distance(Geom2d.Vector position, ID<IEntity> unit)
            {
                var entity = FindEntity(unit); DBG.Diagnostics.Assert(entity != null); if (entity == null) return float.NaN;
                return Geom2d.Vector.Distance(entity.Position, position);
            }

            float IGeometryManager.Distance(Geom2d.Vector position, IEntity entity)
            {
                DBG.Diagnostics.Assert(entity != null); if (entity == null) return float.NaN;
                return Geom2d.Vector.Distance(entity.Position, position);
            }

            float IGeometryManager.Distance2(Geom2d.Vector position, ID<IEntity> unit)
            {
                var entity = FindEntity(unit); DBG.Diagnostics.Assert(entity != null); if (entity == null) return float.NaN;
                return Geom2d.Vector.Distance2(entity.Position, position);
            }

            float IGeometryManager.Distance2(Geom2d.Vector position, IEntity entity)
            {
                DBG.Diagnostics.Assert(entity != null); if (entity == null) return float.NaN;
                return Geom2d.Vector.Distance2(entity.Position, position);
            }

            /// <summary>
            /// Only the second entity's size is subtracted, and a dispatch counts as size 0.
            /// </summary>
            float IGeometryManager.DistanceToUnitBody(ID<IEntity> u1, ID<IEntity> u2)
            {
                var first = FindEntity(u1); DBG.Diagnostics.Assert(first != null); if (first == null) return float.NaN;
                var second = FindEntity(u2); DBG.Diagnostics.Assert(second != null); if (second == null) return float.NaN;
                var u2size = (second is IUnit) ? ((IUnit)second).Size : 0;
                return DistanceToUnitBody(first.Position, second.Position, u2size);
            }

            /// <summary>
            /// On a null unit this overload returns float.MaxValue, unlike the ID overloads, which
            /// return NaN.
            /// </summary>
            float IGeometryManager.DistanceToUnitBody(IUnit u1, IUnit u2)
            {
                DBG.Diagnostics.Assert(u1 != null && u2 != null);
                if (u1 == null || u2 == null) return float.MaxValue;
                return DistanceToUnitBody(u1.Position, u2.Position, u2.Size);
            }

            float IGeometryManager.DistanceToUnitBody(Geom2d.Vector position, IUnit u2)
            {
                DBG.Diagnostics.Assert(u2 != null);
                return DistanceToUnitBody(position, u2.Position, u2.Size);
            }

            /// <summary>
            /// Wraps the typed selection in an iterator so it can be exposed as IUnit; nothing runs
            /// until the result is enumerated.
            /// </summary>
            IEnumerable<IUnit> IGeometryManager.SelectUnitsInRegion(Circle region)
            {
                foreach (var unit in mUnitsGeomSelector.Select(region))
                {
                    yield return unit;
                }
            }

            IEnumerable<TUnitImpl> IGeometryManagerInt<TUnitImpl>.SelectUnitsInRegion(Circle region)
            {
                return mUnitsGeomSelector.Select(region);
            }
            

            public float MaxUnitSize
            {
                get { return mUnitsGeomSelector.MaxUnitSize; }
            }

            public BaseCircleObjectSet<TUnitImpl> GeomSelector
            {
                get { return mUnitsGeomSelector; }
            }

                        /// <summary>
                        /// Units are searched before dispatches, so if both held the same ID the
                        /// unit would be returned.
                        /// </summary>
                        private IEntity FindEntity(ID<IEntity> id)
            {
                IEntity unit = mUnits.Find(id);
                if (unit == null)
                {
                    unit = mDispatches.Find(id);
                }
                return unit;
            }

            /// <summary>
            /// Distance from the point to the edge of the second body, clamped at zero. Example:
            /// centers 10 apart with size 3 give 7; with size 12 the result is 0, not -2.
            /// </summary>
            private float DistanceToUnitBody(Geom2d.Vector position, Geom2d.Vector position2, float size2)
            {
                return Math.Max((position - position2).Magnitude() - size2, 0);
            }
        }


        /// <summary>
        /// For a client this logic is fake.
        /// </summary>
        public abstract class ITrustedLogic
        {
            protected ITrustedLogic()
            { }

            public abstract IWorldView World { get; }


            public abstract void Destroy();

            public abstract void ProcessBattleScript();          // Core battle logic
            public abstract void ProcessAbilities();             // Server unit's abilities
            public abstract void CollectCommands();              // Emit server commands
            public abstract void ProcessStrategies();            // Server unit's strategies
            public abstract void ProcessCommands();              // Apply server commands and broadcast
            public abstract void RefreshEntities();
            public abstract void DestroyEntities();

            public abstract void PostProcessBattleScript();      // Core battle logic 2 + checks (conditions)

            public abstract void ProcessStatistics();

            public abstract void SendSyncWorld();
            public abstract void ResetEvents();                  // Done after syncworld & SyncEvents are sent

            public abstract void ProcessCheats();  // Users cheats processing
        }


        /// <summary>
        /// No-op trusted side: every step returns at once and World is null.
        /// </summary>
        protected class TrustedLogicRemote : ITrustedLogic  // fake logic
        {
            public override IWorldView World
            {
                get { return null; }
            }

            public override void Destroy()
            {}

            public override void ProcessBattleScript()
            {}

            public override void ProcessStrategies()
            {}

            public override void CollectCommands()
            {}

            public override void ProcessCommands()
            {}

            public override void ProcessAbilities()
            {}

            public override void RefreshEntities()
            {}

            public override void DestroyEntities()
            {}

            public override void SendSyncWorld()
            {}

            public override void PostProcessBattleScript()
            {}

            public override void ProcessStatistics()
            {}

            public override void ResetEvents()
            {}

            public override void ProcessCheats()
            {}
        }


        /// <summary>
        /// Predicate types used to filter units by class and side.
        /// </summary>
        protected static class ObjectSelectors
        {
            // физически одинаковая для всех юнитов на одной арене. Для сжатия и прочих вариантов послезадачной оптимизации потребуется Dependency Injection
            public struct RoleClassSideObjectSelectorPredicate : IObjectSelectorPredicate
            {
                private IWorld mWorld;
                private IUnit mPlayer;
                private UnitClassValue mTargetTypeMask;
                private UnitSide mSide;

                public RoleClassSideObjectSelectorPredicate(IWorld world, IUnit player, UnitClassValue targetType, UnitSide side)
                {
                    mWorld = world;
                    mPlayer = player;
                    mTargetTypeMask = targetType;
                    mSide = side;
                }

                /// <summary>
                /// For Self, only the player itself passes, because any other unit falls through to
                /// a result that matches neither Enemy nor Ally. For other sides the class mask
                /// must match absolutely; All then accepts, and Enemy or Ally is decided by
                /// comparing the player's role with the unit's role in the topology.
                /// </summary>
                public bool Check(IUnit unit)
                {
                    if (mSide == UnitSide.Self)
                    {
                        if (unit.Id.Equals(mPlayer.Id)) return true;
                    }

                    var classOk = mTargetTypeMask.Matches(unit.ClassType, true);
                    if (!classOk) return false;

                    if (mSide == UnitSide.All) return true;

                    var top = mWorld.Topology;
                    var isEnemy = top.IsEnemy(mPlayer.Role, unit.Role);
                    return (mSide == UnitSide.Enemy && isEnemy) || (mSide == UnitSide.Ally && !isEnemy);
                }
            }
        }

        protected class ObjectSelector<TUnitImpl> : IObjectSelector<TUnitImpl> where TUnitImpl:class, IUnit
        {
            private readonly IEntityEnumerator<TUnitImpl> mUnits;

            public ObjectSelector(IEntityEnumerator<TUnitImpl> units)
            {
                mUnits = units;
            }

            public ReadOnlyCollection<TUnitImpl> Units
            {
                get { return mUnits.All; }
            }


            /// <summary>
            /// Iterates lazily by index over All, reading the count once when enumeration starts.
            /// </summary>
            public IEnumerable<TUnitImpl> SelectUnits(UnitClassValue mask, bool absolute = true)
            {
                var units = mUnits.All;
                int count = units.Count;

                for (int i = 0; i < count; ++i)
                {
                    var unit = units[i];
                    if (mask.Matches(unit.ClassType, absolute)) yield return unit;
                }
            }

            /// <summary>
            /// A null predicate yields an empty sequence instead of throwing.
            /// </summary>
            public IEnumerable<TUnitImpl> SelectUnits(Predicate<TUnitImpl> pred)
            {
                if (pred != null)
                {
                    var units = mUnits.All;
                    int count = units.Count;

                    for (int i = 0; i < count; ++i)
                    {
                        var unit = units[i];
                        if (pred(unit)) yield return unit;
                    }
                }
            }

            // For temporal hack only, 
            public IEnumerable<TUnitImpl> TargetsTemp(BattleTopology.PlayerRole player, ObjectSelectors.RoleClassSideObjectSelectorPredicate pred)
            {
                // A unit must pass CanBeTargetFor before the side and class predicate is
                // evaluated.
                var units = mUnits.All;
                int count = units.Count;

                for (int i = 0; i < count; ++i)
                {
                    var unit = units[i];
                    if (unit.CanBeTargetFor(player) && pred.Check(unit)) yield return unit;
                }
            }
        }


        // Нужен для pathfinder-а
        public class PathFinder : IPathFinder
        {
            /// <summary>
            /// Shared with whoever created it, so CollisionEnabled changes here are seen by every
            /// user of the same ArenaColliders.
            /// </summary>
            private ArenaColliders mColliders;

            public PathFinder(ArenaColliders colliders)
            {
                mColliders = colliders;
            }

            public bool HasCollision(Geom2d.Vector position)
            {
                return false; // временно отключена коллизия - по непонятным причинам юниты блокируют друг друга
            }

            public bool CollisionEnabled
            {
                get { return mColliders.CollisionEnabled; }
                set { mColliders.CollisionEnabled = value; }
            }
        }


        public class ArenaColliders
        {
            private bool mCollisionEnabled;

            /// <summary>
            /// Pairs of collider center and radius; the list starts empty and is protected so
            /// derived classes can fill it.
            /// </summary>
            protected List<KeyValuePair<Geom2d.Vector, float>> mColliders = new List<KeyValuePair<Geom2d.Vector, float>>();

            public ArenaColliders(bool hasCollisions)
            {
                mCollisionEnabled = hasCollisions;
            }

            public bool CollisionEnabled
            {
                get { return mCollisionEnabled; }
                set { mCollisionEnabled = value; }
            }

            /// <summary>
            /// Returns true when the point lies within or on the radius of any collider, and false
            /// whenever collisions are disabled. Example: a collider at (0,0) with radius 2 catches
            /// (2,0) but not (2.1,0).
            /// </summary>
            public bool HasCollision(Geom2d.Vector position)
            {
                if (mCollisionEnabled)
                {
                    foreach (var collider in mColliders)
                    {
                        Geom2d.Vector diff = position - collider.Key;
                        if (diff.Magnitude() <= collider.Value)
                            return true;
                    }
                }

                return false;
            }
        }
    }
}
