/*
 * Holds battle statistics with per-object change tracking, plus a static helper that builds
 * mission data from bytes and part of the nav-mesh movement code. Each StatisticsInfo starts
 * flagged as changed, and its property setters flag it again only when a value differs.
 * StatisticsSummary keeps heroes and teams in dictionaries for lookup and in one shared list for
 * ticking and change checks. SerializeSummary turns changed entries (or all, when full) of teams 1
 * and 2 into protocol models, flags stay set until ClearChanged runs, and Deserialize applies
 * models back, creating missing entries. normalCastInternal searches nav-mesh polygons recursively
 * for the nearest blocking edge along edge normals.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using DBG;
using NoCaseString = System.String;
using Shared;
using Shared.BinarySerializer;
using System.Linq;
using Shared.Battle;

namespace Shared.Battle
{
	public abstract partial class Common
	{
		/// <summary>
		/// The instance constructor does nothing; GetMissionsData is static, so it is called
		/// without an instance and hands the bytes to CommonDataConstructor.
		/// </summary>
		public class MissionsDataDeserializer
		{
			public MissionsDataDeserializer()
			{
			}
			public static MissionsData GetMissionsData(byte[] bytes)
			{
				return CommonDataConstructor<MissionsData>.CreateFromBytes(bytes);
			}
		}
		public partial class NavMeshMovement : IMovement
		{
			/// <summary>
			/// Per-user snapshot kept in the cache: graph and convex polygon node together with a
			/// position, the user's id and team.
			/// </summary>
			public struct NavMeshCachedData
			{
				public Pathfinding.NavMeshGraph Graph;
				public Pathfinding.ConvexPolygonNode Node;
				public Geom2d.Vector Position;
				public ID<IMovementUser> ID;
				public int TeamID;
			}	
			
			/// <summary>
			/// Result of normalCastInternal: Point lies on the hit edge's line, Normal is that
			/// edge's normal and Distance is measured from the origin along it.
			/// </summary>
			private struct RaycastHit
			{
				public Geom2d.Vector Point;
				public Geom2d.Vector Normal;
				public float Distance;
			}

			/// <summary>
			/// The struct comes back as a copy, so changing its fields does not update the cached
			/// entry.
			/// </summary>
			public NavMeshCachedData CachedData(ID<IMovementUser> id)
			{
				return cache[id];
			}

			/// <summary>
			/// Finds the closest edge that blocks teamID within normalDistance of origin, measured
			/// perpendicular to each edge, following non-blocking edges into neighbouring polygons;
			/// returns true and fills hit only when one is found.
			/// </summary>
			private bool normalCastInternal(int teamID, Pathfinding.ConvexPolygonNode node, Geom2d.Vector origin, Geom2d.Vector direction, float normalDistance, out RaycastHit hit)
			{
				hit = new RaycastHit();
				// A missing node or a radius below float.Epsilon ends the search with no hit and a
				// default hit value.
				if(node == null || normalDistance < float.Epsilon )
					return false;

				var ret = false;
				// minDist shrinks as hits are found, so later edges and deeper recursion accept
				// only closer ones.
				var minDist = normalDistance;

				var count = node.EdgesCount;
				for(int i = 0; i < count; ++i)
				{
					var edge = node.Edge(i);

					// Only edges whose line is in front of the origin, at positive signed distance
					// below the best so far, are examined.
					var distance = edge.SignedLineDistance(origin);
					if(distance > 0 && distance < minDist)
					{
						// Foot of the perpendicular from origin to the edge line; e.g. edge
						// (0,0)-(4,0) with unit normal (0,1) and origin (2,1) gives distance 1 and
						// point (2,0).
						var point = origin + distance * (-edge.Normal);
						var startPoint = point - edge.Start;
						var edgeDirection = edge.End - edge.Start;
						edgeDirection /= edge.Magnitude;
						// Position of that foot along the edge from its start; in the example
						// above rayOffset is 2.
						var rayOffset = Geom2d.Vector.Dot(edgeDirection, startPoint);
						// Accepts feet on the edge or up to normalDistance past either end; with
						// magnitude 4 and normalDistance 3, offsets strictly between -3 and 7
						// pass.
						if(rayOffset > -normalDistance && rayOffset < edge.Magnitude + normalDistance)
						{
							// A hit needs an edge that blocks this team and a direction heading
							// into it; e.g. direction (0,-1) against normal (0,1) has dot -1 and
							// counts.
							if(edge.IsBoundary(teamID) && Geom2d.Vector.Dot(edge.Normal, direction) < 0)
							{
								if(distance < minDist)
								{
									hit.Normal = edge.Normal;
									hit.Point = point;
									hit.Distance = distance;
									minDist = distance;
									ret = true;
								}
							}
							else
							{
								RaycastHit tmpHit;
								// Otherwise the neighbouring polygon is searched with the current
								// best distance as its limit, so any hit it returns is closer; a
								// null OtherNode returns false through the check at the top.
								var res = normalCastInternal(teamID, edge.OtherNode, origin, direction, minDist, out tmpHit);
								if(res)
								{
									hit = tmpHit;
									minDist = tmpHit.Distance;
									ret = true;
								}
							}
						}
					}
				}

				return ret;
			}

			private ID<IMovementUser> genNewId()
			{
				// Pre-increment advances the counter before the id is built, so no id reuses the
				// counter's value from before the call.
				return ID<IMovementUser>.DeserializeFrom(++mIdForNextMovementUser);
			}
		}	
	}

	public abstract partial class Common
	{
		/// <summary>
		/// Change flag for statistics; the constructor sets it, so a new object counts as changed
		/// until ClearChanged is called.
		/// </summary>
		public abstract class StatisticsInfo
		{
			private bool mIsChanged;

			public StatisticsInfo()
			{
				SetChanged();
			}

			public bool IsChanged()
			{
				return mIsChanged;
			}

			protected void SetChanged()
			{
				mIsChanged = true;
			}

			public void ClearChanged()
			{
				mIsChanged = false;
			}

			/// <summary>
			/// The base and the hero override both do nothing, yet StatisticsSummary.Tick calls
			/// this on every entry.
			/// </summary>
			public virtual void Tick(IWorldView world)
			{
			}
		}

		public class SummaryTeamStatisticsInfo : StatisticsInfo
		{
			/// <summary>
			/// Starts at -1 but the constructor always overwrites it; being sbyte, it cannot hold
			/// team ids outside -128..127.
			/// </summary>
			public readonly sbyte TeamId = -1;
			public MissionConstants Constants { get; private set; }

			/// <summary>
			/// The -1 start values make the constructor's Experience = 0 differ from the stored
			/// value and pass the next-level check (0 &gt;= -1), so level data is computed on
			/// creation.
			/// </summary>
			private int mExperience = -1;
			private int mLevelStartExperience = -1;
			private int mNextLevelExperience = -1;
			private int mLevel = 0;
			private int mProgress = 0;

			private byte mFragsHero = 0;
			public byte mFragsRoshan = 0;

			public SummaryTeamStatisticsInfo(sbyte teamId, MissionConstants constants)
			{
				TeamId = teamId;
				Constants = constants;
				Experience = 0;
			}

			public int Experience    
			{
				get 
				{
					return mExperience; 
				}
				set 
				{
					if(value > Constants.TeamProgress.MaximumTeamExperience) { value = Constants.TeamProgress.MaximumTeamExperience; }
					if (mExperience != value)
					{
						// GetLevel runs only when the new value reaches the cached next-level
						// threshold or goes down: with cached start 100 and next 200, setting 150
						// keeps the cache while 200 or 120 recompute; between those, mProgress
						// keeps what the last GetLevel call returned.
						if(value >= mNextLevelExperience || mExperience > value)  // increase or decrease cache data
						 	mLevel = Constants.TeamProgress.GetLevel(value, out mLevelStartExperience, out mNextLevelExperience, out mProgress);
						
						mExperience = value;
						SetChanged();
					}
				}
			}

			public int LevelStartExperience    { get { return mLevelStartExperience; } }
			public int NextLevelExperience    { get { return mNextLevelExperience; } }
			public int Level { get { return mLevel; } }
			public int TeamProgress { get { return mProgress; } }

			public byte FragsHero    
			{
				get 
				{
					return mFragsHero; 
				}
				set 
				{
					if (mFragsHero != value)
					{
						mFragsHero = value;
						SetChanged();
					}
				}
			}

			public byte FragsRoshan    
			{
				get 
				{
					return mFragsRoshan; 
				}
				set 
				{
					if (mFragsRoshan != value)
					{
						mFragsRoshan = value;
						SetChanged();
					}
				}
			}

			public Shared.Protocol.SummaryTeamStatisticsModel toProtocolModel()
			{
				// We don't need to send level and LevelStartExperience to client 
				// because we can get LevelStartExperience in client by Experience+NextLevelExperience
				// and level by LevelStartExperience  (level for received values will be calculated on client side)
				var statModel = new Shared.Protocol.SummaryTeamStatisticsModel()
				{
					TeamId = TeamId,

					Experience = mExperience,

					FragsHero = mFragsHero,
					FragsRoshan = mFragsRoshan
				};
				return statModel;
			}

			/// <summary>
			/// Experience goes through its setter, so level data is recomputed and the flag set
			/// when it differs; the frag counts are written to fields and do not set the flag.
			/// </summary>
			public void fromProtocolModel(Shared.Protocol.SummaryTeamStatisticsModel statModel)
			{
				this.Experience = statModel.Experience;
				mFragsHero = statModel.FragsHero;
				mFragsRoshan = statModel.FragsRoshan;
			}
		}

		/// <summary>
		/// Per-hero statistics; each setter flags a change only when the new value differs, so
		/// assigning the same value again stays silent.
		/// </summary>
		public class SummaryHeroStatisticsInfo : StatisticsInfo
		{
			public readonly BattleTopology.PlayerRole Role;
			
			public ID<IEntity> UnitId { get; protected set; }

			private bool mIsActive = false;
			private short mHeroDescriptionId;
			private short mSummonersPowerDescriptionId;
			private string mPlayerName = null;
			private int mGroupId;
			private string mFacebookId = null;
			private string mFacebookEmail = null;

			private byte mFragsHero = 0;
			private byte mFragsAssistHero = 0;
			public short mFragsMinion = 0;
			private byte mFragsBuilding = 0;
			public short mFragsNeutral = 0;

			private byte mKilledByHero = 0;
			public byte mKilledByCreep = 0;
			private byte mKilledByBuilding = 0;
			public byte mKilledByNeutral = 0;

			/// <summary>
			/// Assigns through the setters, but the base constructor has already set the changed
			/// flag; Role is readonly and set only here.
			/// </summary>
			public SummaryHeroStatisticsInfo(BattleTopology.PlayerRole role, ID<IEntity> unitId, short heroId, short summonersPowerId, string playerName, int groupId, string facebookId, string facebookEmail)
			{
				this.Role = role;

				this.UnitId = unitId;
				this.HeroDescriptionId = heroId;
				this.SummonersPowerDescriptionId = summonersPowerId;
				this.PlayerName = playerName;
				this.GroupId = groupId;
				this.FacebookId = facebookId;
				this.FacebookEmail = facebookEmail;
			}

			public short HeroDescriptionId
			{
				get
				{
					return mHeroDescriptionId;
				}
				set
				{
					if (mHeroDescriptionId != value)
					{
						mHeroDescriptionId = value;
						SetChanged();
					}
				}
			}

			public short SummonersPowerDescriptionId
			{
				get
				{
					return mSummonersPowerDescriptionId;
				}
				set
				{
					if (mSummonersPowerDescriptionId != value)
					{
						mSummonersPowerDescriptionId = value;
						SetChanged();
					}
				}
			}

			public bool IsActive
			{
				get { return mIsActive; }
				set
				{
					if (mIsActive != value)
					{
						mIsActive = value;
						SetChanged();
					}
				}
			}

			public string PlayerName
			{
				get { return mPlayerName; }
				set
				{
					if (mPlayerName != value)
					{
						mPlayerName = value;
						SetChanged();
					}
				}
			}
			
			public int GroupId
			{
				get { return mGroupId; }
				set
				{
					if (mGroupId != value)
					{
						mGroupId = value;
						SetChanged();
					}
				}
			}

			public string FacebookId
			{
				get { return mFacebookId; }
				set
				{
					if (mFacebookId != value)
					{
						mFacebookId = value;
						SetChanged();
					}
				}
			}

			public string FacebookEmail
			{
				get { return mFacebookEmail; }
				set
				{
					if (mFacebookEmail != value)
					{
						mFacebookEmail = value;
						SetChanged();
					}
				}
			}
			
			public byte FragsHero
			{
				get 
				{
					return mFragsHero;
				}
				set
				{
					if (mFragsHero != value)
					{
						mFragsHero = value;
						SetChanged();
					}
				}
			}

			public byte FragsAssistHero
			{
				get 
				{
					return mFragsAssistHero;
				}
				set
				{
					if (mFragsAssistHero != value)
					{
						mFragsAssistHero = value;
						SetChanged();
					}
				}
			}

			public short FragsMinion    
			{
				get 
				{
					return mFragsMinion; 
				}
				set 
				{
					if (mFragsMinion != value)
					{
						mFragsMinion = value;
						SetChanged();
					}
				}
			}

			public byte FragsBuilding    
			{
				get 
				{
					return mFragsBuilding; 
				}
				set 
				{
					if (mFragsBuilding != value)
					{
						mFragsBuilding = value;
						SetChanged();
					}
				}
			}

			public short FragsNeutral    
			{
				get 
				{
					return mFragsNeutral; 
				}
				set 
				{
					if (mFragsNeutral != value)
					{
						mFragsNeutral = value;
						SetChanged();
					}
				}
			}

			public byte KilledByHero    
			{
				get 
				{
					return mKilledByHero; 
				}
				set 
				{
					if (mKilledByHero != value)
					{
						mKilledByHero = value;
						SetChanged();
					}
				}
			}

			public byte KilledByCreep    
			{
				get 
				{
					return mKilledByCreep; 
				}
				set 
				{
					if (mKilledByCreep != value)
					{
						mKilledByCreep = value;
						SetChanged();
					}
				}
			}

			public byte KilledByBuilding    
			{
				get 
				{
					return mKilledByBuilding; 
				}
				set 
				{
					if (mKilledByBuilding != value)
					{
						mKilledByBuilding = value;
						SetChanged();
					}
				}
			}

			public byte KilledByNeutral    
			{
				get 
				{
					return mKilledByNeutral; 
				}
				set 
				{
					if (mKilledByNeutral != value)
					{
						mKilledByNeutral = value;
						SetChanged();
					}
				}
			}

			/// <summary>
			/// fragsCreep is filled from mFragsMinion, so protocol and local names differ; keep the
			/// pairs aligned when fields are added.
			/// </summary>
			public Shared.Protocol.SummaryHeroStatisticsModel toProtocolModel()
			{
				var statModel = new Shared.Protocol.SummaryHeroStatisticsModel
				{
					role = this.Role,

					UnitId = this.UnitId,

					HeroDescriptionId = this.mHeroDescriptionId,
					SummonersPowerDescriptionId = this.mSummonersPowerDescriptionId,

					IsActive = this.IsActive,

					playerName = this.PlayerName,
					groupId = this.GroupId,
					facebookId = this.FacebookId,
					facebookEmail = this.FacebookEmail,

					fragsHero = this.mFragsHero,
					fragsAssistHero = this.FragsAssistHero,
					fragsCreep = this.mFragsMinion,
					fragsBuilding = this.mFragsBuilding,
					fragsNeutral = this.mFragsNeutral,

					killedByHero = this.mKilledByHero,
					killedByCreep = this.mKilledByCreep,
					killedByBuilding = this.mKilledByBuilding,
					killedByNeutral = this.mKilledByNeutral
				};
				return statModel;
			}

			/// <summary>
			/// Writes straight to fields, bypassing the setters, so applying a model does not set
			/// the changed flag; FragsAssistHero is the one value set through its property, and
			/// Role is not read.
			/// </summary>
			public void fromProtocolModel(Shared.Protocol.SummaryHeroStatisticsModel statModel)
			{
				this.mFragsHero = statModel.fragsHero;
				this.FragsAssistHero = statModel.fragsAssistHero;
				this.mFragsMinion = statModel.fragsCreep;
				this.mFragsBuilding = statModel.fragsBuilding;
				this.mFragsNeutral = statModel.fragsNeutral;

				this.mKilledByHero = statModel.killedByHero;
				this.mKilledByCreep = statModel.killedByCreep;
				this.mKilledByBuilding = statModel.killedByBuilding;
				this.mKilledByNeutral = statModel.killedByNeutral;

				this.UnitId = statModel.UnitId;

				this.mHeroDescriptionId = statModel.HeroDescriptionId;
				this.mSummonersPowerDescriptionId = statModel.SummonersPowerDescriptionId;
				
				this.mIsActive = statModel.IsActive;

				this.mPlayerName = statModel.playerName;
				this.mGroupId = statModel.groupId;
				this.mFacebookId = statModel.facebookId;
				this.mFacebookEmail = statModel.facebookEmail;
			}

			public override void Tick(IWorldView world)
			{
			}

			/// <summary>
			/// Identity values go through the constructor and CopyTo adds the counters and
			/// IsActive; the clone starts flagged as changed from the base constructor.
			/// </summary>
			public SummaryHeroStatisticsInfo Clone()
			{
				var clone = new SummaryHeroStatisticsInfo(Role, this.UnitId, this.HeroDescriptionId, this.SummonersPowerDescriptionId, this.PlayerName, this.GroupId, this.FacebookId, this.FacebookEmail);
				this.CopyTo(clone);
				return clone;
			}

			/// <summary>
			/// Copies only the frag and death counters and IsActive; UnitId, description ids, names
			/// and the other identity values of the target stay as they are, and each setter flags
			/// the target only for values that differ.
			/// </summary>
			public void CopyTo(SummaryHeroStatisticsInfo to)
			{
				to.FragsHero = this.FragsHero;
				to.FragsAssistHero = this.FragsAssistHero;
				to.FragsMinion = this.FragsMinion;
				to.FragsBuilding = this.FragsBuilding;
				to.FragsNeutral = this.FragsNeutral;

				to.KilledByHero = this.KilledByHero;
				to.KilledByCreep = this.KilledByCreep;
				to.KilledByBuilding = this.KilledByBuilding;
				to.KilledByNeutral = this.KilledByNeutral;

				to.IsActive = this.IsActive;
			}
		}

		/// <summary>
		/// Keeps heroes by unit id and teams by team id in dictionaries, plus one list of both
		/// kinds in creation order that Tick, HasChanged and ClearChanged walk.
		/// </summary>
		public class StatisticsSummary : IStatisticsSummary
		{
			private Dictionary<int, SummaryTeamStatisticsInfo> _summaryTeamsStat = new Dictionary<int, SummaryTeamStatisticsInfo>();
			private Dictionary<ID<IEntity>, SummaryHeroStatisticsInfo> _summaryPlayersStat = new Dictionary<ID<IEntity>, SummaryHeroStatisticsInfo>();
			private List<Common.StatisticsInfo> _statInfo = new List<StatisticsInfo>();
			private Dictionary<BattleTopology.PlayerRole, bool> _initialUpdate = new Dictionary<BattleTopology.PlayerRole, bool>();
			private IWorldView mWorld;
			private int mWinnerTeam;
			
			public StatisticsSummary()
			{
			}

			/// <summary>
			/// Must run before any team entry is created, since GetSummaryTeam reads
			/// MissionConstants from this world.
			/// </summary>
			public void SetWorld(IWorldView world)
			{
				mWorld = world;
			}

			/// <summary>
			/// Called once per player; players on the same team reuse one entry, so this yields one
			/// entry per distinct team id.
			/// </summary>
			public void ConstructTeamsStatictics(BattleTopology topology)
			{
				foreach (var player in topology.Enumerate())
					GetSummaryTeam(player);
			}

			/// <summary>
			/// An invalid role or id asserts and returns null; an id already present returns the
			/// stored entry unchanged, ignoring the other arguments.
			/// </summary>
			public SummaryHeroStatisticsInfo ConstructHeroStatictics(BattleTopology.PlayerRole role, ID<IEntity> id, short heroId, short summonersPowerId, string playerName, int groupId, string facebookId, string facebookEmail)
			{
				if (!role.IsValid || !id.IsValid) {
					Diagnostics.Assert(false, "Trying to get statistics for role: {0}, id: {1}", role, id);
					return null;
				}
				SummaryHeroStatisticsInfo summary = null;
				if (!_summaryPlayersStat.TryGetValue(id, out summary))
				{
					summary = new SummaryHeroStatisticsInfo(role, id, heroId, summonersPowerId, playerName, groupId, facebookId, facebookEmail);
					this._summaryPlayersStat.Add(id, summary);
					this._statInfo.Add(summary);
				}
				return summary;
			}

			public void FinishBattle(int winnerId)
			{
				mWinnerTeam = winnerId;
			}

			public SummaryHeroStatisticsInfo GetSummaryHero(ID<IEntity> id)
			{
				if (!id.IsValid) {
					Diagnostics.Assert(false, "Trying to get statistics for id: {0}", id);
					return null;
				}

				SummaryHeroStatisticsInfo summary = null;
				// A missing id leaves summary null, so unknown heroes give null.
				_summaryPlayersStat.TryGetValue(id, out summary);
				return summary;
			}

			public int WinnerTeamId    { get { return mWinnerTeam; } }

			public SummaryTeamStatisticsInfo GetSummaryTeam(BattleTopology.PlayerRole role)
			{
				return GetSummaryTeam(role.TeamId);
			}
			
			/// <summary>
			/// Created on first request; the id is cast to sbyte, so 200 would be stored as TeamId
			/// -56 while the dictionary key stays 200.
			/// </summary>
			public SummaryTeamStatisticsInfo GetSummaryTeam(int teamId)
			{
				SummaryTeamStatisticsInfo summary = null;
				if (!_summaryTeamsStat.TryGetValue(teamId, out summary))
				{
					summary = new SummaryTeamStatisticsInfo((sbyte)teamId, mWorld.MissionConstants);
					this._summaryTeamsStat.Add(teamId, summary);
					this._statInfo.Add(summary);
				}
				return summary;
			}

			/// <summary>
			/// Yields in dictionary enumeration order, which is not guaranteed to follow insertion.
			/// </summary>
			public IEnumerable<SummaryHeroStatisticsInfo> EnumHeroesSummary()
			{
				foreach (KeyValuePair<ID<IEntity>, SummaryHeroStatisticsInfo> pair in this._summaryPlayersStat)
				    yield return pair.Value;
			}

			public IEnumerable<SummaryTeamStatisticsInfo> EnumTeamsSummary()
			{
				foreach (KeyValuePair<int, SummaryTeamStatisticsInfo> pair in this._summaryTeamsStat)
					yield return pair.Value;
			}

			public void Tick(IWorldView world)
			{
				foreach (StatisticsInfo info in this._statInfo)
					info.Tick(world);
			}

			/// <summary>
			/// Builds a delta: entries flagged as changed, or all of them when full is true,
			/// limited to teams 1 and 2 (heroes by their role's team). Lists are created lazily and
			/// the result is null when nothing qualifies; flags are not cleared here.
			/// </summary>
			public Shared.Protocol.StatisticsModel SerializeSummary(bool full)
			{
				List<Shared.Protocol.SummaryHeroStatisticsModel> playerStats = null;
				foreach (KeyValuePair<ID<IEntity>, SummaryHeroStatisticsInfo> pair in this._summaryPlayersStat)
				{
					if (pair.Value.IsChanged() || full)
					{
						if (IsValidTeam(pair.Value.Role.TeamId))
						{
							Shared.Protocol.SummaryHeroStatisticsModel statModel = pair.Value.toProtocolModel();
							if (playerStats == null)
								playerStats = new List<Shared.Protocol.SummaryHeroStatisticsModel>();
							playerStats.Add(statModel);
						}
					}
				}

				List<Shared.Protocol.SummaryTeamStatisticsModel> teamStats = null;
				foreach (KeyValuePair<int, SummaryTeamStatisticsInfo> pair in this._summaryTeamsStat)
				{
					if (pair.Value.IsChanged() || full)
					{
						if (IsValidTeam(pair.Key))
						{
							Shared.Protocol.SummaryTeamStatisticsModel statModel = pair.Value.toProtocolModel();
							if (teamStats == null)
								teamStats = new List<Shared.Protocol.SummaryTeamStatisticsModel>();
							teamStats.Add(statModel);
						}
					}
				}

				Shared.Protocol.StatisticsModel model = null;
				if (playerStats != null || teamStats != null)
				{
					model = new Shared.Protocol.StatisticsModel();
					model.mWinnerId = mWinnerTeam;
					if (playerStats != null)
						model.summaryPlayers = playerStats.ToArray();

					if (teamStats != null)
						model.summaryTeams = teamStats.ToArray();
				}
				return model;
			}

			private bool IsValidTeam(int teamId)
			{
				// Only team ids 1 and 2 count; e.g. a hero whose role has team 0 is never
				// serialized.
				return teamId == 1 || teamId == 2;
			}

			/// <summary>
			/// A null model is ignored. Missing heroes are created from the model's identity values
			/// before it is applied, and team entries come from GetSummaryTeam, which needs
			/// SetWorld first.
			/// </summary>
			public void Deserialize(MissionConstants constants, Shared.Protocol.StatisticsModel model)
			{
				if(model == null)
					return;
				
				if (model.summaryPlayers != null)
				{
					for (int i = 0; i < model.summaryPlayers.Length; ++i)
					{
						Shared.Protocol.SummaryHeroStatisticsModel statModel = model.summaryPlayers[i];
						SummaryHeroStatisticsInfo summary = this.GetSummaryHero(statModel.UnitId);

						if(summary == null)
						{
							summary = this.ConstructHeroStatictics(statModel.role, statModel.UnitId, statModel.HeroDescriptionId, statModel.SummonersPowerDescriptionId, statModel.playerName, statModel.groupId, statModel.facebookId, statModel.facebookEmail);
						}
						summary.fromProtocolModel(statModel);
					}
				}

				if (model.summaryTeams != null)
				{
					for (int i = 0; i < model.summaryTeams.Length; ++i)
					{
						Shared.Protocol.SummaryTeamStatisticsModel statModel = model.summaryTeams[i];
						SummaryTeamStatisticsInfo summary = this.GetSummaryTeam(statModel.TeamId);
						summary.fromProtocolModel(statModel);
					}
				}
			}

			/// <summary>
			/// True as soon as any hero or team entry is flagged; false for an empty summary.
			/// </summary>
			public bool HasChanged()
			{
				foreach (StatisticsInfo info in this._statInfo)
				{
					if(info.IsChanged())
						return true;
				}

				return false;
			}

			/// <summary>
			/// Clears every entry's flag, so the next non-full SerializeSummary returns only later
			/// changes.
			/// </summary>
			public void ClearChanged()
			{
				foreach (StatisticsInfo info in this._statInfo)
					info.ClearChanged();
			}
		}
	}
}
