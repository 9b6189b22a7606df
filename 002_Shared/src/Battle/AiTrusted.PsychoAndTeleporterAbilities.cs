/*
 * Turns the Psycho and Teleporter abilities into IDispatch records for the AI's world model in two
 * ways. Apply pushes a new dispatch with age 0 onto a simulated StateWorld when the AI tries an
 * ability. BuildDispatches rebuilds dispatches from a live ability's AbilityBuildData, turning
 * entity ids into unit indices through idMap and skipping anything whose caster or target has no
 * entry there. Most builders check the ability's age in milliseconds and look for named server
 * dispatches or statuses to choose what to emit, and emit nothing past a cutoff age. Teleporter2
 * also writes haste and slow status into the shared unitsStates array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using static Shared.Battle.BattleTopology;


namespace Shared.Battle
{
	public partial class Trusted
	{
		protected partial class AiTrusted : Common.Ai
		{
			/// <summary>
			/// Resources the trusted AI needs: factories that return an IStrategy for a unit under
			/// a given owner, picked by template id, PvE company world, AI configuration, creep or
			/// tower, plus a Tick that takes the server world.
			/// </summary>
			public interface ITrustedResources : IResources
			{
				IStrategy BuildTemplateStrategy(int templateId, PlayerRole owner, IUnitImpl unitImpl);
				IStrategy BuildStrategyTemplatePveCompany(PlayerRole owner, IUnitImpl unitImpl, IServerWorld iServerWorld);
				IStrategy BuildStrategyAiNormal(PlayerRole owner, IUnitImpl unitImpl, AiConfiguration aiConfig);
			    IStrategy BuildCreepStrategy( PlayerRole owner, IUnitImpl unitImpl );
                IStrategy BuildTowerStrategy(PlayerRole owner, IUnitImpl unitImpl);

				void Tick(IServerWorld world);
			}

			/////////////////////////////////////////////////////////////////////////////

			protected interface IAbilityBuilder : IAbility
			{
				/// <summary>
				/// Contract for rebuilding an ability's dispatches from server data.
				/// Implementations append to dispatches and may add nothing when nothing matches;
				/// idMap turns entity ids into the integer indices the dispatches use, and
				/// unitsStates is indexed by those same integers.
				/// </summary>
				void BuildDispatches(IServerWorld iWorld,
									 List<IDispatch> dispatches,
									 AbilityBuildData buildData,
									 Dictionary<ID<IEntity>, int> idMap,
									 World world,
									 StateUnit[] unitsStates);
			}

			protected partial class AbilityPsychoDefault3 : AbilityAbstract, IAbilityBuilder
			{
				/// <summary>
				/// Rebuilds the harpoon chain: one DispatchPsychoHarpoon for each dispatch the
				/// server already has, carrying that dispatch's lifetime and age, then predicted
				/// second and third harpoons that have not spawned yet.
				/// </summary>
				public void BuildDispatches(
					IServerWorld iWorld,
					List<IDispatch> dispatches,
					AbilityBuildData buildData,
					Dictionary<ID<IEntity>, int> idMap,
					World world,
					StateUnit[] unitsStates)
				{
					if (buildData.ability == null)
					{
						return;
					}

					int casterId;
					// Both the caster and the primary target must map to indices; otherwise no
					// dispatch is emitted.
					if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out casterId))
					{
						return;
					}

					int targetId;
					if (!idMap.TryGetValue(buildData.ability.PrimalTarget.Target.TargetAsEntity, out targetId))
					{
						return;
					}

					var currentTime = buildData.ability.Age.MilliSeconds;

					for (int i = 0; i < buildData.dispatches.Count; ++i)
					{
						var dData = buildData.dispatches[i];
						IDispatch dispatch =
							new DispatchPsychoHarpoon(
							casterId,
							targetId,
							dData.LifeTime.MilliSeconds,
							demage,
							dData.Age.MilliSeconds,
							currentTime);
						dispatches.Add(dispatch);
					}

					// Predicted harpoons take OffsetTime2 or OffsetTime3 as lifetime, and -1 where
					// spawned harpoons take their age. Example: with one server dispatch and an
					// age past neither offset, the list ends with three harpoons; with two server
					// dispatches, only the third is added.
					if (buildData.dispatches.Count < 2 && currentTime <= OffsetTime2)
					{
						IDispatch dispatch =
							new DispatchPsychoHarpoon(
							casterId,
							targetId,
							OffsetTime2,
							demage,
							-1,
							currentTime);
						dispatches.Add(dispatch);
					}

					if (buildData.dispatches.Count < 3 && currentTime <= OffsetTime3)
					{
						IDispatch dispatch =
							new DispatchPsychoHarpoon(
							casterId,
							targetId,
							OffsetTime3,
							demage,
							-1,
							currentTime);
						dispatches.Add(dispatch);
					}
				}

				/// <summary>
				/// Explicit interface member that forwards to the base GetCastTime; each ability
				/// class here has the same one.
				/// </summary>
				int IAbility.GetCastTime() { return GetCastTime(); }
			}


			protected class AbilityPsycho1 : AbilityAbstract, IAbilityBuilder
			{
				public AbilityPsycho1(int castTime)
					: base(castTime)
				{
				}

				/// <summary>
				/// Simulation path: pushes a DispatchPsycho1 on the targeted unit index with
				/// lifetime -1 and age 0.
				/// </summary>
				public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world)
				{
					DispatchPsycho1 dispatch = new DispatchPsycho1(
						unitIndex,
						target.targetIndex,
						-1,
						0);

					state.dispatches.Push(dispatch);
					return true;
				}

				public void BuildDispatches(
					IServerWorld iWorld,
					List<IDispatch> dispatches,
					AbilityBuildData buildData,
					Dictionary<ID<IEntity>, int> idMap,
					World world,
					StateUnit[] unitsStates)
				{
					if (buildData.ability == null)
					{
						return;
					}

					int casterId;
					if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out casterId))
					{
						return;
					}

					int targetId;
					if (!idMap.TryGetValue(buildData.ability.PrimalTarget.Target.TargetAsEntity, out targetId))
					{
						return;
					}

					var currentTime = buildData.ability.Age.MilliSeconds;
					// Under 500 ms of age the dispatch gets lifetime -1. From 500 ms on it is
					// emitted only if a "Psycho Harpoon" dispatch exists, and it takes that
					// harpoon's trajectory lifetime. Example: age 700 with no harpoon yields
					// nothing.
					if (currentTime < 500)
					{
						IDispatch dispatch1 =
							new DispatchPsycho1(
							casterId,
							targetId,
							-1,
							currentTime);
						dispatches.Add(dispatch1);
					}
					else
					{
						TDispatch harpoonDData = null;
						// If several dispatches share the name, the loop keeps the last one.
						for (int i = 0; i < buildData.dispatches.Count; ++i)
						{
							var dData = buildData.dispatches[i];
							if (dData.Name.Equals("Psycho Harpoon"))
							{
								harpoonDData = dData;
							}
						}

						if (harpoonDData != null)
						{
							var lifeTime = harpoonDData.Trajectory.LifeTime.MilliSeconds;
							IDispatch dispatch2 =
								new DispatchPsycho1(
								casterId,
								targetId,
								lifeTime,
								currentTime);
							dispatches.Add(dispatch2);
						}
					}
				}

				int IAbility.GetCastTime() { return GetCastTime(); }
			}

			protected class AbilityPsycho2 : AbilityAbstract, IAbilityBuilder
			{
				public AbilityPsycho2(int castTime)
					: base(castTime)
				{
				}

				/// <summary>
				/// Pushes a DispatchPsycho2 aimed at a point, with -1 for both target and lifetime
				/// and an age of 0.
				/// </summary>
				public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world)
				{
					DispatchPsycho2 dispatch = new DispatchPsycho2(
						unitIndex,
						target.targetPoint,
						-1,
						-1,
						0);
					
					state.dispatches.Push(dispatch);
					return true;
				}

				public void BuildDispatches(
					IServerWorld iWorld,
					List<IDispatch> dispatches,
					AbilityBuildData buildData,
					Dictionary<ID<IEntity>, int> idMap,
					World world,
					StateUnit[] unitsStates)
				{
					// A BombDebuff status whose target and caster both map takes precedence over
					// the ability. The first such status emits one dispatch that carries the
					// target index, a zero position and the status age plus 300 ms (age 200 gives
					// 500). The method then returns without looking at the ability.
					for (int i = 0; i < buildData.statuses.Count; ++i)
					{
						var status = buildData.statuses[i];
						int targetId, casterId;
						if (status.Name.Equals("BombDebuff") &&
							idMap.TryGetValue(status.Target.Id, out targetId) &&
							idMap.TryGetValue(status.CasterId, out casterId))
						{
							IDispatch dispatch =
								new DispatchPsycho2(
								casterId,
								new Vector2D(),
								targetId,
								0,
								status.Age.MilliSeconds + 300);
							dispatches.Add(dispatch);
							return;
						}
					}

					if (buildData.ability == null)
					{
						return;
					}

					int abilityCasterId;
					if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out  abilityCasterId))
					{
						return;
					}

					var position = WorldStateBuilder.Convert(buildData.ability.PrimalTarget.Target.RawPosition);
					var currentTime = buildData.ability.Age.MilliSeconds;
					// Before 300 ms the dispatch carries only the target position. After that, a
					// BombOnGround dispatch is checked first and gives lifetime 0; otherwise a
					// Flying Projectile gives its trajectory lifetime. With neither present,
					// nothing is emitted.
					if (currentTime < 300)
					{
						IDispatch dispatch1 =
							new DispatchPsycho2(
							abilityCasterId,
							position,
							-1,
							-1,
							currentTime);
						dispatches.Add(dispatch1);
					}
					else
					{
						TDispatch flyingProjdData = null;
						TDispatch bombOnGroundData = null;
						for (int i = 0; i < buildData.dispatches.Count; ++i)
						{
							var dData = buildData.dispatches[i];
							if (dData.Name.Equals("Flying Projectile"))
							{
								flyingProjdData = dData;
							}

							if (dData.Name.Equals("BombOnGround"))
							{
								bombOnGroundData = dData;
							}
						}

						if (bombOnGroundData != null) //Если применялость AbilityPsycho1 Bomb, то показать просто Bomb
						{
							IDispatch dispatch2 =
								new DispatchPsycho2(
								abilityCasterId,
								position,
								-1,
								0,
								currentTime);
							dispatches.Add(dispatch2);
						}
						else
						{
							if (flyingProjdData != null) //Если применялась AbilityPsycho2 без Bomb'a, то показать просто время полета и положение где полетело
							{
								var lifeTime = flyingProjdData.Trajectory.LifeTime.MilliSeconds;
								IDispatch dispatch2 =
									new DispatchPsycho2(
									abilityCasterId,
									position,
									-1,
									lifeTime,
									currentTime);
								dispatches.Add(dispatch2);
							}
						}
					}
				}

				int IAbility.GetCastTime()
				{
					return GetCastTime();
				}
			}

			protected class AbilityPsycho3 : AbilityAbstract, IAbilityBuilder
			{
				public AbilityPsycho3(int castTime)
					: base(castTime)
				{
				}

				/// <summary>
				/// Places the dispatch point 1.5 units from the caster along the direction to the
				/// target unit. Example: caster at (0,0) and target at (4,3) give (1.2,0.9).
				/// </summary>
				public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world)
				{
					Vector2D casterPos = state.GetUnit(unitIndex).Position;
					Vector2D point = casterPos + ((state.GetUnit(target.targetIndex).Position - casterPos).Normalize()*1.5f);

					DispatchPsycho3 dispatch =
						new DispatchPsycho3(
							unitIndex,
							point,
							target.targetIndex,
							0);

					state.dispatches.Push(dispatch);
					return true;
				}

				public void BuildDispatches(
					IServerWorld iWorld,
					List<IDispatch> dispatches,
					AbilityBuildData buildData,
					Dictionary<ID<IEntity>, int> idMap,
					World world,
					StateUnit[] unitsStates)
				{
					if (buildData.ability == null)
					{
						return;
					}

					int casterId;
					if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out  casterId))
					{
						return;
					}

					int targetId;
					if (!idMap.TryGetValue(buildData.ability.PrimalTarget.Target.TargetAsEntity, out  targetId))
					{
						return;
					}

					var currentTime = buildData.ability.Age.MilliSeconds;
					// Nothing is emitted from 3500 ms of age on, or when no living Torpedo1
					// dispatch is present. Otherwise the dispatch sits at the torpedo's current
					// trajectory position.
					if(currentTime >= 3500)
					{
						return;
					}

					TDispatch torpedoData = null;
					for (int i = 0; i < buildData.dispatches.Count; ++i)
					{
						var dData = buildData.dispatches[i];
						if (dData.Name.Equals("Torpedo1"))
						{
							torpedoData = dData;
						}
					}

					if (torpedoData == null || !torpedoData.IsAlive)
					{
						return;
					}

					var position = WorldStateBuilder.Convert(torpedoData.Trajectory.Position);

					IDispatch dispatch =
						new DispatchPsycho3(
						casterId,
						position,
						targetId,
						currentTime);
					dispatches.Add(dispatch);
				}

				int IAbility.GetCastTime() { return GetCastTime(); }
			}

			protected class AbilityTeleporterDefault3 : AbilityAbstract, IAbilityBuilder
			{
				public AbilityTeleporterDefault3(int castTime)
					: base(castTime)
				{
				}
				
				public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world)
				{
					// The direction is the unit vector from the caster toward the target point.
					DispatchTeleporterDefault3 dispatch = new DispatchTeleporterDefault3(
						unitIndex,
						(target.targetPoint - state.GetUnit(unitIndex).Position).Normalize(),
						0);

					state.dispatches.Push(dispatch);
					return true;
				}

				public void BuildDispatches(
					IServerWorld iWorld,
					List<IDispatch> dispatches,
					AbilityBuildData buildData,
					Dictionary<ID<IEntity>, int> idMap,
					World world,
					StateUnit[] unitsStates)
				{
					if (buildData.ability == null)
					{
						return;
					}

					int casterId;
					if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out casterId))
					{
						return;
					}

					// The rebuilt direction comes from the caster's facing, not from the target.
					// Nothing is emitted from 700 ms of age on.
					var direction =
						WorldStateBuilder.Convert(buildData.ability.Caster.Unit.Direction).Normalize();

					var currentTime = buildData.ability.Age.MilliSeconds;
					if (currentTime >= 700)
					{
						return;
					}

					IDispatch dispatch1 =
						new DispatchTeleporterDefault3(
						casterId,
						direction,
						currentTime);
					dispatches.Add(dispatch1);
				}

				int IAbility.GetCastTime() { return GetCastTime(); }
			}

			protected class AbilityTeleporter1 : AbilityAbstract, IAbilityBuilder
			{
				public AbilityTeleporter1(int castTime)
					: base(castTime)
				{
				}

				public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world)
				{
					DispatchTeleporter1 dispatch = new DispatchTeleporter1(
						unitIndex,
						target.targetPoint,
						0);

					state.dispatches.Push(dispatch);
					return true;
				}

				public void BuildDispatches(
					IServerWorld iWorld,
					List<IDispatch> dispatches,
					AbilityBuildData buildData,
					Dictionary<ID<IEntity>, int> idMap,
					World world,
					StateUnit[] unitsStates)
				{
					if (buildData.ability == null)
					{
						return;
					}

					int casterId;
					if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out casterId))
					{
						return;
					}

					var position = WorldStateBuilder.Convert(buildData.ability.PrimalTarget.Target.RawPosition);
					var currentTime = buildData.ability.Age.MilliSeconds;
					// Only abilities younger than 400 ms produce a dispatch, placed at the
					// target's raw position.
					if (currentTime >= 400)
					{
						return;
					}

					IDispatch dispatch1 =
						new DispatchTeleporter1(
						casterId,
						position,
						currentTime);
					dispatches.Add(dispatch1);
				}

				int IAbility.GetCastTime() { return GetCastTime(); }
			}

			protected class AbilityTeleporter2 : AbilityAbstract, IAbilityBuilder
			{
				public AbilityTeleporter2(int castTime)
					: base(castTime)
				{
				}

				public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world)
				{
					Vector2D dir = (target.targetPoint - state.GetUnit(unitIndex).Position).Normalize();
					// Falls back to the +x axis when Magnitude2 of the normalized direction is
					// under 0.1, so the dispatch always carries a nonzero direction.
					if (dir.Magnitude2() < 0.1f)
					{
						dir = new Vector2D(1f, 0f);
					}

					DispatchTeleporter2 dispatch = 
						new DispatchTeleporter2(
							unitIndex,
							target.targetPoint,
							dir,
							0);

					state.dispatches.Push(dispatch);
					return true;
				}

				public void BuildDispatches(
					IServerWorld iWorld,
					List<IDispatch> dispatches,
					AbilityBuildData buildData,
					Dictionary<ID<IEntity>, int> idMap,
					World world,
					StateUnit[] unitsStates)
				{
					// Statuses are handled before, and apart from, the ability, so they are
					// processed even when buildData.ability is null. A Haste or Slow status whose
					// caster and target both map overwrites that unit's teleporter status in
					// unitsStates, expiring at TickStart plus 3000 ms, and adds a marker dispatch.
					// targetId is used directly as the array index.
					for (int i = 0; i < buildData.statuses.Count; ++i)
					{
						var status = buildData.statuses[i];
						int casterId;
						if (!idMap.TryGetValue(status.CasterId, out casterId))
						{
							continue;
						}

						if (status.Name.StartsWith("Haste"))
						{
							int targetId;
							if (idMap.TryGetValue(status.Target.Id, out targetId))
							{
								unitsStates[targetId].StatusTeleporterHaste =
									new StatusData(
									1,
									casterId,
									iWorld.TickStart.MilliSeconds + 3000);
								dispatches.Add(new DispatchTeleporter2Haste(targetId));
							}
						}
						else if(status.Name.StartsWith("Slow"))
						{
							int targetId;
							if (idMap.TryGetValue(status.Target.Id, out targetId))
							{
								unitsStates[targetId].StatusTeleporterSlow =
									new StatusData(
									1,
									casterId,
									iWorld.TickStart.MilliSeconds + 3000);
								dispatches.Add(new DispatchTeleporter2Slow(targetId));
							}
						}
					}

					if (buildData.ability == null)
					{
						return;
					}

					int abilitycasterId;
					if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out abilitycasterId))
					{
						return;
					}

					var currentTime = buildData.ability.Age.MilliSeconds;
					// A dispatch is emitted only under 4000 ms of age and only when a "Wall TD for
					// Enemy" dispatch exists. Its position comes from the last such wall's
					// trajectory, and its direction from the target's raw direction.
					if (currentTime >= 4000)
					{
						return;
					}

					TDispatch wallData = null;
					for (int i = 0; i < buildData.dispatches.Count; ++i)
					{
						var dData = buildData.dispatches[i];
						if (dData.Name.Equals("Wall TD for Enemy"))
						{
							wallData = dData;
						}
					}

					if (wallData == null)
					{
						return;
					}

					var position =
						WorldStateBuilder.Convert(wallData.Trajectory.Position);

					var direction =
						WorldStateBuilder.Convert(buildData.ability.PrimalTarget.Target.RawDirection);
					
					IDispatch dispatch1 =
						new DispatchTeleporter2(
						abilitycasterId,
						position,
						direction,
						currentTime);
					dispatches.Add(dispatch1);
				}

				int IAbility.GetCastTime() { return GetCastTime(); }
			}

			protected class AbilityTeleporter3 : AbilityAbstract, IAbilityBuilder
			{
				public AbilityTeleporter3(int castTime)
					: base(castTime)
				{
				}

				public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world)
				{
					DispatchTeleporter3 dispatch = new DispatchTeleporter3(
						unitIndex,
						target.targetPoint,
						0);

					state.dispatches.Push(dispatch);
					return true;
				}

				public void BuildDispatches(
					IServerWorld iWorld,
					List<IDispatch> dispatches,
					AbilityBuildData buildData,
					Dictionary<ID<IEntity>, int> idMap,
					World world,
					StateUnit[] unitsStates)
				{
					if (buildData.ability == null)
					{
						return;
					}

					int casterId;
					if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out casterId))
					{
						return;
					}

					var currentTime = buildData.ability.Age.MilliSeconds;
					// Only abilities younger than 5200 ms produce a dispatch, placed at the
					// target's raw position.
					if (currentTime >= 5200)
					{
						return;
					}

					var position =
						WorldStateBuilder.Convert(buildData.ability.PrimalTarget.Target.RawPosition);

					IDispatch dispatch =
						new DispatchTeleporter3(
						casterId,
						position,
						currentTime);
					dispatches.Add(dispatch);
				}

				int IAbility.GetCastTime() { return GetCastTime(); }
			}
		}
	}
}
