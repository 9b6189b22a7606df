/*
 * Builds the trusted-side AI resources and several AI movement strategies. Resources turns each
 * navigation-mesh graph into an AI map keyed by unit size, rebuilds the world state on every Tick,
 * and creates the strategies. AbilityStateCollector groups abilities, dispatches and statuses by
 * their owning algorithm instance so a caller can drain and recycle the groups. StrategyForester
 * walks a unit between the first team's spawners that have spawned since its last visit.
 * StrategyMoveByPvpLine derives tower sequences along each lane and picks shelter, forefront or
 * healing points through a per-lane LaneMoveController.
 */
using System;
using System.Linq;
using System.Diagnostics.Contracts;
using System.Collections.Generic;
using Geom2d;
using Pathfinding;

namespace Shared.Battle {
	public partial class Trusted : Common {
		protected partial class AiTrusted : Common.Ai {
			protected partial class WorldStateBuilder {
				protected partial class AbilityStateCollector {
					/// <summary>
					/// Groups every status, dispatch and ability under the instance id of its root
					/// owner, reusing one AbilityBuildData per id within this call. Abilities run
					/// last, so for an id that has an ability, its own AbilityId overwrites any id
					/// set from a status or dispatch.
					/// </summary>
					public void Init(List<Ability> abilities, List<TDispatch> dispatches, List<BaseStatus> statuses) {
						for (var i = 0; i < statuses.Count; i++) {
							var status = statuses[i];
							var c = ((IFatAlgorithmContextProvider)status).DDataContext;
							var aData = GetOrCreate(c.Root().Owner.InstanceId);
							aData.abilityId = c.AbilityId;
							aData.statuses.Add(status);
						}

						for (var i = 0; i < dispatches.Count; i++) {
							var dispatch = dispatches[i];
							var c = ((IFatAlgorithmContextProvider)dispatch).DDataContext;
							var aData = GetOrCreate(c.Root().Owner.InstanceId);
							aData.abilityId = c.AbilityId;
							aData.dispatches.Add(dispatch);
						}

						for (var i = 0; i < abilities.Count; i++) {
							var ability = abilities[i];
							var aData = GetOrCreate(ability.InstanceId);
							aData.ability = ability;
							aData.abilityId = ((IRoot)ability).AbilityId;
						}

						// Only the lookup dictionary is reset, so the next Init starts new groups
						// while the entries already built stay in abilityDataList for the caller
						// to drain.
						abilityData.Clear();
					}

					public int GetDataCount() {
						return abilityDataList.Count;
					}

					/// <summary>
					/// The caller drains groups with GetDataCount and this method, and is expected
					/// to hand each one back through Free so GetOrCreate can reuse it.
					/// </summary>
					public AbilityBuildData RemoveLastData() {
						return abilityDataList.RemoveLast();
					}

					public void Free(AbilityBuildData data) {
						data.Clear();
						abilityDataPool.Add(data);
					}

					/// <summary>
					/// Returns the group for this id, taking a pooled instance when the pool yields
					/// one and otherwise allocating. New groups go into both the list used for
					/// draining and the dictionary used for merging.
					/// </summary>
					private AbilityBuildData GetOrCreate(ID<Algorithm> aId) {
						AbilityBuildData aData;
						if (!abilityData.TryGetValue(aId, out aData)) {
							aData = abilityDataPool.RemoveLast() ?? new AbilityBuildData();
							aData.InstanceId = aId;
							abilityDataList.Add(aData);
							abilityData[aId] = aData;
						}
						return aData;
					}
				}

				/// <summary>
				/// Describes an ability from fixed values and optionally wraps an inner ability;
				/// when that inner ability is null, casting reports 2000 and Apply succeeds without
				/// changing anything.
				/// </summary>
				private class SimpleAbilityDescription : Common.Ai.IAbility, Common.Ai.IAbilityDescription {
					private readonly String name;
					private readonly float range;
					private readonly int cooldownTime;
					private readonly Common.Ai.TargetSelectorHumanInput targetSelector;
					private readonly Common.Ai.IAbility abiliy;
					private readonly Common.Ai.AbilityType aType;

					public SimpleAbilityDescription(String name, float range, int cooldownTime, Common.Ai.TargetSelectorHumanInput targetSelector, Common.Ai.IAbility abiliy, Common.Ai.AbilityType aType) {
						this.name = name;
						this.range = range;
						this.cooldownTime = cooldownTime;
						this.targetSelector = targetSelector;
						this.abiliy = abiliy;
						this.aType = aType;
					}

					public String GetName() {
						return name;
					}

					public Common.Ai.AbilityType GetAbilityType() {
						return aType;
					}

					public int GetCastTime() {
						if (abiliy == null) {
							return 2000;
						}
						return abiliy.GetCastTime();
					}

					public int GetCooldownTime() {
						return cooldownTime;
					}

					public float GetRange() {
						return range;
					}

					public Common.Ai.TargetSelectorHumanInput GetTargetSelector() {
						return targetSelector;
					}

					public bool Apply(int unitIndex, Common.Ai.AbilityTarget target, Common.Ai.StateWorld state, Common.Ai.World world) {
						if (abiliy == null) {
							return true;
						}
						return abiliy.Apply(unitIndex, target, state, world);
					}
				}
			}

			/// <summary>
			/// Holds one AI map per navigation-mesh graph and the world-state pipeline that
			/// strategies read.
			/// </summary>
			protected class Resources : Common.Ai.IResources, ITrustedResources {
				public readonly Common.Ai.GameConstants gConstants;
				public readonly Common.Ai.Map[] maps;
				/// <summary>
				/// Parallel to maps: entry i is the graph key, used as the unit size, for maps[i],
				/// in graph enumeration order.
				/// </summary>
				public readonly float[] mUnitsSizes;

				private readonly Dictionary<int, AiTemplateDescData> strategyTemplates = new Dictionary<int, AiTemplateDescData>();
				private readonly WorldStateBuilder worldStateBuilder;

				public readonly Common.Ai.AiStrategyContext aiStrategyContext;

				private readonly HeroPredictionAnalizer _heroAnalizer;

				public Resources(bool isSharedTransport, Trusted.IServerWorld serverWorld, MapData mapData, SharedData mSharedData, ServerOnlyData mServerData, IEnumerable<AiTemplateDescData> templateDescriptions) {
					// Resources
					gConstants = new Common.Ai.GameConstants(mapData.MissionConstants.AssistanceRadiusToGiveExp);
					// Templates are keyed by templateId; a later description with the same id
					// replaces an earlier one.
					foreach (var data in templateDescriptions) {
						strategyTemplates[data.templateId] = data;
					}
					maps = new Common.Ai.Map[mapData.NavMeshes.Graphs.Count];
					mUnitsSizes = new float[mapData.NavMeshes.Graphs.Count];
					int i = 0;
					foreach (var g in mapData.NavMeshes.Graphs) {
						var mBuilder = new AiTrusted.WorldMapBuilder(g.Key, g.Value);
						maps[i] = mBuilder.Build();
						mUnitsSizes[i++] = g.Key;
					}

					// Helpers
					worldStateBuilder = new WorldStateBuilder(isSharedTransport, mapData, mSharedData, mServerData, this);
					// The state must be built here before GetStateData feeds the strategy context,
					// and the context must exist before the hero analyser takes its
					// heroesStatistics.
					worldStateBuilder.Build(serverWorld);

					// Context
					aiStrategyContext = new Common.Ai.AiStrategyContext(worldStateBuilder.GetStateData().world);

					_heroAnalizer = new HeroPredictionAnalizer(mServerData, aiStrategyContext.heroesStatistics);
				}

				/// <summary>
				/// Returns null for an unknown template. The trigger set is looked up in the same
				/// dictionary by triggerSetId and is null when absent, which the bot receives as
				/// is.
				/// </summary>
				public IStrategy BuildTemplateStrategy(int templateId, BattleTopology.PlayerRole owner, Trusted.IUnitImpl unitImpl) {
					AiTemplateDescData data;
					if (strategyTemplates.TryGetValue(templateId, out data)) {
						AiTemplateDescData tData;
						strategyTemplates.TryGetValue(data.triggerSetId, out tData);
						return new StrategyTemplateBot(this, owner, unitImpl, data, tData);
					}
					return null;
				}

				public IStrategy BuildStrategyAiNormal(BattleTopology.PlayerRole owner, Trusted.IUnitImpl unitImpl, AiConfiguration aiConfig) {
					return new StrategyTestAiBot(this, owner, unitImpl, aiConfig);
				}

				public IStrategy BuildStrategyTemplatePveCompany(BattleTopology.PlayerRole owner, Trusted.IUnitImpl unitImpl, Trusted.IServerWorld iServerWorld) {
					var uDesc = iServerWorld.Descriptions.GetUnitDescription(unitImpl.DescriptionId);
					if (uDesc == null) {
						Log.e("Can't buld Template Ai Bot, unit description id \"{0}\"", unitImpl.DescriptionId);
						return null;
					}

					// Uses the first template, in dictionary order, whose name is the unit
					// description name plus the suffix "_PveCompany"; otherwise it logs and
					// returns null.
					foreach (var data in strategyTemplates.Values) {
						if (data.name.Equals(uDesc.Name + "_PveCompany")) {
							AiTemplateDescData tData;
							strategyTemplates.TryGetValue(data.triggerSetId, out tData);
							return new StrategyTemplateBot(this, owner, unitImpl, data, tData);
						}
					}

					Log.e("Can't buld Template Ai Bot, no template with name '" + uDesc.Name + "_PveCompany'");
					return null;
				}

				public IStrategy BuildCreepStrategy(BattleTopology.PlayerRole owner, Trusted.IUnitImpl unitImpl) {
					return new StrategyCreep(this, owner, unitImpl);
				}

				public IStrategy BuildTowerStrategy(BattleTopology.PlayerRole owner, Trusted.IUnitImpl unitImpl) {
					return new StrategyTowerBot(this, owner, unitImpl);
				}

				/// <summary>
				/// Picks the map of the last size before the first one larger than radius, and the
				/// first map when even the first size is larger. Example with sizes [0.5, 1, 2]:
				/// radius 1.5 gives maps[1], radius 0.3 gives maps[0], radius 5 gives maps[2].
				/// </summary>
				public Common.Ai.Map GetMap(float radius) {
					int index = 0;
					for (int i = 0; i < mUnitsSizes.Length; i++) {
						if (mUnitsSizes[i] > radius) {
							break;
						}
						index = i;
					}

					return maps[index];
				}

				/// <summary>
				/// Order matters: the state is rebuilt first, the context is brought up to date
				/// from the new actualizer, and only then do the hero analyser and the context
				/// process the new tick.
				/// </summary>
				public void Tick(IServerWorld world) {
					worldStateBuilder.Build(world);
					aiStrategyContext.Actualize(worldStateBuilder.GetActualizer());

					var d = worldStateBuilder.GetStateData();
					_heroAnalizer.OnNewTick(world, d.state, d.world, d.idMap);
					aiStrategyContext.OnNewTick(d.world, d.state);
				}

				public AiStateData GetData() {
					return worldStateBuilder.GetStateData();
				}

				public Common.Ai.Actualizer GetActualizer(int lastTime, Common.Ai.World oldWorld, Common.Ai.World world) {
					return worldStateBuilder.GetActualizer(lastTime, oldWorld, world);
				}
			}

			/// <summary>
			/// Converts a convex-polygon navigation graph into AI nodes, edges and vertices,
			/// merging duplicates: vertices by position, edges by midpoint and nodes by centre.
			/// </summary>
			protected class WorldMapBuilder {
				private readonly float radius;
				private readonly List<Common.Ai.NavMeshNode> nList = new List<Common.Ai.NavMeshNode>();
				private readonly Dictionary<Vector2D, int> nMap = new Dictionary<Vector2D, int>();
				private readonly List<Common.Ai.NavMeshEdge> eList = new List<Common.Ai.NavMeshEdge>();
				private readonly Dictionary<Vector2D, int> eMap = new Dictionary<Vector2D, int>();
				private readonly List<Common.Ai.Vertice> vList = new List<Common.Ai.Vertice>();
				private readonly Dictionary<Vector2D, int> vMap = new Dictionary<Vector2D, int>();

				public WorldMapBuilder(float radius, NavMeshGraph graph) {
					this.radius = radius;

					graph.Loop(n => {
						var nCenter = Convert(n.Center());
						var nAi = GetOrAddNode(n, nCenter);

						for (var i = 0; i < n.EdgesCount; i++) {
							var edge = n.Edge(i);
							ConvexPolygonNode other = edge.Node;
							// An edge stores both polygons it joins, so the neighbour is whichever
							// side is not the current polygon; null marks a border with no
							// neighbour.
							if (n.Equals(other)) {
								other = edge.OtherNode;
							}

							var v1 = GetOrAddVertice(Convert(edge.Start));
							var v2 = GetOrAddVertice(Convert(edge.End));

							// The edge is stored so that its cross product around the centre of
							// the first polygon that registers it is not negative. Example with
							// centre (0,0): v1 (0,1), v2 (1,0) gives -1, so it is stored as (1,0)
							// to (0,1). A shared edge found again keeps that first orientation.
							var isCcw = Common.Ai.Vector2D.Cross(v1.position - nCenter, v2.position - nCenter) < 0;
							var edgeAi = isCcw ? GetOrAddEdge(v2, v1) : GetOrAddEdge(v1, v2);

							if (other == null) {
								nAi.edges[i] = new Common.Ai.NavMeshNodeBorder(edgeAi, false, null);
							} else {
								// Recomputed on the stored edge, so the flag is true only when the
								// shared edge runs the other way as seen from this polygon's
								// centre.
								isCcw = Common.Ai.Vector2D.Cross(edgeAi.start.position - nCenter, edgeAi.end.position - nCenter) < 0;
								// The neighbour's node may be created here before its own polygon
								// is visited; its border array is filled later, slot by slot, in
								// polygon edge order.
								var otherAi = GetOrAddNode(other, Convert(other.Center()));
								nAi.edges[i] = new Common.Ai.NavMeshNodeBorder(edgeAi, isCcw, otherAi);
							}
						}
						return true;
					});
				}

				public Common.Ai.Map Build() {
					return new Common.Ai.Map(radius, vList.ToArray(), eList.ToArray(), nList.ToArray());
				}

				private Common.Ai.Vertice GetOrAddVertice(Vector2D position) {
					int index;
					if (!vMap.TryGetValue(position, out index)) {
						index = vList.Count;
						var vNew = new Common.Ai.Vertice(position, index);
						vMap[position] = index;
						vList.Add(vNew);
					}
					return vList[index];
				}

				private Common.Ai.NavMeshEdge GetOrAddEdge(Common.Ai.Vertice v1, Common.Ai.Vertice v2) {
					// Edges are identified by their midpoint, so the same segment stored in either
					// direction maps to one edge.
					var key = (v1.position + v2.position) * 0.5f;
					int index;
					if (!eMap.TryGetValue(key, out index)) {
						index = eList.Count;
						var eNew = new Common.Ai.NavMeshEdge(v1, v2, index);
						eMap[key] = index;
						eList.Add(eNew);
					}
					return eList[index];
				}

				private Common.Ai.NavMeshNode GetOrAddNode(ConvexPolygonNode node, Vector2D nCenter) {
					int index;
					if (!nMap.TryGetValue(nCenter, out index)) {
						index = nList.Count;
						var nNew = new Common.Ai.NavMeshNode(new Common.Ai.NavMeshNodeBorder[node.EdgesCount], nCenter, index);
						nMap[nCenter] = index;
						nList.Add(nNew);
					}
					return nList[index];
				}

				private static Vector2D Convert(Geom2d.Vector v) {
					return new Vector2D(v.x, v.y);
				}
			}

			/// <summary>
			/// Sends a unit from spawner to spawner of the first team, waits at each for a set
			/// delay, then moves on to the nearest reachable one that has spawned since its last
			/// visit.
			/// </summary>
			protected class StrategyForester : StrategyMoveTo {
				private readonly AiConfiguration config;
				/// <summary>
				/// Time of the last visit per spawner of teams[0]; zero until visited.
				/// </summary>
				private readonly int[] spawnersLastVisit;
				private int destinationSpawnerIndex;
				private int lastVisitSpawnerIndex;
				private int spawnLeaveTime;

				public StrategyForester(int selfIndex, Common.Ai.World world, Common.Ai.StateWorld state, DataSource data, Common.Ai.AiStrategyContext aiStrategyContext, AiConfiguration aiConfig)
					: base(data, aiStrategyContext) {
					this.config = aiConfig;

					spawnersLastVisit = new int[world.teams[0].spawners.Length];
					destinationSpawnerIndex = -1;
					lastVisitSpawnerIndex = -1;
					SetDestinationToNearestSpawner(selfIndex, world, state, false);
				}

				public Common.Ai.Spawner GetDestinationSpawner(Common.Ai.World world) {
					if (destinationSpawnerIndex < 0) {
						return null;
					}
					return world.teams[0].spawners[destinationSpawnerIndex];
				}

				public void DropDestination() {
					destinationSpawnerIndex = -1;
				}

				/// <summary>
				/// Arrival means being within a squared distance of 2 of the destination. The first
				/// arrival at a spawner fixes the leave time, and the visit time is stamped on
				/// every tick spent there. Arriving again at the spawner of the last visit keeps
				/// the old leave time, so the unit leaves at once. Returns false when no spawner
				/// qualifies.
				/// </summary>
				protected override bool TickInner(Common.Ai.CommandQueue commandQueue, int selfIndex, Common.Ai.World world, Common.Ai.StateWorld state, int dt) {
					var sUnit = state.GetUnit(selfIndex);
					var unit = world.GetUnit(selfIndex);

					if (destinationSpawnerIndex >= 0) {
						if ((sUnit.Position - data.Destination).Magnitude2() < 2) {
							if (lastVisitSpawnerIndex != destinationSpawnerIndex) {
								lastVisitSpawnerIndex = destinationSpawnerIndex;
								spawnLeaveTime = state.time + config.ForesterOnSpawnDelay;
							}

							spawnersLastVisit[destinationSpawnerIndex] = state.time;
							if (state.time >= spawnLeaveTime) {
								destinationSpawnerIndex = -1;
							}
						}
					}

					if (destinationSpawnerIndex < 0) {
						SetDestinationToNearestSpawner(selfIndex, world, state, true);
					}

					if (destinationSpawnerIndex < 0) {
						return false;
					}
					return base.TickInner(commandQueue, selfIndex, world, state, dt);
				}

				/// <summary>
				/// Keeps the shortest route found and sets it as the current route and destination;
				/// when nothing qualifies, destinationSpawnerIndex is left unchanged. With
				/// onlyWithUnits, a spawner is skipped when its last visit is no earlier than its
				/// last spawn.
				/// </summary>
				private void SetDestinationToNearestSpawner(int selfIndex, Common.Ai.World world, Common.Ai.StateWorld state, bool onlyWithUnits) {
					var self = world.GetUnit(selfIndex);
					var sSelf = state.GetUnit(selfIndex);

					float minD = float.MaxValue;
					var spawners = world.teams[0].spawners;
					for (int i = 0; i < spawners.Length; i++) {
						var spawner = spawners[i];
						if (spawner.glyphSpawner) {
							continue;
						}
						if (onlyWithUnits && spawnersLastVisit[i] >= spawner.lastSpawnTime) {
							continue;
						}
						// A route is never shorter than the straight line, so spawners whose
						// straight distance already exceeds the best route are skipped. While minD
						// is float.MaxValue its square overflows to infinity, so nothing is
						// skipped until a first route exists.
						if ((spawner.position - sSelf.Position).Magnitude2() > minD * minD) {
							continue;
						}

						Vector2D spawnerDestination;
						if (!GetSpawnerDestination(self, spawner, world, state, out spawnerDestination)) {
							continue;
						}

						var spawnerPath = self.map.FindPath(sSelf.Position, spawnerDestination);
						if (spawnerPath == null) {
							continue;
						}

						float d = StrategyRunByRoute.GetRouteLength(spawnerPath);

						if (spawner.IsRoshanSpawner()) {
							// Check Hero Power to go to roshan! Stops with low hp and more than 1 active abilities on cd
							var toFightTime = (int)(d / sSelf.Speed);
							float heroPower = GetHeroPower(self, sSelf, state, toFightTime);
							if (heroPower < 1.15) {
								continue;
							}
						}

						if (d < minD) {
							minD = d;
							data.Destination = spawnerDestination;
							SetRoute(spawnerPath, 1);
							destinationSpawnerIndex = i;
						}
					}
				}

				/// <summary>
				/// When the spawner point is off this unit's map, the destination becomes the first
				/// living unit of that spawner, and false is returned if there is none.
				/// </summary>
				private bool GetSpawnerDestination(Common.Ai.Unit self, Common.Ai.Spawner spawner, Common.Ai.World world, Common.Ai.StateWorld state, out Vector2D destination) {
					destination = spawner.position;
					if (self.map.NodeForPoint(destination) == null) {
						// Spawner position on hihg rel Map - go directly through units
						for (int i = 0; i < world.GetUnitsCount(); i++) {
							var unit = world.GetUnit(i);
							var sUnit = state.GetUnit(i);
							if ((unit.spawner != null) && (sUnit.IsAlive())) {
								if (unit.spawner.id.Equals(spawner.id)) {
									destination = sUnit.Position;
									return true;
								}
							}
						}

						return false;
					}
					return true;
				}

				/// <summary>
				/// Multiplies the health fraction, a readiness factor and a team progress factor.
				/// Example: health 0.6, all abilities ready and progress 20 give 0.6 * 1.0 * 1.6 =
				/// 0.96, below the 1.15 needed for the Roshan spawner; progress 50 gives 1.5. With
				/// no active slots the average is 0/0, NaN, and a NaN power does not fail the 1.15
				/// test.
				/// </summary>
				public static float GetHeroPower(Common.Ai.Unit hero, Common.Ai.StateUnit heroState, Common.Ai.StateWorld state, int toFightTime) {
					float health = heroState.Helth * 1f / hero.states.maxHealth;
					float abilityUsesRatio = 0;
					for (int i = 0; i < hero.GetActiveSlotsCount(); i++) {
						int cdTamoutLeft = heroState.GetSlotState(hero.GetActiveSlot(i), state.time).readiness - state.time;
						cdTamoutLeft -= toFightTime;
						if (cdTamoutLeft < 0) {
							cdTamoutLeft = 0;
						}
						// Each slot contributes 100 / (100 + t³), where t is the cooldown still
						// left at arrival: t = 0 gives 1, t = 5 gives about 0.44 and t = 10 gives
						// about 0.09. The cube is taken in float, so a large t cannot overflow an
						// int.
						abilityUsesRatio += 100f / (100 + (float)cdTamoutLeft * cdTamoutLeft * cdTamoutLeft);
					}
					// The average readiness is mapped into the range 0.8 to 1.0, so cooldowns
					// lower the power by at most 20 percent.
					abilityUsesRatio = 0.8f + 0.2f * abilityUsesRatio / hero.GetActiveSlotsCount();
					float progress = 1 + 3 * state.GetStateTeam(hero.team.index).progress * 0.01f;
					float res = health * abilityUsesRatio * progress;
					return res;
				}
			}

			protected partial class StrategyMoveByPvpLine : StrategyMoveTo {
				private Target target;
				private int laneIndex;

				private const float LaneWidth2 = 25;
				private readonly PvpLane[] lanes;
				private readonly LaneMoveController[] laneControllers;

				public StrategyMoveByPvpLine(int selfIndex, Common.Ai.World world, Common.Ai.StateWorld state, DataSource data, Common.Ai.AiStrategyContext aiStrategyContext)
					: base(data, aiStrategyContext) {
					var self = world.GetUnit(selfIndex);

					int selfSpawnerIndex = -1;
					Common.Ai.Unit selfSpawnerUnit = null;
					int cntSpawnerIndex = -1;
					Common.Ai.Unit cntSpawnerUnit = null;
					// Units with indices from the first tower up to the first creep are treated as
					// buildings. The one with the largest maxHealth on each side serves as that
					// side's lane end; on a tie the first found is kept.
					int firstUnitIndex = world.unitsIndexByType[(int)UnitType.Tower];
					int maxUnitIndex = world.unitsIndexByType[(int)UnitType.Creep];
					for (int i = firstUnitIndex; i < maxUnitIndex; i++) {
						var unit = world.GetUnit(i);

						if (unit.IsInTeam(self)) {
							if ((selfSpawnerUnit == null) || (selfSpawnerUnit.states.maxHealth < unit.states.maxHealth)) {
								selfSpawnerIndex = i;
								selfSpawnerUnit = unit;
							}
						} else {
							if ((cntSpawnerUnit == null) || (cntSpawnerUnit.states.maxHealth < unit.states.maxHealth)) {
								cntSpawnerIndex = i;
								cntSpawnerUnit = unit;
							}
						}
					}

					var nonTrimmedLanes = new List<PvpLane>();
					for (int tIndex = 0; tIndex < world.teams.Length; tIndex++) {
						var team = world.teams[tIndex];
						for (int i = 0; i < team.spawners.Length; i++) {
							var towerLineInfos = new List<TowerLineInfo>();

							var spawner = team.spawners[i];
							if (spawner == null || spawner.wayPoints == null) {
								nonTrimmedLanes.Add(null);
								continue;
							}

							Comparison<TowerLineInfo> cmp;
							var linePoints = new List<Vector2D>(spawner.wayPoints.Length + 2);
							// Each lane line runs from its spawner team's base through the
							// waypoints to the other base. Sorting ascending for this unit's team
							// and descending for the other team orders towers from this unit's
							// base outward in both cases.
							if (self.IsInTeam(team)) {
								cmp = (tInfo1, tInfo2) => tInfo1.laneDist.CompareTo(tInfo2.laneDist);

								linePoints.Add((state.GetUnit(selfSpawnerIndex)).Position);
								linePoints.AddRange(spawner.wayPoints);
								linePoints.Add((state.GetUnit(cntSpawnerIndex)).Position);
							} else {
								cmp = (tInfo1, tInfo2) => tInfo2.laneDist.CompareTo(tInfo1.laneDist);

								linePoints.Add((state.GetUnit(cntSpawnerIndex)).Position);
								linePoints.AddRange(spawner.wayPoints);
								linePoints.Add((state.GetUnit(selfSpawnerIndex)).Position);
							}

							for (int unitIndex = firstUnitIndex; unitIndex < maxUnitIndex; unitIndex++) {
								var towerUnit = world.GetUnit(unitIndex);
								var towerPosition = state.GetUnit(unitIndex).Position;
								float linePos, dist2ToLane;
								linePos = GetLanePosition(linePoints, towerPosition, out dist2ToLane);
								// Only buildings within a squared distance of 25, that is 5 units,
								// of the lane line count as on that lane.
								if (dist2ToLane >= LaneWidth2) {
									continue;
								}

								towerLineInfos.Add(new TowerLineInfo(unitIndex, towerUnit.IsInTeam(self), towerPosition, linePos));
							}

							towerLineInfos.Sort(cmp);

							nonTrimmedLanes.Add(new PvpLane(towerLineInfos.ToArray(), world));
						}
					}

					var lanesList = new List<PvpLane>();
					// Drops empty lanes and any lane whose tower sequence equals one already kept,
					// as happens when spawners of both teams follow the same road, so laneIndex
					// counts only distinct lanes.
					for (int posLaneInd = 0; posLaneInd < nonTrimmedLanes.Count; posLaneInd++) {
						var lane = nonTrimmedLanes[posLaneInd];
						if ((lane == null) || (lane.towers.Length == 0)) {
							continue;
						}
						bool isValid = false;
						for (int prevLaneInd = 0; prevLaneInd < lanesList.Count; prevLaneInd++) {
							var otherLane = lanesList[prevLaneInd];
							if (lane.towers.Length != otherLane.towers.Length) {
								continue;
							}
							isValid = true;
							for (int towerInd = 0; towerInd < otherLane.towers.Length; towerInd++) {
								if (lane.towers[towerInd] != otherLane.towers[towerInd]) {
									isValid = false;
									break;
								}
							}
							if (isValid) {
								break;
							}
						}
						if (!isValid) {
							lanesList.Add(lane);
						}
					}
					lanes = lanesList.ToArray();
					laneControllers = new LaneMoveController[lanes.Length];
					for (int i = 0; i < lanes.Length; i++) {
						laneControllers[i] = new LaneMoveController(lanes[i]);
					}
				}

				public override void Actualize(Common.Ai.Actualizer actualizer) {
					base.Actualize(actualizer);

					for (int i = 0; i < lanes.Length; i++) {
						lanes[i].Actualize(actualizer);
					}
				}

				/// <summary>
				/// laneIndex indexes the trimmed lanes and their controllers, so it must be below
				/// the number of lanes kept.
				/// </summary>
				public void SetTarget(Target target, int laneIndex = 0) {
					this.target = target;
					this.laneIndex = laneIndex;
				}

				public LaneMoveController GetCurLaneController() {
					return laneControllers[laneIndex];
				}

				/// <summary>
				/// Returns true without moving when no time has passed or the unit is busy;
				/// otherwise it sets the destination for the chosen target and lets the base move
				/// there. Any other target value returns false.
				/// </summary>
				protected override bool TickInner(Common.Ai.CommandQueue commandQueue, int selfIndex, Common.Ai.World world, Common.Ai.StateWorld state, int dt) {
					if (dt <= 0) {
						return true;
					}

					var self = world.GetUnit(selfIndex);
					var sSelf = state.GetUnit(selfIndex);

					if (sSelf.BusyToTime > state.time) {
						return true;
					}

					var laneController = laneControllers[laneIndex];

					switch (target) {
						case Target.Shelter:
							data.Destination = laneController.GetShelterPosition(selfIndex, world, state);
							return base.TickInner(commandQueue, selfIndex, world, state, dt);
						case Target.Forefront:
							data.Destination = laneController.GetForefrontPosition(selfIndex, self, world, state);
							return base.TickInner(commandQueue, selfIndex, world, state, dt);
						case Target.Healing:
							data.Destination = laneController.GetHealingPosition(self, sSelf, world, state);
							return base.TickInner(commandQueue, selfIndex, world, state, dt);
					}

					return false;
				}

				/// <summary>
				/// Returns the distance along the polyline to the nearest point on it and reports
				/// the squared gap to that point. Example: points (0,0), (10,0), (10,10) and point
				/// (12,5) give 10 + 5 = 15 with minDist2 4. Ties keep the earlier segment, and
				/// fewer than two points give 0 with float.MaxValue.
				/// </summary>
				public static float GetLanePosition(System.Collections.Generic.IList<Vector2D> linePoints, Vector2D point, out float minDist2) {
					float dist = 0, rDist = 0;
					minDist2 = float.MaxValue;
					for (int i = 1; i < linePoints.Count; i++) {
						var end = linePoints[i];
						var start = linePoints[i - 1];
						var lineSegment = new LineSegment(start, end);
						var projection = lineSegment.GetNearestPoint(point);
						var dist2 = (projection - point).Magnitude2();
						if (dist2 < minDist2) {
							minDist2 = dist2;
							rDist = dist + (projection - start).Magnitude();
						}
						dist += (end - start).Magnitude();
					}

					return rDist;
				}

				public partial class LaneMoveController {
					/// <summary>
					/// Each target position is cached per controller and recomputed at most once
					/// per ZoneRecalcDelay.
					/// </summary>
					private const int ZoneRecalcDelay = 1000; // mSec

					private readonly PvpLane lane;
					private int nextShelterPosRecalcTime;
					private int nextForefrontPosRecalcTime;
					private int nextHealingPosRecalcTime;
					private Vector2D lastShelterPosition;
					private Vector2D lastForefrontPosition;
					private Vector2D lastHealingPosition;
					private int maxAllyTowerI;
					private int minEnemyTowerI;

					public LaneMoveController(PvpLane lane) {
						this.lane = lane;
					}

					/// <summary>
					/// Finds the last living allied tower and the first living enemy tower along
					/// the lane, falling back to 0 and the last index when none is alive. Negative
					/// tower entries are skipped.
					/// </summary>
					private void Prepare(Common.Ai.Unit self, Common.Ai.World world, Common.Ai.StateWorld state) {
						maxAllyTowerI = 0;
						minEnemyTowerI = (lane.towers.Length - 1);
						for (int tI = 0; tI < lane.towers.Length; tI++) {
							var tIndex = lane.towers[tI];

							if ((tIndex < 0) || (!state.GetUnit(tIndex).IsAlive())) {
								continue;
							}

							var tUnit = world.GetUnit(tIndex);
							if (tUnit.IsInTeam(self)) {
								maxAllyTowerI = tI;
							} else if (minEnemyTowerI > tI) {
								minEnemyTowerI = tI;
							}
						}
					}

					public Vector2D GetShelterPosition(int selfIndex, Common.Ai.World world, Common.Ai.StateWorld state) {
						if (nextShelterPosRecalcTime <= state.time) {
							var self = world.GetUnit(selfIndex);
							nextShelterPosRecalcTime = state.time + ZoneRecalcDelay;

							Prepare(self, world, state);

							// The radius adds the tower size to the unit's map radius, plus 1
							// percent, so the point lies just outside the tower.
							float radius = 1.01f * (world.GetUnit(lane.towers[maxAllyTowerI]).states.size + self.map.radius);

							Vector2D frontDir = lane.frontDir[maxAllyTowerI];
							// Past the second tower the offset points back along the front
							// direction. selfIndex % 3 spreads units over three bearings (dy 0, 1,
							// -1), so units next to each other in index order shelter at different
							// spots.
							float horSign = (maxAllyTowerI > 1)? -1 : 1;
							var baringInd = selfIndex % 3;
							float dy = (baringInd == 1)? 1 : ((baringInd == 2)? -1 : 0);
							frontDir.Rotate(new Vector2D(horSign, dy));
							lastShelterPosition = lane.positions[maxAllyTowerI] + radius * frontDir;
						}

						return lastShelterPosition;
					}
				}
			}
		}
	}
}
