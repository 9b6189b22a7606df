/*
 * Spawner variants that create battle units from a SpawnPointData on each tick of the server
 * world, plus helpers for cheat commands. Each spawner compares the world's TickStart with its
 * next wave start time. It then either constructs units through the UnitRepository or
 * re-initialises a dead unit with fresh dynamic data, sets its strategy, records its id in
 * _aliveUnits and raises UnitSpawned. Deaths come back through PushCorpse, which drives revive
 * queues, replacement spawns or timer resets depending on the variant. UpdateStartSpawnDelayTime
 * can move the start only until mIsFirstUnitSpawned is set, and raises SpawnerActivated when it
 * does.
 */
using System;
using System.Collections.Generic;

using Geom2d;

namespace Shared.Battle
{
    public partial class Trusted : Common
    {
        protected abstract partial class UnitSpawner : IUnitSpawner
        {
            /// <summary>
            /// Same-place mode follows the first id in _aliveUnits and reads that unit's current
            /// position. With no unit alive it falls back to where the last unit died, and the grid
            /// arguments are ignored in this mode. Otherwise the base point is the spawn point plus
            /// the preset offset, and only calls with totalCount above 1 spread units out, distance
            /// apart.
            /// </summary>
            protected Vector GetSpawnPosition(UnitPreset unitPreset, bool isSpawnInSomePlace, int totalCount = 0, int currentIndex = 0, float distance = 0)
            {
                if (isSpawnInSomePlace)
                {
                    if (_aliveUnits.Count > 0)
                    {
                        IUnit unit = _serverWorld.UnitRepository.Interfaces.Find(_aliveUnits[0]);
                        return unit.Position;
                    }
                    return _positionDeadLastUnit;
                }
                Vector pos = Data.Position + unitPreset.PositionOffset;
                if (totalCount > 1)
                {
                    // N is the floor of the square root, so units fill rows of N and extra units
                    // add rows. Example: totalCount 5 and distance 1 give N 2, and offsets run
                    // from -N/2 to N/2-1 along x. Index 0 lands at offset (-1,-1), index 3 at
                    // (0,0) and index 4 at (-1,1).
                    int N = (int)System.Math.Sqrt(totalCount);
                    float x = pos.x + distance * (currentIndex % N - N / 2f);
                    float y = pos.y + distance * (currentIndex / N - N / 2f);
                    return new Vector(x, y);
                }
                return pos;
            }
        }

        /// <summary>
        /// Spawns waves in the order of _spawnData: each group's UnitsCount units come one per unit
        /// spawn period, and after the last group the next wave start moves on by the wave period.
        /// Dead units are queued per description id and reused by CreateUnit once their revive time
        /// has passed. The level can rise on a timer up to LevelLimit.
        /// </summary>
        protected class RegularSpawner : UnitSpawner
        {
            /// <summary>
            /// Units of the current group already spawned; reset to 0 when the group is complete.
            /// </summary>
            protected int _spawnedUnitsCount;
            /// <summary>
            /// Index into _spawnData of the group being spawned; wraps to 0 after the last group.
            /// </summary>
            protected int _spawnedUnitIndex;
            protected float _waveSpawnPeriod;
            protected float _unitSpawnPeriod;

            protected List<UnitSpawnData> _spawnData;

            /// <summary>
            /// Time the next single unit of the current wave may spawn; it is only checked once
            /// _nextWaveStartSpawnTime has been reached.
            /// </summary>
            protected Time _nextUnitSpawnTime;

            /// <summary>
            /// Tick time of the next automatic level-up; it advances by LevelupTimeout each time
            /// one fires or a level is forced.
            /// </summary>
            protected Time LastLevelupTime;
            protected bool mNeedLevelup;
            protected readonly int LevelLimit;
            protected readonly DeltaTime LevelupTimeout;
            protected DeltaTime ReviveTimeout;

            /// <summary>
            /// Corpses waiting for reuse, keyed by unit description id; each queue orders its units
            /// by the revive time PushCorpse gives them.
            /// </summary>
            protected Dictionary<int, PriorityQueue<Time, IUnit>> _deadUnits = new Dictionary<int, PriorityQueue<Time, IUnit>>();

            public RegularSpawner(SpawnPointData data, IServerWorld world, bool needLevelup)
                : base(data, world)
            {
                _spawnData = data.SpawnData;
                // _unitSpawnPeriod is assigned first, so the wave period is WaveDelay with the
                // per-unit spacing of the wave taken off it.
                _unitSpawnPeriod = data.SpawnDelay;
                // Example: WaveDelay 30, SpawnDelay 1 and six units in a wave give 25. A wave
                // starting at T spawns its units at T to T+5 while the wave start stays at T, so
                // UpdateTimers then puts the next wave start at T+25.
                _waveSpawnPeriod = data.WaveDelay - _unitSpawnPeriod * (GetUnitsInWaveCount() - 1);
                LevelLimit = data.LevelLimit;
                LevelupTimeout = DeltaTime.FromSeconds(data.LevelupTimeout);
                // Corpses can be reused four seconds after death by default; GlyphSpawner and
                // MonstersSpawner set this to zero.
                ReviveTimeout = DeltaTime.FromMiliseconds(4000);
                
                // Automatic level-up runs only when requested, when there is more than one level
                // to reach and when the timeout is positive.
                mNeedLevelup = needLevelup && LevelLimit > 1 && LevelupTimeout > DeltaTime.Zero;

                // Places the first wave start StartDelay seconds after the current tick and the
                // first level-up one timeout after that.
                InitTimers(world.TickStart, data.StartDelay);
            }

            /// <summary>
            /// A new level is accepted when LevelLimit is 0 or newLevel does not exceed it.
            /// Accepting it also pushes the next automatic level-up back by one timeout, so the
            /// forced level is not raised straight away. A rejected level returns -1 and changes
            /// nothing.
            /// </summary>
            public override int ForceSetLevet(int newLevel)
            {
                if (LevelLimit == 0 || LevelLimit >= newLevel)
                {
                    LastLevelupTime += LevelupTimeout;
                    return base.ForceSetLevet(newLevel);
                }

                return -1;
            }

            protected override void OnTick()
            {
                base.OnTick();

                // At most one level is gained per tick, capped at LevelLimit; if the clock is
                // several timeouts ahead, LastLevelupTime catches up one step per tick.
                if (mNeedLevelup)
                    if (_serverWorld.TickStart >= LastLevelupTime)
                    {
                        Level = Math.Min(LevelLimit, Level + 1);
                        LastLevelupTime += LevelupTimeout;
                    }

                // Nothing spawns before the wave start; within a wave a unit comes only when its
                // own time is reached, and a null _spawnData disables spawning.
                if (_serverWorld.TickStart.CompareTo(_nextWaveStartSpawnTime) >= 0)
                {
                    if (_serverWorld.TickStart.CompareTo(_nextUnitSpawnTime) >= 0 && _spawnData != null)
                    {
                        UnitSpawnData spawnData = _spawnData[_spawnedUnitIndex];
                        // A group with UnitsCount 0 is skipped and the index moves on to the next
                        // group, ending the wave if it was the last one.
                        if (spawnData.UnitsCount == 0)
                        {
                            ++_spawnedUnitIndex;
                            if (_spawnedUnitIndex >= _spawnData.Count)
                            {
                                UpdateTimers(0);
                                _spawnedUnitIndex = 0;
                                _spawnInSomePlace = Data.SpawnAllUnitsInSomePlace;
                            }
                            // Returns without moving _nextUnitSpawnTime, so the next group is
                            // handled on the following tick with no added spacing.
                            return;
                        }
                        
                        // Each pass spawns a single unit with no grid, so all units of a group get
                        // the same position unless same-place mode is on.
                        this.CreateUnit(spawnData.UnitPreset, GetSpawnPosition(spawnData.UnitPreset, _spawnInSomePlace));

                        _spawnedUnitsCount++;
                        // Одна итерация для одной группы юнитов
                        if (_spawnedUnitsCount == spawnData.UnitsCount)
                        {
                            _spawnedUnitsCount = 0;
                            ++_spawnedUnitIndex;
                            if (_spawnedUnitIndex >= _spawnData.Count)
                            {
                                UpdateTimers(0);
                                _spawnedUnitIndex = 0;
                                // Same-place mode from the data applies from the next wave on.
                                _spawnInSomePlace = Data.SpawnAllUnitsInSomePlace;
                                // Returns before the per-unit step below because UpdateTimers has
                                // already set the unit time to the new wave start.
                                return;
                            }
                        }
                        // Reached after every unit except the last of the wave, including the last
                        // unit of a non-final group, so the next group follows after the same
                        // spacing.
                        _nextUnitSpawnTime += DeltaTime.FromSeconds(_unitSpawnPeriod);
                    }
                }
            }

            /// <summary>
            /// Queues the corpse for reuse at TickStart plus ReviveTimeout, drops it from the alive
            /// list and remembers its position for same-place spawns. Always reports true.
            /// </summary>
            public override bool PushCorpse(IUnit unit)
            {
                if (!_deadUnits.ContainsKey(unit.DescriptionId))
                    _deadUnits.Add(unit.DescriptionId, new PriorityQueue<Time, IUnit>());

                _deadUnits[unit.DescriptionId].Enqueue(_serverWorld.TickStart + ReviveTimeout, unit);

                _positionDeadLastUnit = unit.Position;
                _aliveUnits.Remove(unit.Id);

                _positionDeadLastUnit = unit.Position;

                return true;
            }

            /// <summary>
            /// Reschedules a queued corpse to an absolute time. Returns false when there is no
            /// queue for its description or the unit is not in it; otherwise returns whatever the
            /// queue update reports.
            /// </summary>
            public override bool UpdateReviveTime(IUnit unit, Time time)
            {
                PriorityQueue<Time, IUnit> queue = null;
                if (_deadUnits.TryGetValue(unit.DescriptionId, out queue))
                {
                    int dataIndex = queue.FindData(unit);
                    if (dataIndex >= 0)
                        return queue.UpdateKeyAtIndex(dataIndex, time);
                }
                return false;
            }

            /// <summary>
            /// The delay is the target time minus now in seconds, so the new wave start equals
            /// time, and InitTimers also restarts the level-up clock from it. A time in the past
            /// gives a negative delay and an immediate start. In this class CreateUnit sets
            /// mIsFirstUnitSpawned only for a Minion-class unit.
            /// </summary>
            public override bool UpdateStartSpawnDelayTime(Time time)
            {
                if (mIsFirstUnitSpawned)
                {
                    return false;
                }

                InitTimers(_serverWorld.TickStart, (float)(time.Seconds - _serverWorld.TickStart.Seconds));

                if (SpawnerActivated != null)
                {
                    SpawnerActivated(this);
                }

                return true;
            }

            /// <summary>
            /// Sets the wave start, the unit time and the next level-up together; the unit time
            /// equals the wave start, so the first unit spawns as soon as the wave begins.
            /// </summary>
            protected virtual void InitTimers(Time time, float delaySeconds)
            {
                _nextWaveStartSpawnTime = time + DeltaTime.FromSeconds(delaySeconds);

                _nextUnitSpawnTime = _nextWaveStartSpawnTime;

                LastLevelupTime = _nextWaveStartSpawnTime + LevelupTimeout;
            }

            /// <summary>
            /// Advances the wave start from its previous value rather than from now, so wave starts
            /// keep a fixed cadence even when ticks arrive late. delay adds extra seconds on top of
            /// the wave period.
            /// </summary>
            protected virtual void UpdateTimers(float delay = 0)
            {
                _nextWaveStartSpawnTime += DeltaTime.FromSeconds(_waveSpawnPeriod + delay);
                _nextUnitSpawnTime = _nextWaveStartSpawnTime;
            }

            /// <summary>
            /// Reuses the top corpse of the same description when its revive time is strictly
            /// earlier than the current tick, re-initialising it at the new position with the
            /// current Level. Otherwise it constructs a new unit with a role built from TeamId and
            /// 0, skin 0, no runes and -1 for summoner power. A missing preset or description logs
            /// an error and spawns nothing.
            /// </summary>
            protected virtual void CreateUnit(UnitPreset preset, Vector position)
            {
                if (preset == null)
                {
                    Log.e("Can't create unit, preset is null");
                    return;
                }
                UnitDescription ud = _serverWorld.Descriptions.GetUnitDescription(preset.UnitDescriptionID);
                if (ud == null)
                {
                    Log.e("Can't create unit, unitDescription is null for descId " + preset.UnitDescriptionID);
                    return;
                }

                IUnitImpl unit = null;
                // ViewAngle is given in degrees and converted to radians, so 90 becomes about
                // 1.571.
                float viewAngle = (float)System.Math.PI * preset.ViewAngle / 180f;

                PriorityQueue<Time, IUnit> dpqueue;
                _deadUnits.TryGetValue(preset.UnitDescriptionID, out dpqueue);
                if (dpqueue != null && dpqueue.Count > 0 && dpqueue.TopKey() < _serverWorld.TickStart)
                {
                    IUnit tmpunit = dpqueue.Dequeue();
                    unit = _serverWorld.FindUnit(tmpunit.Id);
                    UnitDataDynamic unitDD = new UnitDataDynamic(position, new Rotation(viewAngle), ud, ud, Level, preset.Tag);
                    unit.OnConstructInit(unitDD);
                }
                else
                {
                    NewUnitDataProvider unitDataProvider = new NewUnitDataProvider(preset.StrategyType,
                        preset.StrategyTemplateId, position, viewAngle, ud, 0, new BattleTopology.PlayerRole(TeamId, 0), Level, preset.Tag, null, -1);

                    unit = _serverWorld.UnitRepository.Construct(unitDataProvider.UnitSData, unitDataProvider.UnitDData, this, null);
                }
                // Reused and newly built units both get the preset's strategy set here.
                _serverWorld.SetStrategy(preset.StrategyType, preset.StrategyTemplateId, null, unit.Role, unit);
                
                _aliveUnits.Add(unit.Id);

                if (UnitSpawned != null)
                    UnitSpawned(this, unit);

                // The first Minion-class unit from this spawner locks the start time and raises
                // StartSpawnMinionsEvent once; other unit classes leave the flag alone.
                if (!mIsFirstUnitSpawned && ud.ClassType == UnitClassType.Minion)
                {
                    mIsFirstUnitSpawned = true;
                    _serverWorld.EventManager.Rise<Events.StartSpawnMinionsEvent>(new Events.StartSpawnMinionsEvent());
                }
            }

            /// <summary>
            /// Total units in one wave, summed over all groups; the constructor uses it to derive
            /// the wave period.
            /// </summary>
            protected virtual int GetUnitsInWaveCount()
            {
                int count = 0;
                for (int i = 0; i < Data.SpawnData.Count; i++)
                    count += Data.SpawnData[i].UnitsCount;
                return count;
            }
        }

        /// <summary>
        /// Spawns a player's selected heroes once at the start time. After that it revives each
        /// dead hero by re-initialising the same unit when its revive time comes due, a time
        /// computed from game time and team progress. Presets are copied from the spawn data and
        /// rebound to hero description ids at startup, so revivals can find them.
        /// </summary>
        protected class HeroSpawner : UnitSpawner
        {
            /// <summary>
            /// Dead heroes ordered by absolute revive time.
            /// </summary>
            private PriorityQueue<Time, IUnit> mDeadUnits = new PriorityQueue<Time, IUnit>();
            
            private BattleTopology.PlayerRole mRole;

            private PlayerData mPlayerData;

            private List<UnitPreset> mUnitPresets;

            private RespawnCoefficients mRespawnCoefficients;

            private readonly ITrustedWorldController mWorld;

            public HeroSpawner(SpawnPointData data, RespawnCoefficients respawnCoefficients, ITrustedWorldController world, BattleTopology.PlayerRole role, PlayerData playerData)
                : base(data, world)
            {
                mWorld = world;
                mPlayerData = playerData;
                mRole = role;
                mRespawnCoefficients = respawnCoefficients;
                // The start is StartDelay seconds after the tick at construction.
                _nextWaveStartSpawnTime = Time.FromSeconds(mWorld.TickStart.Seconds + data.StartDelay);
                // A mismatch is only logged; construction continues.
                if (this.Data.SpawnData.Count < playerData.Heroes.Count)
                {
                    Log.e("SpawnData must have same size then selected hero data!");
                }

                // Holds the same preset objects as Data.SpawnData. UnitPreset is a class, since
                // SpawnStartup assigns a member through the list indexer, so changes made there
                // show in both.
                mUnitPresets = new List<UnitPreset>();
                foreach (var item in Data.SpawnData)
                    mUnitPresets.Add(item.UnitPreset);
            }

            /// <summary>
            /// Once the heroes have spawned the start cannot move; before that the start becomes
            /// exactly time.
            /// </summary>
            public override bool UpdateStartSpawnDelayTime(Time time)
            {
                if (mIsFirstUnitSpawned)
                {
                    return false;
                }

                _nextWaveStartSpawnTime = time;

                if (SpawnerActivated != null)
                {
                    SpawnerActivated(this);
                }

                return true;
            }

            /// <summary>
            /// Constructs a hero, applies the preset's strategy with the player's AI configuration,
            /// marks the spawner as started and records the unit as alive. UnitSpawned is raised
            /// before the id goes into _aliveUnits.
            /// </summary>
            public IUnitImpl SpawnNew(IUnitDataProviderStatic staticProvider, UnitDataDynamic dynamicData,
                UnitPreset UnitPreset, AiConfiguration aiConfig)
            {
                IUnitImpl unit = mWorld.UnitRepository.Construct(staticProvider, dynamicData, this);
                mWorld.SetStrategy(UnitPreset.StrategyType, UnitPreset.StrategyTemplateId, aiConfig, unit.Role, unit);

                mIsFirstUnitSpawned = true;

                if (UnitSpawned != null)
                    UnitSpawned(this, unit);

                _aliveUnits.Add(unit.Id);

                return unit;
            }

            protected override void OnTick()
            {
                base.OnTick();

                // Startup runs at most once, because SpawnNew sets mIsFirstUnitSpawned.
                if (!mIsFirstUnitSpawned && mWorld.TickStart.CompareTo(_nextWaveStartSpawnTime) >= 0)
                {
                    SpawnStartup();
                }

                Time now = mWorld.TickStart;
                // Revives every hero whose time is at or before now within the same tick. Each
                // hero comes back by re-initialising the existing unit, found by id, rather than
                // by building a new one.
                while (mDeadUnits.Count > 0 && mDeadUnits.TopKey() <= now)
                {
                    IUnit deadUnit = mDeadUnits.Dequeue();
                    mWorld.RespawnTimes.OnUnitRespawned(deadUnit.Id);
                    IUnitImpl unit = mWorld.FindUnit(deadUnit.Id);
                    UnitDescription ud = mWorld.Descriptions.GetUnitDescription(deadUnit.DescriptionId);
                    // GetPresetForID falls back to the first preset when no preset has this
                    // description id.
                    UnitPreset preset = GetPresetForID(deadUnit.DescriptionId);
                    float viewAngle = (float)System.Math.PI * preset.ViewAngle / 180f;
                    // In same-place mode the hero appears at the first alive unit of this spawner,
                    // or where the last one died.
                    Vector pos = GetSpawnPosition(preset, _spawnInSomePlace);
                    UnitDataDynamic unitDD = new UnitDataDynamic(pos, new Rotation(viewAngle), ud, ud, Level, preset.Tag);
                    unit.OnConstructInit(unitDD);

                    if (UnitSpawned != null)
                    {
                        UnitSpawned(this, unit);
                    }

                    mIsFirstUnitSpawned = true;
                    _aliveUnits.Add(unit.Id);
                }
            }

            /// <summary>
            /// Spawns one hero per PlayerData entry, taking its position from the spawn entry of
            /// the same index and rebinding preset i to the hero's description id. Skin, runes and
            /// summoner power come from the hero, and the role is this player's. Each hero is
            /// registered with the client database and gets a statistics record. An empty hero list
            /// logs and spawns nothing.
            /// </summary>
            private void SpawnStartup()
            {
                int unitsCount = mPlayerData.Heroes.Count;
                if (unitsCount <= 0)
                {
                    Log.e("HeroSpawner.SpawnStartup: units in count == 0 ");
                    return;
                }

                int SpawnCount = 0;
                for (int i = 0; i < unitsCount; i++)
                {
                    PlayerHero hero = mPlayerData.Heroes[i];
                    short skinID = mPlayerData.Heroes[i].SkinId;
                    Vector pos = GetSpawnPosition(Data.SpawnData[SpawnCount].UnitPreset, _spawnInSomePlace);
                    UnitDescription ud = mWorld.Descriptions.GetUnitDescription(hero.HeroId);
                    // Rebinding here lets GetPresetForID find this preset when the hero later
                    // revives.
                    mUnitPresets[i].UnitDescriptionID = hero.HeroId;
                    float viewAngle = (float)System.Math.PI * mUnitPresets[i].ViewAngle / 180f;
                    NewUnitDataProvider unitDataProvider = new NewUnitDataProvider(
                        mUnitPresets[i].StrategyType,
                        mUnitPresets[i].StrategyTemplateId,
                        pos,
                        viewAngle,
                        ud,
                        skinID,
                        mRole,
                        Level,
                        mUnitPresets[i].Tag,
                        hero.Runes,
                        hero.SummonersPowerId);

                    IUnitImpl unit = SpawnNew(unitDataProvider.UnitSData, unitDataProvider.UnitDData, mUnitPresets[i], hero.AiConfig);
                    mWorld.ClientDB.RegistrateHero(unit);
                    mWorld.StatSummary.ConstructHeroStatictics(unit.Role, unit.Id, unit.DescriptionId, hero.SummonersPowerId, mPlayerData.Name, mPlayerData.GroupId, mPlayerData.FacebookId, mPlayerData.FacebookEmail);
                    SpawnCount++;
                }

                // Positions above used the flag as it was before startup; same-place mode from the
                // data applies to revivals.
                _spawnInSomePlace = Data.SpawnAllUnitsInSomePlace;
            }

            public override bool PushCorpse(IUnit unit)
            {
                // The revive delay depends on the current game time and on the progress of the
                // dead unit's team; the absolute time is both queued and reported to RespawnTimes.
                DeltaTime reviveTime = calculateReviveTime(mWorld.TickStart, mWorld.StatSummary.GetSummaryTeam(unit.Role).TeamProgress);
                mDeadUnits.Enqueue(mWorld.TickStart + reviveTime, unit);
                mWorld.RespawnTimes.OnUnitWillRespawn(unit.Id, mWorld.TickStart + reviveTime);

                _positionDeadLastUnit = unit.Position;
                _aliveUnits.Remove(unit.Id);

                _positionDeadLastUnit = unit.Position;

                return true;
            }

            /// <summary>
            /// Returns true whenever the unit is queued, whatever the key update reports.
            /// </summary>
            public override bool UpdateReviveTime(IUnit unit, Time time)
            {
                int dataIndex = mDeadUnits.FindData(unit);
                if (dataIndex >= 0)
                {
                    mDeadUnits.UpdateKeyAtIndex(dataIndex, time);
                } else
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Calculate units revive time
            /// </summary>
            /// <param name="currentTime">current time</param>
            /// <param name="teamExp">team experience</param>
            /// <returns>revive time</returns>
            private DeltaTime calculateReviveTime(Time currentTime, int teamExp)
            {
                // Four cases apply in priority order: a flag uses the fixed WaveDelay, and before
                // MidGameStartTime the time is linear in team progress. After mid game, with
                // progress under 100, that base grows in proportion to time past mid game;
                // otherwise the time is linear in game time. Example: coefficient 10, primary 5
                // and progress 50 give 10 s early. At 900 s, with mid game 600 and base
                // coefficient 300, that base gives 10 + 10/300*300 = 20 s.
                DeltaTime rtCalculated;
                float currentTimeInS = (float)currentTime.Seconds;
                if (Data.UseWaveDelayRespawnTime)
                {
                    rtCalculated = DeltaTime.FromSeconds(Data.WaveDelay);
                }
                else if (currentTimeInS < mRespawnCoefficients.MidGameStartTime)
                {
                    // Progress is divided by 100 as a float, so 50 contributes half the
                    // coefficient.
                    float rtc = mRespawnCoefficients.TeamProgressCoefficient * (teamExp / 100f)
                            + mRespawnCoefficients.PrimaryRespawnTime;
                    rtCalculated = DeltaTime.FromSeconds(rtc);
                }
                else if (teamExp < 100)
                {
                    float rtcb = mRespawnCoefficients.TeamProgressCoefficient * (teamExp / 100f)
                            + mRespawnCoefficients.PrimaryRespawnTime;
                    rtCalculated = DeltaTime.FromSeconds(rtcb + rtcb / mRespawnCoefficients.BaseRespawnTimeCoefficient * (currentTime.Seconds - mRespawnCoefficients.MidGameStartTime));
                }
                else
                {
                    rtCalculated = DeltaTime.FromSeconds(mRespawnCoefficients.CMCoefficient * currentTime.Seconds + mRespawnCoefficients.EndingRespawnTime);
                }

                return rtCalculated;
            }

            /// <summary>
            /// Linear search by description id, falling back to the first preset.
            /// </summary>
            private UnitPreset GetPresetForID(int id)
            {
                foreach (UnitPreset p in mUnitPresets)
                {
                    if (p.UnitDescriptionID == id)
                    {
                        return p;
                    }
                }
                return mUnitPresets[0];
            }
        }

        /// <summary>
        /// Spawns every unit of every group once, laid out in a grid, and replaces each unit at the
        /// moment it dies. Per-group slots hold the current unit ids, so a replacement takes the
        /// dead unit's place.
        /// </summary>
        protected class TmpSpawner : UnitSpawner
        {
            /// <summary>
            /// One entry per spawn group: the key is the group index and the value holds the ids of
            /// that group's current units, one slot per UnitsCount.
            /// </summary>
            private KeyValuePair<int, ID<IEntity>[]>[] spawnedUnits;

            private int totalUnitCount;

            public TmpSpawner(SpawnPointData data, IServerWorld world)
                : base(data, world)
            {
                spawnedUnits = new KeyValuePair<int, ID<IEntity>[]>[this.Data.SpawnData.Count];
                for (int i = 0; i < this.Data.SpawnData.Count; i++)
                {
                    spawnedUnits[i] = new KeyValuePair<int, ID<IEntity>[]>(i, new ID<IEntity>[this.Data.SpawnData[i].UnitsCount]);
                }

                for (int i = 0; i < this.Data.SpawnData.Count; i++)
                {
                    totalUnitCount += Data.SpawnData[i].UnitsCount;
                }

                // The start is StartDelay seconds from time zero, not from the current tick.
                _nextWaveStartSpawnTime = Time.FromSeconds(data.StartDelay);
            }

            protected override void OnTick()
            {
                base.OnTick();

                // Runs once: after the first unit the flag is set, and before the start time
                // nothing happens.
                if (mIsFirstUnitSpawned || _nextWaveStartSpawnTime.CompareTo(_serverWorld.TickStart) > 0) return;

                if (totalUnitCount <= 0)
                {
                    Log.e("TmpSpawner Tick: units in count == 0 ");
                    return;
                }

                // Running index across all groups, so the grid covers the whole wave with spacing
                // 1 rather than restarting for each group.
                int distance = 0;
                for (int i = 0; i < this.Data.SpawnData.Count; i++)
                {
                    for (int j = 0; j < this.Data.SpawnData[i].UnitsCount; j++)
                    {
                        Vector pos = GetSpawnPosition(Data.SpawnData[i].UnitPreset, _spawnInSomePlace, totalUnitCount, distance++, 1f);
                        IUnitImpl unit = this.SpawnUnit(Data.SpawnData[i].UnitPreset, pos);
                        spawnedUnits[i].Value[j] = unit.Id;

                        mIsFirstUnitSpawned = true;

                        if (UnitSpawned != null)
                            UnitSpawned(this, unit);

                        _aliveUnits.Add(unit.Id);
                    }
                }

                _spawnInSomePlace = Data.SpawnAllUnitsInSomePlace;
            }

            /// <summary>
            /// Finds the dead unit's slot and spawns a replacement into it right away.
            /// mIsFirstUnitSpawned is true for any slotted unit and is passed as the same-place
            /// flag, so the replacement appears at the first alive unit. With none alive it appears
            /// where this unit died, since that unit was just removed. Reports false in every case.
            /// </summary>
            public override bool PushCorpse(IUnit unit)
            {
                _aliveUnits.Remove(unit.Id);

                _positionDeadLastUnit = unit.Position;

                int index = 0;
                for (int i = 0; i < spawnedUnits.Length; i++)
                {
                    for (int j = 0; j < spawnedUnits[i].Value.Length; j++)
                    {
                        if (spawnedUnits[i].Value[j] == unit.Id)
                        {
                            Vector pos = GetSpawnPosition(Data.SpawnData[i].UnitPreset, mIsFirstUnitSpawned, totalUnitCount, index++, 1f);

                            IUnitImpl unitSpawned = this.SpawnUnit(Data.SpawnData[i].UnitPreset, pos);

                            spawnedUnits[i].Value[j] = unitSpawned.Id;

                            if (UnitSpawned != null)
                                UnitSpawned(this, unitSpawned);

                            _aliveUnits.Add(unitSpawned.Id);

                            return false;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Replacement is immediate, so there is no revive time to change.
            /// </summary>
            public override bool UpdateReviveTime(IUnit unit, Time time)
            {
                return false;
            }

            public override bool UpdateStartSpawnDelayTime(Time time)
            {
                if (mIsFirstUnitSpawned)
                {
                    return false;
                }

                _nextWaveStartSpawnTime = time;

                if (SpawnerActivated != null)
                {
                    SpawnerActivated(this);
                }

                return true;
            }

            /// <summary>
            /// Builds a unit for this spawner's team with skin 0, no runes and -1 summoner power,
            /// applies its strategy and marks the spawner as started.
            /// </summary>
            private IUnitImpl SpawnUnit(UnitPreset preset, Vector position)
            {
                UnitDescription ud = _serverWorld.Descriptions.GetUnitDescription(preset.UnitDescriptionID);
                float viewAngle = (float)Math.PI * preset.ViewAngle / 180f;

                NewUnitDataProvider unitDataProvider = new NewUnitDataProvider(preset.StrategyType,
                    preset.StrategyTemplateId, position, viewAngle, ud, 0, new BattleTopology.PlayerRole(TeamId, 0), Level, preset.Tag, null, -1);

                IUnitImpl unit = _serverWorld.UnitRepository.Construct(unitDataProvider.UnitSData, unitDataProvider.UnitDData, this);
                
                _serverWorld.SetStrategy(unitDataProvider.StrategyType, unitDataProvider.StrategyTemplateId, null, unitDataProvider.Role, unit);
                
                mIsFirstUnitSpawned = true;

                return unit;
            }
        }

        /// <summary>
        /// Spawns one unit from a randomly chosen group and then waits. After spawning, the next
        /// wave is pushed far out, and a death resets it to one wave period from that moment.
        /// Corpses are reused with no revive delay.
        /// </summary>
        protected class GlyphSpawner : RegularSpawner
        {
            public GlyphSpawner(SpawnPointData data, IServerWorld world)
                : base(data, world, false)
            {
                ReviveTimeout = DeltaTime.FromMiliseconds(0);
            }

            /// <summary>
            /// Does not call base.OnTick, so neither the RegularSpawner wave logic nor the
            /// UnitSpawner tick step runs here. Passing false to the base constructor leaves
            /// mNeedLevelup false, so the level block below is skipped unless that field changes.
            /// </summary>
            protected override void OnTick()
            {
                if (mNeedLevelup)
                {
                    if (_serverWorld.TickStart >= LastLevelupTime)
                    {
                        Level = Math.Min(LevelLimit, Level + 1);
                        LastLevelupTime += LevelupTimeout;
                    }
                }

                if (_serverWorld.TickStart.CompareTo(_nextWaveStartSpawnTime) >= 0)
                {
                    // Random group index; the group's UnitsCount is not used here.
                    int unitIndex = _serverWorld.Random.Next(0, _spawnData.Count);
                    CreateUnit(_spawnData[unitIndex].UnitPreset, GetSpawnPosition(_spawnData[unitIndex].UnitPreset, _spawnInSomePlace));
                    // Parks the next spawn 99999 seconds plus one wave period from now; PushCorpse
                    // brings it back.
                    UpdateTimers(99999);
                }

                _spawnInSomePlace = Data.SpawnAllUnitsInSomePlace;
            }

            /// <summary>
            /// After the base queues the corpse, the next spawn is set one wave period after this
            /// death.
            /// </summary>
            public override bool PushCorpse(IUnit unit)
            {
                bool ret = base.PushCorpse(unit);
                UpdateTimers(0);
                return ret;
            }

            /// <summary>
            /// Counts from the current tick, not from the previous wave start as RegularSpawner
            /// does.
            /// </summary>
            protected override void UpdateTimers(float delay = 0)
            {
                _nextWaveStartSpawnTime = _serverWorld.TickStart;
                _nextWaveStartSpawnTime += DeltaTime.FromSeconds(_waveSpawnPeriod + delay);
                _nextUnitSpawnTime = _nextWaveStartSpawnTime;
            }
        }

        /// <summary>
        /// Spawns one unit per group entry, one per tick once the wave start is reached, then parks
        /// its timer until all of them have died. The next wave follows one wave period after the
        /// last death. Levels rise automatically when the data allows it.
        /// </summary>
        protected class MonstersSpawner : RegularSpawner
        {
            /// <summary>
            /// Camp units spawned and not yet dead; it also indexes the next group to spawn.
            /// </summary>
            private int aliveUnits;

            public MonstersSpawner(SpawnPointData data, IServerWorld world)
                : base(data, world, true)
            {
                _spawnInSomePlace = Data.SpawnAllUnitsInSomePlace;
                ReviveTimeout = DeltaTime.FromMiliseconds(0);
            }

            protected override void OnTick()
            {
                if (mNeedLevelup)
                {
                    if (_serverWorld.TickStart >= LastLevelupTime)
                    {
                        Level = Math.Min(LevelLimit, Level + 1);
                        LastLevelupTime += LevelupTimeout;
                    }
                }

                if (_serverWorld.TickStart.CompareTo(_nextWaveStartSpawnTime) >= 0)
                {
                    // Example: with three groups, indexes 0, 1 and 2 spawn on three successive
                    // ticks and the fourth tick parks the timer. The UnitsCount of each group is
                    // not used.
                    if (aliveUnits < _spawnData.Count)
                    {
                        CreateUnit(_spawnData[aliveUnits].UnitPreset, GetSpawnPosition(_spawnData[aliveUnits].UnitPreset, _spawnInSomePlace));
                        aliveUnits++;
                    }
                    else
                    {
                        // Pushes the next wave far ahead so these checks stay idle while the camp
                        // is alive.
                        UpdateTimers(99999);
                    }
                }
            }

            public override bool PushCorpse(IUnit unit)
            {
                bool ret = base.PushCorpse(unit);
                // The next wave is scheduled, one wave period from now, only when the count
                // reaches zero; losses after parking leave the timer parked.
                --aliveUnits;
                if (aliveUnits == 0)
                {
                    UpdateTimers(0);
                }

                return ret;
            }

            /// <summary>
            /// Counts from the current tick, so the pause starts at the last death.
            /// </summary>
            protected override void UpdateTimers(float delay = 0)
            {
                _nextWaveStartSpawnTime = _serverWorld.TickStart;
                _nextWaveStartSpawnTime += DeltaTime.FromSeconds(_waveSpawnPeriod + delay);
                _nextUnitSpawnTime = _nextWaveStartSpawnTime;
            }
        }

        /// <summary>
        /// Spawns one unit per spawn entry once the start time and any respawn time are reached, at
        /// the spawn point plus the preset offset. A spawn point listed as dependent in the spawn
        /// point graph gets invulnerable units. When a unit from its master spawn point dies, that
        /// invulnerability is cleared on every unit of the dependent spawn point.
        /// </summary>
        protected class SingleUnitSpawner : UnitSpawner
        {
            private SpawnPointsGraph mSpawnPointGraph;

            private IUnit mLastSpawnedUnit;

            /// <summary>
            /// Earliest tick for spawning; Time.Zero means no wait, and OnTick resets it to that
            /// after spawning.
            /// </summary>
            private Time mRespawnTime = Time.Zero;

            public SingleUnitSpawner(SpawnPointData data, IServerWorld world, SpawnPointsGraph spawnPointGraph)
                : base(data, world)
            {
                mSpawnPointGraph = spawnPointGraph;
                this._nextWaveStartSpawnTime = Time.FromSeconds(data.StartDelay);
            }

            protected override void OnTick()
            {
                base.OnTick();

                // Spawning happens only while mIsFirstUnitSpawned is unset; the loop below sets
                // it.
                if (mIsFirstUnitSpawned)
                {
                    return;
                }

                if (_serverWorld.TickStart.CompareTo(_nextWaveStartSpawnTime) < 0)
                {
                    return;
                }
                if (_serverWorld.TickStart < mRespawnTime)
                {
                    return;
                }

                mRespawnTime = Time.Zero;

                for (int i = 0; i < this.Data.SpawnData.Count; i++)
                {
                    UnitDescription ud = _serverWorld.Descriptions.GetUnitDescription(this.Data.SpawnData[i].UnitPreset.UnitDescriptionID);
                    UnitPreset preset = this.Data.SpawnData[i].UnitPreset;
                    float viewAngle = (float)System.Math.PI * preset.ViewAngle / 180f;

                    // Same-place mode is bypassed here, so the position is always the spawn point
                    // plus the preset offset.
                    NewUnitDataProvider unitDataProvider = new NewUnitDataProvider(preset.StrategyType,
                        preset.StrategyTemplateId, GetSpawnPosition(preset, false), viewAngle, ud, 0, new BattleTopology.PlayerRole(TeamId, 0), Level, preset.Tag, null, -1);

                    IUnitImpl unit = _serverWorld.UnitRepository.Construct(unitDataProvider.UnitSData, unitDataProvider.UnitDData, this);
                    
                    _serverWorld.SetStrategy(unitDataProvider.StrategyType, unitDataProvider.StrategyTemplateId, null, unitDataProvider.Role, unit);

                    mIsFirstUnitSpawned = true;

                    // A spawn point that is the dependent end of any graph edge gets invulnerable
                    // units until its master's unit dies.
                    if (isDependent())
                    {
                        SetupInvulnerable(unit);
                    }

                    // Only the last unit built in this loop is kept for UpdateReviveTime.
                    mLastSpawnedUnit = unit;

                    if (UnitSpawned != null)
                        UnitSpawned(this, unit);
                }

                _spawnInSomePlace = Data.SpawnAllUnitsInSomePlace;
            }

            /// <summary>
            /// Death only releases dependents; it reports true and schedules nothing.
            /// </summary>
            public override bool PushCorpse(IUnit unit)
            {
                ReleaseAllDependencies();
                return true;
            }

            /// <summary>
            /// For every graph edge whose master is this spawner, clears invulnerability on the
            /// units of the dependent spawn point; with no graph it does nothing.
            /// </summary>
            private void ReleaseAllDependencies()
            {
                if (mSpawnPointGraph == null)
                {
                    return;
                }
                for (int i = 0; i < mSpawnPointGraph.Graph.Length; ++i)
                {
                    if (Id == mSpawnPointGraph.Graph[i].Master)
                    {
                        RemoveInvulnerable(mSpawnPointGraph.Graph[i].SpawnPoint);
                    }
                }

            }

            /// <summary>
            /// Scans every unit in the repository and matches each one by its spawner's id.
            /// </summary>
            private void RemoveInvulnerable(ID<SpawnPointData> SpawnPoint)
            {
                var allUnits = _serverWorld.UnitRepository.All;
                int count = allUnits.Count;
                for (int i = 0; i < count; ++i)
                {
                    var unit = allUnits[i];
                    if (SpawnPoint == unit.Spawner.Id)
                    {
                        RemoveInvulnerable(unit);
                    }
                }
            }

            private void RemoveInvulnerable(IUnitImpl unit)
            {
                unit.MarkInvulnerable(false);
            }

            private void SetupInvulnerable(IUnitImpl unit)
            {
                unit.MarkInvulnerable(true);
            }

            /// <summary>
            /// True when this spawner's id is the dependent end of any edge.
            /// </summary>
            private bool isDependent()
            {
                if (mSpawnPointGraph == null)
                {
                    return false;
                }
                for (int i = 0; i < mSpawnPointGraph.Graph.Length; ++i)
                {
                    if (Id == mSpawnPointGraph.Graph[i].SpawnPoint)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Matches only the most recently spawned unit; on a match it forgets that unit and
            /// stores time as the gate OnTick checks before spawning.
            /// </summary>
            public override bool UpdateReviveTime(IUnit unit, Time time)
            {
                if (unit.Id == mLastSpawnedUnit.Id)
                {
                    mLastSpawnedUnit = null;
                    mRespawnTime = time;
                    return true;
                }
                return false;
            }

            public override bool UpdateStartSpawnDelayTime(Time time)
            {
                if (mIsFirstUnitSpawned)
                {
                    return false;
                }

                _nextWaveStartSpawnTime = time;

                if (SpawnerActivated != null)
                {
                    SpawnerActivated(this);
                }

                return true;
            }
        }

        /// <summary>
        /// Spawner without spawn point data that creates a single untargetable unit on its first
        /// tick. The unit sits at the origin with the NOP strategy, a role with team 3, level 0 and
        /// tag Supervisor. This spawner never revives anything, has an invalid id, never reports
        /// dead and ignores attempts to disable it.
        /// </summary>
        protected class SupervisorSpawner : IUnitSpawner
        {
            private UnitDescription mUnitDescription;
            private IServerWorld mWorld;
            private bool bFirstTick = true;

            public SupervisorSpawner(IServerWorld serverWorld, UnitDescription unitDescription)
            {
                this.mUnitDescription = unitDescription;
                this.mWorld = serverWorld;
            }

            public ID<SpawnPointData> Id
            {
                get { return ID<SpawnPointData>.Invalid; }
            }

            public Action<IUnitSpawner, IUnitImpl> UnitSpawned
            {
                get;
                set;
            }

            public Action<IUnitSpawner> SpawnerActivated
            {
                get;
                set;
            }

            public bool IsDead
            {
                get { return false; }
            }

            public void Tick()
            {
                // bFirstTick makes every later Tick do nothing.
                if (!bFirstTick) return;

                bFirstTick = false;

                NewUnitDataProvider unitDataProvider = new NewUnitDataProvider(StrategyType.NOP, 0, Vector.Zero, 0, mUnitDescription, 0,
                    new BattleTopology.PlayerRole(3, 0), 0, "Supervisor", null, -1);

                IUnitImpl unit = mWorld.UnitRepository.Construct(unitDataProvider.UnitSData, unitDataProvider.UnitDData, this);

                mWorld.SetStrategy(unitDataProvider.StrategyType, unitDataProvider.StrategyTemplateId, null, unitDataProvider.Role, unit);

                // The untargetable impact goes on right after construction.
                unit.LogicSet.TryApplyImpact(
                    UntargetableImpact.Construct(unit.UnitId, unit)
                );

                if (UnitSpawned != null)
                    UnitSpawned(this, unit);
            }

            public bool PushCorpse(IUnit unit)
            {
                return false;
            }

            public bool UpdateReviveTime(IUnit unit, Time time)
            {
                return false;
            }

            public bool UpdateStartSpawnDelayTime(Time time)
            {
                return false;
            }

            /// <summary>
            /// Always enabled; assignments are ignored.
            /// </summary>
            public bool Enable
            {
                get { return true; }
                set { }
            }
        }
        /// <summary>
        /// Base for cheat factories that turn a parsed CheatCommand and its arguments into a cheat
        /// code bound to the world.
        /// </summary>
        protected abstract class AbstractCheatConstructor
        {
            public abstract AbstractCheatCode Construct(CheatCommand command, string[] cheatArgs, ITrustedWorldController world);

            /// <summary>
            /// Reads the team selector from cheatArgs[2], so at least three arguments are needed.
            /// self gives the caller's team. enemy gives the team of the first enumerated role that
            /// is an enemy of the caller, skipping the environment role. Any other word, or no
            /// enemy found, gives -1.
            /// </summary>
            protected int GetTeamId(CheatCommand command, string[] cheatArgs, IServerWorld world)
            {
                switch (cheatArgs[2].Trim())
                {
                    case "self":
                        return command.SourcePlayerRole.TeamId;

                    case "enemy":
                        foreach (var role in world.Topology.Enumerate())
                        {
                            if (world.Topology.GetEnviromentRole() == role) continue;
                            if (world.Topology.IsEnemy(command.SourcePlayerRole, role))
                            {
                                return role.TeamId;
                            }
                        }
                        break;
                    default:
                        break;
                }

                return -1;
            }
        }
        protected abstract partial class AbstractCheatCode
        {
            /// <summary>
            /// State shared by cheat codes: the command, the world it acts on and the id of the
            /// entity it targets.
            /// </summary>
            protected CheatCommand mData;
            protected ITrustedWorldController mWorld;
            protected ID<IEntity> mAffectedEntityId;

            public AbstractCheatCode(CheatCommand data, ITrustedWorldController world, ID<IEntity> target)
            {
                this.mData = data;
                this.mWorld = world;
                this.mAffectedEntityId = target;
            }

            /// <summary>
            /// Kills every unit the enumerator still yields and passes respawn on to KillMe. It
            /// raises one KillingEvent per unit with the command's CasterId, -1 and null. The
            /// enumerator is consumed and not reset.
            /// </summary>
            protected void kill(IEnumerator<IUnitImpl> enumerator, bool respawn = false)
            {
                while (enumerator.MoveNext())
                {
                    var unit = enumerator.Current;
                    unit.KillMe(respawn);
                    this.mWorld.EventManager.Rise<Events.KillingEvent>(new Events.KillingEvent(
                      unit.Id,
                      this.mData.CasterId,
                      -1,
                      null
                  ));
                }
            }
        }
    }
}
