/*
 * Holds per-tick working state for the AI strategy layer. AiStrategyContext bundles a collision
 * context, a PvP context, an x-sorted unit index and hero statistics, plus per-entity plan maps.
 * OnNewTick clears the collision and PvP data. UnistXSorted.Update separately rebuilds an
 * x-ordered index of units so that a position can be found by binary search. One visualizer client
 * is created lazily and shared through a static field.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Shared.Battle
{
	public abstract partial class Common
	{
		protected partial class Ai
		{
			protected const float EPS = 0.01f;
			protected const float EPS2 = 0.0001f;
			public const int UnitTypesCount = 6;

			protected static class Global
			{
				/// <summary>
				/// Multiply an angle in degrees by this to get radians, e.g. 90 * DegToRad ≈
				/// 1.5708.
				/// </summary>
				public const float DegToRad = (float)(Math.PI / 180.0);
			}

			/// <summary>
			/// Status tag masks the AI looks for among a unit's statuses: bits of the tag part of
			/// StatusFlags. A blinkable status is the root or slow a dash leaves on its target.
			/// </summary>
			protected enum STATUS_TAG : uint
			{
				/// <summary>
				/// Shifts 1 left by the numeric value of StatusFlags.RootAndSlow, so the mask is a
				/// single bit whose position equals that flag's value.
				/// </summary>
				TAG_BLINKABLE = 1 << (int)StatusFlags.RootAndSlow
			}
			
			/// <summary>
			/// Shared instance of ResourcesEmpty, an IResources implementation that declares no
			/// members of its own.
			/// </summary>
			public static readonly Ai.IResources EmptyResources = new ResourcesEmpty();
			
			private static Ai.VisualizerClient visualizerClient;
			/// <summary>
			/// Creates the static client on the first call and returns that same instance on every
			/// later call.
			/// </summary>
			protected static Ai.VisualizerClient GetVizualizer()
			{
				if (visualizerClient == null)
				{
					visualizerClient = new Ai.VisualizerClient ();
				}
				return visualizerClient;
			}
			
			protected class ResourcesEmpty : Ai.IResources
			{
				
			}

			/// <summary>
			/// Per-AI strategy state built once from a World and reused across ticks; only the
			/// collision and PvP parts are reset in OnNewTick.
			/// </summary>
			protected class AiStrategyContext
			{
				public readonly StrategyCollisionContext colisionContext;
				public readonly StrategyPvpContext pvpContext;
				public readonly UnistXSorted xSortedUnits;
				public readonly HeroesPredictionStatistics heroesStatistics;

				/// <summary>
				/// Keyed by entity id; nothing in this class adds to or clears these two maps, so
				/// their entries survive OnNewTick.
				/// </summary>
				public readonly Dictionary<ID<IEntity>, ScenarioTreeNode> plans;
				public readonly Dictionary<ID<IEntity>, StrategyScenario> planStrategies;

				public AiStrategyContext(Ai.World world)
				{
					colisionContext = new StrategyCollisionContext();
					pvpContext = new StrategyPvpContext(world);
					heroesStatistics = new HeroesPredictionStatistics();
					xSortedUnits = new UnistXSorted();

					plans = new Dictionary<ID<IEntity>, ScenarioTreeNode>();
					planStrategies = new Dictionary<ID<IEntity>, StrategyScenario>();
				}

				public void Actualize(Actualizer actualizer)
				{
					heroesStatistics.Actualize(actualizer);
				}

				/// <summary>
				/// The world and state arguments are not read here; xSortedUnits and
				/// heroesStatistics are left unchanged.
				/// </summary>
				public void OnNewTick(Ai.World world, StateWorld state)
				{
					colisionContext.Clear();
					pvpContext.Clear();
				}


			}

			/// <summary>
			/// Keeps unit indices ordered by their x position in StateWorld, together with the
			/// largest unit size seen in the same pass.
			/// </summary>
			protected class UnistXSorted
			{
				private UnitXData[] unitsData;
				private readonly UnitXCordComparer xComparer = new UnitXCordComparer();

				public UnistXSorted()
				{
					unitsData = new UnitXData[100];
				}

				private int uCount;
				private float maxSize;

				public void Update(Ai.World world, StateWorld state)
				{
					// When there are more units than slots, the buffer is replaced with one twice
					// the unit count, e.g. 150 units against 100 slots gives 300. Old entries are
					// not copied because every slot below uCount is rewritten below.
					uCount = world.GetUnitsCount();
					if(unitsData.Length < uCount)
					{
						unitsData = new UnitXData[uCount * 2];
					}
					maxSize = 0;
					for(int i = 0; i < world.GetUnitsCount(); i++)
					{
						unitsData[i] = new UnitXData(i, state.GetUnit(i).Position.x);
						var size = world.GetUnit(i).states.size;
						if(size > maxSize)
						{
							maxSize = size;
						}
					}
					// Only the first uCount entries are sorted, so leftover slots past the count
					// never affect positions; afterwards, position i holds the unit with the i-th
					// smallest x.
					Array.Sort(unitsData, 0, uCount, xComparer);
				}

				public float GetMaxSize()
				{
					return maxSize;
				}

				/// <summary>
				/// Maps a position in the sorted order back to the unit's index in the World.
				/// </summary>
				public int GetUnitIndex(int positionIndex)
				{
					return unitsData[positionIndex].index;
				}


				private struct UnitXData
				{
					public readonly int index;
					public readonly float x;

					public UnitXData(int index, float x)
					{
						this.index = index;
						this.x = x;
					}
				}

				private class UnitXCordComparer : IComparer<UnitXData>
				{
					public int Compare(UnitXData i1, UnitXData i2)
					{
						return i1.x.CompareTo(i2.x);
					}
				}

				/// <summary>
				/// Narrows [min, max] by halving until the bounds are adjacent, then returns min,
				/// or returns middle on an exact match. With xs 1,3,5,7 and x = 4, min moves to 1,
				/// max moves to 2, and the result is 1.
				/// </summary>
				public int GetXPositionIndex(float x)
				{
					var min = 0;
					var max = uCount - 1;
					while(max - min > 1)
					{
						var middle = (min + max)/2;
						if(x == unitsData[middle].x)
						{
							return middle;
						}
						else if(x < unitsData[middle].x)
						{
							max = middle;
						}
						else
						{
							min = middle;
						}
					}
					return min;
				}
			}

			/// <summary>
			/// Per-team PvP bookkeeping, with arrays indexed by team.index and sized from
			/// world.teams when constructed.
			/// </summary>
			protected class StrategyPvpContext
			{
				private readonly int[] teamForesters;
				private readonly Dictionary<ID<IEntity>, int>[] heroOnLaneTimes;

				public StrategyPvpContext(Ai.World world)
				{
					teamForesters = new int[world.teams.Length];
					heroOnLaneTimes = new Dictionary<ID<IEntity>, int>[world.teams.Length];
					for(int i = 0; i < heroOnLaneTimes.Length; i++)
					{
						heroOnLaneTimes[i] = new Dictionary<ID<IEntity>, int>();
					}
				}

				/// <summary>
				/// Sets every team's forester to -1, which GetForesteIndex then returns until
				/// SetForester is called; hero lane times are not cleared.
				/// </summary>
				public void Clear()
				{
					for(int i = 0; i < teamForesters.Length; i++)
					{
						teamForesters[i] = -1;
					}
				}

				public void SetHeroOnLane(Ai.Unit hero, int time)
				{
					heroOnLaneTimes[hero.team.index][hero.id] = time;
				}

				public int GetHeroOnLaneTime(Ai.Unit hero)
				{
					int onLane;
					// A hero with no recorded time leaves onLane at its default, so the method
					// returns 0.
					heroOnLaneTimes[hero.team.index].TryGetValue(hero.id, out onLane);
					return onLane;
				}

				public void SetForester(int unitIndex, Ai.Team team)
				{
					teamForesters[team.index] = unitIndex;
				}

				public int GetForesteIndex(Ai.Team team)
				{
					return teamForesters[team.index];
				}
			}

			/// <summary>
			/// Records, per unit index, which unit it is avoiding and on which side.
			/// </summary>
			protected class StrategyCollisionContext
			{

				private UnitAvoidance[] unitsAvoidance;
				public StrategyCollisionContext()
				{
					unitsAvoidance = new UnitAvoidance[100];
				}

				/// <summary>
				/// The array grows to twice selfIndex when that index is out of range. The target
				/// is stored plus one so that a zeroed slot after Clear reads as "no record".
				/// </summary>
				public void PutAvoidance(int selfIndex, int targetIndex, bool side)
				{
					if(selfIndex >= unitsAvoidance.Length)
					{
						var newData = new UnitAvoidance[selfIndex * 2];
						Array.Copy(unitsAvoidance, 0, newData, 0, unitsAvoidance.Length);
						unitsAvoidance = newData;
					}
					unitsAvoidance[selfIndex] = new UnitAvoidance(targetIndex + 1, side);
				}

				/// <summary>
				/// Reads the target's own record. It returns true only when that target is avoiding
				/// selfIndex and picked a side other than the one given.
				/// </summary>
				public bool IsProblemAvoidanceSide(int selfIndex, int targetIndex, bool side)
				{
					var av = unitsAvoidance[targetIndex];
					if(av.unitIndex - 1 != selfIndex)
					{
						return false;
					}
					return av.side != side;

				}

				private struct UnitAvoidance
				{
					public readonly int unitIndex;
					public readonly bool side;

					public UnitAvoidance(int unitIndex, bool side)
					{
						this.unitIndex = unitIndex;
						this.side = side;
					}
				}

				public void Clear()
				{
					Array.Clear(unitsAvoidance, 0, unitsAvoidance.Length);
				}
			}

			protected partial class Actualizer
			{
				private readonly World oldWorld;
				public readonly World world;
				private readonly int[] indexesMap;

				/// <summary>
				/// Keeps an index map together with the previous and current World; only the
				/// current world is public.
				/// </summary>
				public Actualizer(int[] indexesMap, World oldWorld, World world)
				{
					this.indexesMap = indexesMap;
					this.oldWorld = oldWorld;
					this.world = world;
				}
			}


		};
	}
}
