/*
 * Describes a target as a fixed point, a point with a heading, an entity, or an entity plus a
 * heading or an offset along it, with a kind tag choosing which fields matter. The factories set
 * the tag and fill the id, position and normalised direction. Position and Direction resolve
 * entity kinds by looking units up in an IWorldView, falling back to Zero or Abscissa. The Has and
 * Is properties classify kinds, the Raw accessors log on a kind mismatch but still return the
 * field, and Serialize sends the tag and fields.
 */
using System;
using Geom2d;
using DBG;

namespace Shared.Battle
{
    public struct UniversalTarget 
    {
        public enum UniversalTargetType : int
        {
            None,
            Position,
            PositionDirection,
            EntityPosition,
            EntityDirection,
            EntityDirectionOffset,
            Entity
        }

        /// <summary>
        /// A target of kind None: IsValid is false, and Position or Direction on it log an error.
        /// </summary>
        public static UniversalTarget None = new UniversalTarget() { mType = UniversalTargetType.None };

        public static UniversalTarget CreatePosition(Geom2d.Vector pos)
        {
            return new UniversalTarget() { mType = UniversalTargetType.Position, mTargetId = ID<IEntity>.Invalid, mTargetPos = pos, mTargetDirection = Geom2d.Vector.Zero };
        }

        public static UniversalTarget CreatePositionDirection(Geom2d.Vector pos, Geom2d.Vector direction)
        {
            return new UniversalTarget() { mType = UniversalTargetType.PositionDirection, mTargetId = ID<IEntity>.Invalid, mTargetPos = pos, mTargetDirection = direction.Normalized() };
        }

        public static UniversalTarget CreateEntityPosition(ID<IEntity> target, Geom2d.Vector pos)
        {
            return new UniversalTarget() { mType = UniversalTargetType.EntityPosition, mTargetId = target, mTargetPos = pos, mTargetDirection = Geom2d.Vector.Zero };
        }

        public static UniversalTarget CreateEntityDirection(ID<IEntity> target, Geom2d.Vector direction)
        {
            return new UniversalTarget() { mType = UniversalTargetType.EntityDirection, mTargetId = target, mTargetPos = Geom2d.Vector.Zero, mTargetDirection = direction.Normalized() };
        }

        public static UniversalTarget CreateEntityDirectionOffset(ID<IEntity> target, Geom2d.Vector direction, float offset)
        {
            Geom2d.Vector norm = direction.Normalized();
            // The offset is stored already scaled. For direction (3, 4) and offset 2, norm is
            // (0.6, 0.8) and mTargetPos becomes (1.2, 1.6), which Position later adds to the
            // unit's position.
            return new UniversalTarget() { mType = UniversalTargetType.EntityDirectionOffset, mTargetId = target, mTargetPos = offset * norm, mTargetDirection = norm };
        }

        public static UniversalTarget CreateEntity(ID<IEntity> targetId)
        {
            // mHasCachedPosition starts false; mTargetPos becomes a usable cached position only
            // after a lookup succeeds.
            return new UniversalTarget() { 
                mType = UniversalTargetType.Entity, 
                mTargetId = targetId, 
                mTargetPos = Geom2d.Vector.Zero, 
                mTargetDirection = Geom2d.Vector.Zero,
                mHasCachedPosition = false
            };
        }

        public UniversalTargetType Type { get { return mType; } }

        /// <summary>
        /// Entity kinds look the unit up on every call, while the fixed kinds return the stored
        /// point without touching the world.
        /// </summary>
        public Geom2d.Vector Position(IWorldView world)
        {
            Geom2d.Vector retPosition = Geom2d.Vector.Zero;

            switch(mType)
            {
                case UniversalTargetType.Entity:
                    // Each successful lookup refreshes the cache, so a unit that disappears
                    // resolves to its last seen position, and one never found resolves to Zero.
                    // Being a struct, the cache lands only in the instance the call runs on.
                    IUnit entityAsTarget = world.FindUnit(mTargetId);
                    if (entityAsTarget != null)
                    {
                        retPosition = entityAsTarget.Position;
                        mTargetPos = entityAsTarget.Position;
                        mHasCachedPosition = true;
                    }
                    else if(mHasCachedPosition)
                    {
                        retPosition = mTargetPos; // use cached position if entity is not available
                    }
                    break;

                case UniversalTargetType.Position:
                case UniversalTargetType.PositionDirection:
                case UniversalTargetType.EntityPosition:
                    // For EntityPosition, the stored point is returned without checking where the
                    // entity is now.
                    retPosition = mTargetPos;
                    break;

                case UniversalTargetType.EntityDirectionOffset:
                    IUnit offsetTarget = world.FindUnit(mTargetId);
                    if (offsetTarget != null)
                    {
                        // A unit at (10, 10) with stored offset (1.2, 1.6) gives (11.2, 11.6). A
                        // missing unit leaves the result at Zero.
                        retPosition = offsetTarget.Position + mTargetPos;
                    }
                    break;

                case UniversalTargetType.EntityDirection:
                    IUnit entityDirectionTarget = world.FindUnit(mTargetId);
                    if (entityDirectionTarget != null)
                    {
                        retPosition = entityDirectionTarget.Position;
                    }
                    break;

                default:
                    Log.e("Wrong universal target type: {0}", this);
                    break;
            }

            return retPosition;
        }

        /// <summary>
        /// Returns Abscissa when there is no direction to give: an Entity target whose unit is
        /// missing, or a kind without a direction, which also logs an error.
        /// </summary>
        public Geom2d.Vector Direction(IWorldView world)
        {
            Geom2d.Vector retDirection = Geom2d.Vector.Abscissa;

            switch(mType)
            {
                case UniversalTargetType.Entity:
                    IUnit entityAsTarget = world.FindUnit(mTargetId);
                    if (entityAsTarget != null)
                    {
                        retDirection = entityAsTarget.Direction;
                    }
                    break;

                case UniversalTargetType.PositionDirection:
                case UniversalTargetType.EntityDirection:
                case UniversalTargetType.EntityDirectionOffset:
                    retDirection = mTargetDirection;
                    break;

                default:
                    Log.e("Wrong universal target type: {0}", this);
                    break;
            }

            return retDirection;
        }

        /// <summary>
        /// Logs an error for kinds without an entity but still returns the stored id, which the
        /// Position factories set to Invalid.
        /// </summary>
        public ID<IEntity> TargetAsEntity
        {
            get 
            {
                if (!HasEntity)
                {
                    Log.e("Wrong universal target type: {0}", this);
                }
                return mTargetId; 
            }
        }

        public bool IsValid
        {
            get { return mType != UniversalTargetType.None; }
        }

        /// <summary>
        /// RawPosition logs unless this is true. For EntityDirectionOffset, the raw position is the
        /// offset, not a world point.
        /// </summary>
        public bool HasPosition
        {
            get { return mType == UniversalTargetType.Position || mType == UniversalTargetType.PositionDirection || mType == UniversalTargetType.EntityPosition || mType == UniversalTargetType.Entity || mType == UniversalTargetType.EntityDirectionOffset; }
        }

        /// <summary>
        /// None counts as fixed, so IsDynamicPosition is true for exactly Entity, EntityDirection
        /// and EntityDirectionOffset, whose point follows a unit.
        /// </summary>
        public bool IsFixedPosition
        {
            get { return mType == UniversalTargetType.Position || mType == UniversalTargetType.PositionDirection || mType == UniversalTargetType.EntityPosition || mType == UniversalTargetType.None; }
        }

        public bool IsDynamicPosition
        {
            get { return !IsFixedPosition; }
        }

        public bool HasEntity
        {
            get { return mType == UniversalTargetType.Entity || mType == UniversalTargetType.EntityPosition || mType == UniversalTargetType.EntityDirection || mType == UniversalTargetType.EntityDirectionOffset; }
        }

        public bool HasDirection
        {
            get { return mType == UniversalTargetType.PositionDirection || mType == UniversalTargetType.EntityDirection || mType == UniversalTargetType.EntityDirectionOffset; }
        }

        public bool HasOffset
        {
            get { return mType == UniversalTargetType.EntityDirectionOffset; }
        }

        public Geom2d.Vector OffsetVector
        {
            get 
            {
                if (!HasOffset)
                {
                    Log.e("Wrong universal target: {0}", this);
                }
                return mTargetPos;
            }
        }

        /// <summary>
        /// Returns the stored direction even after logging. For Position, EntityPosition and Entity
        /// targets, the factories store Zero.
        /// </summary>
        public Geom2d.Vector RawDirection
        {
            get
            {
                if (!HasDirection)
                {
                    Log.e("Wrong universal target: {0}", this);
                }
                return mTargetDirection;
            }
        }

        public Geom2d.Vector RawPosition
        {
            get
            {
                if (!HasPosition)
                {
                    Log.e("Wrong universal target: {0}", this);
                }
                return mTargetPos;
            }
        }

        /// <summary>
        /// The same calls read and write: the kind goes through an int and is cast back, then the
        /// id, position x and y, and direction x and y. mHasCachedPosition is not sent, so a reader
        /// keeps its own flag while mTargetPos takes the sent value.
        /// </summary>
        public bool Serialize(BinarySerializer.IBinarySerializer saver)
        {
            int tempType = (int)mType;
            saver.Add(ref tempType);
            mType = (UniversalTargetType)tempType;

            saver.Add(ref mTargetId);
            saver.Add(ref mTargetPos.x);
            saver.Add(ref mTargetPos.y);
            saver.Add(ref mTargetDirection.x);
            saver.Add(ref mTargetDirection.y);

            return true;
        }

        public override string ToString()
        {
            return string.Format("Type = {0}, EntityID = {1}, Position = {2}, Rotation = {3}, HasCachedPosition = {4}", mType, mTargetId, mTargetPos, mTargetDirection, mHasCachedPosition);
        }

        private UniversalTargetType mType;

        private ID<IEntity> mTargetId;
        private Geom2d.Vector mTargetPos;
        private Geom2d.Vector mTargetDirection;
        private bool mHasCachedPosition;
    }
}
