/*
 * Base for battle unit spawners. It holds the spawn point data, the server world, and per-spawner
 * state such as alive unit ids, level and death flag. Identity, team and position come from the
 * spawn point data, with fallbacks when the data is null. Tick forwards to the subclass's OnTick
 * only while the spawner is enabled. Subclasses implement corpse handling, revive timing and start
 * delay, and raise UnitSpawned and SpawnerActivated.
 */
using System;
using System.Collections.Generic;


using DBG;


namespace Shared.Battle
{
    public partial class Trusted
    {
        /// ---------------------
        // BATTLE SCRIPT IMPLEMENTATIONS
        protected abstract partial class UnitSpawner : IUnitSpawner
        {
            /// <summary>
            /// Settable delegate properties rather than events, so subscribers attach with += and
            /// an assignment replaces all of them.
            /// </summary>
            public System.Action<IUnitSpawner, IUnitImpl> UnitSpawned { get; set; }
            public System.Action<IUnitSpawner> SpawnerActivated { get; set; }

            #region Fields
            protected readonly List<ID<IEntity>> _aliveUnits = new List<ID<IEntity>>();
            protected IServerWorld _serverWorld;

            protected bool mIsFirstUnitSpawned;
            protected Time _nextWaveStartSpawnTime;

            protected Geom2d.Vector _positionDeadLastUnit;
            private List<Geom2d.Vector> _wayPoints;
            protected bool _spawnInSomePlace;

            /// <summary>
            /// Spawners start at level 1 until a subclass or ForceSetLevet changes it.
            /// </summary>
            private int mLevel = 1;
            #endregion

            private bool mIsDead;

            private bool _enable = true;

            protected UnitSpawner(SpawnPointData data, IServerWorld world)
            {
                _serverWorld = world;
                Data = data;
            }

            public abstract bool PushCorpse(IUnit unit);
            public abstract bool UpdateReviveTime(IUnit unit, Time time);
            public abstract bool UpdateStartSpawnDelayTime(Time time);

            #region Properties

            /// <summary>
            /// Copied from the spawn point data on first access and cached. Later changes to the
            /// data's way points are not seen, while changes to the returned list persist.
            /// </summary>
            public List<Geom2d.Vector> Waypoints
            {
                get
                {
                    if (_wayPoints == null)
                    {
                        _wayPoints = new List<Geom2d.Vector>();
                        foreach (Geom2d.Vector position in Data.WayPoints)
                            _wayPoints.Add(position);
                    }
                    return _wayPoints;
                }
            }

            public SpawnPointData Data { get; protected set; }

            public virtual int TeamId { get { return Data != null ? Data.Team : -1; } }

            // ID
            public ID<SpawnPointData> Id { get { return Data != null ? ID<SpawnPointData>.DeserializeFrom(Data.ID) : ID<SpawnPointData>.Invalid; } }

            public Geom2d.Vector Position { get { return Data != null ? Data.Position : Geom2d.Vector.Zero; } }

            public int Level
            {
                get { return mLevel; }
                protected set { mLevel = value; }
            }
            #endregion

            public bool Enable
            {
                get { return _enable; }
                set { _enable = value; }
            }

            #region Methods

            /// <summary>
            /// A disabled spawner skips OnTick entirely, so no time-based work happens while Enable
            /// is false.
            /// </summary>
            public void Tick()
            {
                if (_enable)
                    OnTick();
            }

            protected virtual void OnTick() { }

            public bool IsDead { get { return mIsDead; } }

            /// <summary>
            /// One-way: the shown code never sets the flag back to false.
            /// </summary>
            protected void ReadyToDie()
            {
                mIsDead = true;
            }

            /// <summary>
            /// Sets the level and returns the previous one, so a caller can restore it later.
            /// </summary>
            public virtual int ForceSetLevet(int newLevel)
            {
                int oldLevel = Level;
                Level = newLevel;
                return oldLevel;
            }

            #endregion
        }

    }
}
