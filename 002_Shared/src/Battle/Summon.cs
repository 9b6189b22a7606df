/*
 * Summons a unit when the impact is applied. Apply reads the spawn position from a trajectory
 * provider and picks a facing angle from the configured view direction. It hands both to a new
 * ImpactSpawner, which is registered with the world and ticked once straight away. The spawner
 * creates the summoned unit and tracks it by id. After the unit dies or a revive time is set, the
 * spawner ends itself and destroys the unit once that deadline passes.
 */
using System;
using System.Runtime.InteropServices;

namespace Shared.Battle
{
	public partial class Trusted
	{
		protected partial class Impacts
		{
			[Guid("456086FA-9F1A-4D63-8E95-6FB4244E7933")]
			public class Summon : InstantaneousImpact
			{
				private const float ViewOnCameraAngle = 4.712388f;

				private readonly ITrajectoryProvider mSpawnTrajectory;
				private readonly ISummonSData mSpawnData;
				private readonly DeltaTime mTimeToLife;
				/// <summary>
				/// The world and caster used for spawning come from this context.
				/// </summary>
				private readonly FatAlgorithmContext mContext;

				/// <summary>
				/// Looks up the trajectory provider by id in the dynamic data and passes it to the
				/// private constructor.
				/// </summary>
				[MainCtor]
				public Summon(
					ISummonSData staticData,
					IFatAlgorithmContextProvider fatAlgorithmContextProvider,
					IStatusInfo status,
					IUnitProvider targetProvider,
					IServerWorldProvider worldProvider)
					: this(
					staticData,
					fatAlgorithmContextProvider,
					status,
					targetProvider,
					worldProvider,
					fatAlgorithmContextProvider.DDataContext.GetDData<ITrajectoryProvider>(staticData.TrajectoryProviderId))
				{ }

				private Summon(
					ISummonSData staticData,
					IFatAlgorithmContextProvider fatAlgorithmContextProvider,
					IStatusInfo status,
					IUnitProvider targetProvider,
					IServerWorldProvider worldProvider,
					ITrajectoryProvider trajectoryData)
					: base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
				{
					mSpawnData = staticData;
					mSpawnTrajectory = trajectoryData;
					mContext = fatAlgorithmContextProvider.DDataContext;
					mTimeToLife = AlgoFactory.Instance.Build<DeltaTimeRuneParameter>(mSpawnData.TimeToLife, fatAlgorithmContextProvider).Evaluate();
				}

				public override bool Apply(Time time)
				{
					if (!base.Apply(time))
						return false;

					// With no trajectory provider nothing is spawned, but Apply still reports
					// success.
					if (mSpawnTrajectory != null)
					{
						var position = mSpawnTrajectory.Trajectory.Position;
						var viewAngle = 0.0f;

						// A view direction not listed here keeps angle 0. ToCaster faces from the
						// spawn point toward the caster, FromCaster faces away from the caster,
						// and AsCaster copies the caster's facing.
						switch (mSpawnData.ViewDirection)
						{
							case SpawnViewDirection.ViewOnCamera:
								viewAngle = ViewOnCameraAngle;
								break;
							case SpawnViewDirection.Random:
								// Takes a whole-number pick from the world's random source and
								// scales it to radians, like the other cases.
								viewAngle = mContext.World.Random.Next(360) * 0.017453289f;
								break;
							case SpawnViewDirection.ToCaster:
								viewAngle = (mContext.Caster.Unit.Position - position).ToRadiansAngle;
								break;
							case SpawnViewDirection.FromCaster:
								viewAngle = (position - mContext.Caster.Unit.Position).ToRadiansAngle;
								break;
							case SpawnViewDirection.AsCaster:
								viewAngle = mContext.Caster.Unit.Direction.ToRadiansAngle;
								break;
						}

						var spawner = new ImpactSpawner(
							mContext.World,
							mContext.Caster.Unit,
							mSpawnData.UnitDescriptionID,
							mSpawnData.Strategy,
							position,
							viewAngle,
							mTimeToLife,
							mSpawnData.Restrictions);
						mContext.World.AddSpawner(spawner);
						spawner.Tick();
					}
					return true;
				}
			}

			/// <summary>
			/// Spawner for one summoned unit on the caster's team. It also acts as the unit's spawn
			/// owner, exposing the caster's id and the time to live.
			/// </summary>
			protected class ImpactSpawner : UnitSpawner, ISpawnOwner
			{
				private ID<IEntity> mOwnerId;
				private byte[] mOwnerActiveRunesData;
				private short mUnitDescriptionID;
				private StrategyType mStrategy;
				private Geom2d.Vector mPosition;
				private float mViewAngle;
				private DeltaTime mTTL;
				private int mTeamId;
				private Time mTimeToSpawnerDie;
				private IInitRestrictions mInitRestrictions;

				/// <summary>
				/// Stays invalid until CreateUnit succeeds. Once it holds a valid id, no further
				/// unit is created.
				/// </summary>
				private ID<IEntity> mSummonId = ID<IEntity>.Invalid;
				/// <summary>
				/// Delay between the summon's death and the removal of the spawner.
				/// </summary>
				private DeltaTime mSummonDieDelay = DeltaTime.FromSeconds(5);

				/// <summary>
				/// The owner's id, team and active rune data are read here. CreateUnit uses these
				/// fields instead of the owner itself.
				/// </summary>
				public ImpactSpawner(
					IServerWorld world,
					IUnitImpl owner,
					short unitDescriptionID,
					StrategyType strategy,
					Geom2d.Vector position,
					float viewAngle,
					DeltaTime ttl,
					IInitRestrictions initRestrictions)
					: base(null, world)
				{
					mOwnerId = owner.Id;
					mTeamId = owner.Role.TeamId;
					mOwnerActiveRunesData = owner.RunesComponent.ActiveRunesData;
					mUnitDescriptionID = unitDescriptionID;
					mStrategy = strategy;
					mPosition = position;
					mViewAngle = viewAngle;
					mTTL = ttl;
					mInitRestrictions = initRestrictions;
				}

				ID<IEntity> ISpawnOwner.OwnerId { get { return mOwnerId; } }

				DeltaTime ISpawnOwner.TimeToLife { get { return mTTL; } }

				public override int TeamId { get { return mTeamId; } }

				/// <summary>
				/// On each tick while the spawner is alive, it creates the unit if that has not
				/// happened yet, then checks the removal deadline.
				/// </summary>
				protected override void OnTick()
				{
					if (!IsDead)
					{
						CreateUnit();

						CheckCorpseTimer();
					}
				}

				private void CheckCorpseTimer()
				{
					// Time.Zero means no deadline has been set. Once PushCorpse or
					// UpdateReviveTime sets one and it is reached, the spawner ends and a summon
					// that still exists is marked for destroy.
					if (mTimeToSpawnerDie != Time.Zero && _serverWorld.TickStart >= mTimeToSpawnerDie)
					{
						ReadyToDie();

						var summon = _serverWorld.FindUnit(mSummonId);
						if (summon != null)
							summon.Existence.MarkForDestroy();
					}
				}

				protected void CreateUnit()
				{
					if (mSummonId.IsValid)
					{
						return;
					}

					// A missing description ends the spawner, so it does not try again on every
					// tick.
					var description = _serverWorld.Descriptions.GetUnitDescription(mUnitDescriptionID);
					if (description == null)
					{
						DBG.Diagnostics.Assert(false, "UnitData description not found, Id: {0}", mUnitDescriptionID);
						ReadyToDie();
						return;
					}

					// The summon gets player slot 0 of the owner's team, the spawner's level and
					// the owner's rune data.
					var provider = new NewUnitDataProvider(
						strategy: mStrategy,
						strategyTemplateId: 0,
						position: mPosition,
						viewAngle: mViewAngle,
						description: description,
						skinId: 0,
						role: new BattleTopology.PlayerRole(TeamId, 0),
						level: Level,
						tag: string.Empty,
						runes: mOwnerActiveRunesData,
						summonersPowerId: -1);

					IUnitImpl newUnit = _serverWorld.UnitRepository.Construct(provider.UnitSData, provider.UnitDData, this, this);

					_serverWorld.SetStrategy(provider.StrategyType, -1, null, provider.Role, newUnit);

					mSummonId = newUnit.Id;

					// Configured initial restrictions are applied to the new unit through a
					// SummonImpact.
					if (mInitRestrictions != null && mInitRestrictions.HasRestrictions)
					{
						newUnit.LogicSet.TryApplyImpact(SummonImpact.Construct(newUnit.Id, newUnit, mInitRestrictions));
					}
				}

				/// <summary>
				/// Called when the summon dies. Removal is scheduled mSummonDieDelay, 5 s, after
				/// the current tick start.
				/// </summary>
				public override bool PushCorpse(IUnit unit)
				{
					mTimeToSpawnerDie = _serverWorld.TickStart + mSummonDieDelay;
					return true;
				}

				/// <summary>
				/// Uses the given time directly as the removal deadline.
				/// </summary>
				public override bool UpdateReviveTime(IUnit unit, Time time)
				{
					mTimeToSpawnerDie = time;
					return true;
				}

				/// <summary>
				/// Turns down start-delay updates by returning false.
				/// </summary>
				public override bool UpdateStartSpawnDelayTime(Time time)
				{
					return false;
				}
			}
		}
	}
}
