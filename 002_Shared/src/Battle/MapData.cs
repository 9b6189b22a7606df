using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Geom2d;

namespace Shared.Battle
{
	/// <summary>
	/// The rules of a mission that the map carries: experience, assistance, activity checks and
	/// the target weights of the human-like target selector. Times are in seconds in the map.
	/// </summary>
	public class MissionConstants
	{
		/// <summary>
		/// A piecewise linear function given by (X, Y) points in ascending X.
		/// </summary>
		public class WeightTable
		{
			private readonly float[] mX;
			private readonly float[] mY;

			public WeightTable(float[] x, float[] y)
			{
				mX = x;
				mY = y;
			}

			/// <summary>
			/// Clamped to the first and last point; an empty table weighs 1.
			/// </summary>
			public float Interpolate(float x)
			{
				if (mX.Length == 0) return 1.0f;
				if (x <= mX[0]) return mY[0];
				for (int i = 1; i < mX.Length; i++)
				{
					if (x <= mX[i])
						return mY[i - 1] + (mY[i] - mY[i - 1]) * (x - mX[i - 1]) / (mX[i] - mX[i - 1]);
				}
				return mY[mY.Length - 1];
			}

			internal static WeightTable Read(StorageFolder folder)
			{
				var x = new List<float>();
				var y = new List<float>();
				if (folder != null)
				{
					foreach (var item in folder.Items)
					{
						var point = item as StorageFolder;
						if (point == null) continue;
						x.Add(point.GetItemAsFloat("X"));
						y.Add(point.GetItemAsFloat("Y"));
					}
				}
				return new WeightTable(x.ToArray(), y.ToArray());
			}
		}

		/// <summary>
		/// Team levels: LevelExperience[i] is the experience at which level i + 1 starts.
		/// </summary>
		public class TeamProgressTable
		{
			private readonly int[] mLevelExperience;

			public TeamProgressTable(int[] levelExperience)
			{
				mLevelExperience = levelExperience.Length > 0 ? levelExperience : new[] { 0 };
			}

			public int MaxLevel { get { return mLevelExperience.Length; } }
			public int MaximumTeamExperience { get { return mLevelExperience[mLevelExperience.Length - 1]; } }

			/// <summary>
			/// The level of the experience, its bounds and the team progress: the percent of the
			/// maximum team experience its level starts at (the last level is full).
			/// </summary>
			public int GetLevel(int experience, out int levelStartExperience, out int nextLevelExperience, out int progress)
			{
				int level = 1;
				while (level < mLevelExperience.Length && experience >= mLevelExperience[level])
					level++;
				levelStartExperience = mLevelExperience[level - 1];
				if (level == mLevelExperience.Length)
				{
					nextLevelExperience = int.MaxValue;
					progress = 100;
				}
				else
				{
					nextLevelExperience = mLevelExperience[level];
					progress = 100 * levelStartExperience / MaximumTeamExperience;
				}
				return level;
			}
		}

		/// <summary>
		/// Coefficients of the experience for killing the same team's heroes in a row.
		/// </summary>
		public class SerialKillingTable
		{
			private readonly float[] mCoeffs;

			public SerialKillingTable(float[] coeffs)
			{
				mCoeffs = coeffs;
			}

			public int GetSerialCoeffsCount { get { return mCoeffs.Length; } }

			/// <summary>
			/// The last coefficient holds for longer series; with none, 1.
			/// </summary>
			public float GetCoefficient(int serialKillCount)
			{
				if (mCoeffs.Length == 0) return 1.0f;
				return mCoeffs[Math.Max(0, Math.Min(serialKillCount, mCoeffs.Length - 1))];
			}
		}

		public float AssistanceRadiusToGiveExp = 10;
		public DeltaTime AssistanceTimeToKill = DeltaTime.FromSeconds(10);
		public DeltaTime IndirectAssistanceTimeToKill = DeltaTime.FromSeconds(5);
		public float HeroKillBallanceCoefficient;
		public DeltaTime TimedExperienceTimeout = DeltaTime.FromSeconds(10);
		public int TimedExperienceValue;
		public DeltaTime AiActivationStartBatlleTime = DeltaTime.FromSeconds(10);
		public DeltaTime AiActivationDisconnectTime = DeltaTime.FromSeconds(10);
		public DeltaTime PlayersCheckPeriod = DeltaTime.FromSeconds(5);
		public DeltaTime PlayersInactivityPeriod = DeltaTime.FromSeconds(60);
		public DeltaTime ShortDPSCounter = DeltaTime.FromSeconds(3);
		public DeltaTime LongDPSCounter = DeltaTime.FromSeconds(10);
		public TeamProgressTable TeamProgress = new TeamProgressTable(new[] { 0 });
		public SerialKillingTable SerialKilling = new SerialKillingTable(new float[0]);
		public WeightTable DistancePriorityWeightTable = new WeightTable(new float[0], new float[0]);
		public WeightTable HealthPriorityWeightTable = new WeightTable(new float[0], new float[0]);

		/// <summary>
		/// Missing items keep their defaults.
		/// </summary>
		public static MissionConstants Read(StorageFolder folder)
		{
			var c = new MissionConstants();
			if (folder == null) return c;
			c.AssistanceRadiusToGiveExp = folder.GetItemAsFloat("AssistanceRadiusToGiveExp", c.AssistanceRadiusToGiveExp);
			c.AssistanceTimeToKill = Seconds(folder, "AssistanceTimeToKill", c.AssistanceTimeToKill);
			c.IndirectAssistanceTimeToKill = Seconds(folder, "IndirectAssistanceTimeToKill", c.IndirectAssistanceTimeToKill);
			c.HeroKillBallanceCoefficient = folder.GetItemAsFloat("HeroKillBallanceCoefficient", c.HeroKillBallanceCoefficient);
			c.TimedExperienceTimeout = Seconds(folder, "TimedExperienceTimeout", c.TimedExperienceTimeout);
			c.TimedExperienceValue = folder.GetItemAsInt("TimedExperienceValue", c.TimedExperienceValue);
			c.AiActivationStartBatlleTime = Seconds(folder, "AiActivationStartBatlleTime", c.AiActivationStartBatlleTime);
			c.AiActivationDisconnectTime = Seconds(folder, "AiActivationDisconnectTime", c.AiActivationDisconnectTime);
			c.PlayersCheckPeriod = Seconds(folder, "PlayersCheckPeriod", c.PlayersCheckPeriod);
			c.PlayersInactivityPeriod = Seconds(folder, "PlayersInactivityPeriod", c.PlayersInactivityPeriod);
			c.ShortDPSCounter = Seconds(folder, "ShortDPSCounter", c.ShortDPSCounter);
			c.LongDPSCounter = Seconds(folder, "LongDPSCounter", c.LongDPSCounter);
			var levels = folder.GetFolder("TeamProgress");
			if (levels != null)
			{
				var experience = new List<int>();
				foreach (var item in levels.Items) experience.Add(item.asInt());
				c.TeamProgress = new TeamProgressTable(experience.ToArray());
			}
			var serial = folder.GetFolder("SerialKilling");
			if (serial != null)
			{
				var coeffs = new List<float>();
				foreach (var item in serial.Items) coeffs.Add(item.asFloat());
				c.SerialKilling = new SerialKillingTable(coeffs.ToArray());
			}
			c.DistancePriorityWeightTable = WeightTable.Read(folder.GetFolder("DistancePriorityWeightTable"));
			c.HealthPriorityWeightTable = WeightTable.Read(folder.GetFolder("HealthPriorityWeightTable"));
			return c;
		}

		private static DeltaTime Seconds(StorageFolder folder, string name, DeltaTime defValue)
		{
			return folder.GetItem(name) != null ? DeltaTime.FromSeconds(folder.GetItemAsFloat(name)) : defValue;
		}
	}

	/// <summary>
	/// How long a dead hero waits: a fixed time early, growing with the team's progress in the
	/// mid game, and with the battle's length late (seconds).
	/// </summary>
	public class RespawnCoefficients
	{
		public float PrimaryRespawnTime;
		public float TeamProgressCoefficient;
		public float MidGameStartTime;
		public float BaseRespawnTimeCoefficient = 1;
		public float CMCoefficient;
		public float EndingRespawnTime;

		public static RespawnCoefficients Read(StorageFolder folder)
		{
			var c = new RespawnCoefficients();
			if (folder == null) return c;
			c.PrimaryRespawnTime = folder.GetItemAsFloat("PrimaryRespawnTime", c.PrimaryRespawnTime);
			c.TeamProgressCoefficient = folder.GetItemAsFloat("TeamProgressCoefficient", c.TeamProgressCoefficient);
			c.MidGameStartTime = folder.GetItemAsFloat("MidGameStartTime", c.MidGameStartTime);
			c.BaseRespawnTimeCoefficient = folder.GetItemAsFloat("BaseRespawnTimeCoefficient", c.BaseRespawnTimeCoefficient);
			c.CMCoefficient = folder.GetItemAsFloat("CMCoefficient", c.CMCoefficient);
			c.EndingRespawnTime = folder.GetItemAsFloat("EndingRespawnTime", c.EndingRespawnTime);
			return c;
		}
	}

	/// <summary>
	/// Spawn points whose units are invulnerable while their master spawn point lives.
	/// </summary>
	public class SpawnPointsGraph
	{
		public struct Edge
		{
			public ID<SpawnPointData> Master;
			public ID<SpawnPointData> SpawnPoint;
		}

		public Edge[] Graph = new Edge[0];

		public static SpawnPointsGraph Read(StorageFolder folder)
		{
			var graph = new SpawnPointsGraph();
			if (folder == null) return graph;
			var edges = new List<Edge>();
			foreach (var item in folder.Items)
			{
				var edge = item as StorageFolder;
				if (edge == null) continue;
				edges.Add(new Edge {
					Master = ID<SpawnPointData>.DeserializeFrom(edge.GetItemAsInt("Master")),
					SpawnPoint = ID<SpawnPointData>.DeserializeFrom(edge.GetItemAsInt("SpawnPoint")) });
			}
			graph.Graph = edges.ToArray();
			return graph;
		}
	}

	/// <summary>
	/// A place of the map where units appear: a team's heroes, a wave of minions walking its
	/// waypoints, neutral monsters, a glyph.
	/// </summary>
	public class SpawnPointData
	{
		public int ID;
		public SpawnPointType SpawnPointType;
		public int Team;
		public Vector Position;
		public Vector[] WayPoints = new Vector[0];
		public List<Trusted.UnitSpawnData> SpawnData = new List<Trusted.UnitSpawnData>();
		public float StartDelay;
		public float WaveDelay;
		public float SpawnDelay;
		public bool UseWaveDelayRespawnTime;
		public bool SpawnAllUnitsInSomePlace;
		public float LevelupTimeout;
		public int LevelLimit;

		public static SpawnPointData Read(StorageFolder folder)
		{
			var data = new SpawnPointData();
			data.ID = folder.GetItemAsInt("ID");
			data.SpawnPointType = (SpawnPointType)folder.GetItemAsInt("SpawnPointType");
			data.Team = folder.GetItemAsInt("Team");
			data.Position = SerializationUtils.DeserializeVector(folder.GetFolder("Position"));
			var wayPoints = folder.GetFolder("WayPoints");
			if (wayPoints != null)
			{
				var points = new List<Vector>();
				foreach (var item in wayPoints.Items)
					points.Add(SerializationUtils.DeserializeVector(item as StorageFolder));
				data.WayPoints = points.ToArray();
			}
			var spawnData = folder.GetFolder("SpawnData");
			if (spawnData != null)
			{
				foreach (var item in spawnData.Items)
				{
					var unit = new Trusted.UnitSpawnData();
					unit.Deserialize((StorageFolder)item);
					data.SpawnData.Add(unit);
				}
			}
			data.StartDelay = folder.GetItemAsFloat("StartDelay");
			data.WaveDelay = folder.GetItemAsFloat("WaveDelay");
			data.SpawnDelay = folder.GetItemAsFloat("SpawnDelay");
			data.UseWaveDelayRespawnTime = folder.GetItemAsBool("UseWaveDelayRespawnTime");
			data.SpawnAllUnitsInSomePlace = folder.GetItemAsBool("SpawnAllUnitsInSomePlace");
			data.LevelupTimeout = folder.GetItemAsFloat("LevelupTimeout");
			data.LevelLimit = folder.GetItemAsInt("LevelLimit");
			return data;
		}
	}

	/// <summary>
	/// A battle map as the logic needs it, read from the map's storage XML: its spawn points,
	/// mission constants, respawn rules, PVE triggers and quests, camera and fog of war. A map
	/// without navigation meshes moves units without collisions.
	/// </summary>
	public class MapData
	{
		public enum FogOfWarType
		{
			Full,
			BrushOnly,
		}

		/// <summary>
		/// The battle camera: pitch (Alpha) and yaw (Beta) in degrees, distance and field of view.
		/// </summary>
		public class CameraSettings
		{
			public float Alpha = 40;
			public float Beta = 270;
			public float Distance = 20;
			public float FOV = 26.9f;
		}

		public List<SpawnPointData> SpawnPoints = new List<SpawnPointData>();
		public Pathfinding.NavMeshGraphSet NavMeshes;
		public MissionConstants MissionConstants = new MissionConstants();
		public RespawnCoefficients RespawnCoefficients = new RespawnCoefficients();
		public SpawnPointsGraph SpawnPointGraph = new SpawnPointsGraph();
		public StorageFolder TriggersData;
		public StorageFolder QuestsData;
		public FogOfWarType FogOfWar;
		public CameraSettings Camera = new CameraSettings();

		/// <summary>
		/// Null, with the fault logged, for a document that is not a map: not a storage tree, or
		/// its root not named MapData.
		/// </summary>
		public static MapData CreateFromXDoc(XDocument xDoc)
		{
			var root = new StorageFolder();
			if (!CStorageSerializer.loadFromXDoc(xDoc, root, false))
			{
				Log.e("MapData: can't load the map data");
				return null;
			}
			if (root.Name != MapDataBehaviourConstants.MAPDATA_FOLDER_NAME)
			{
				Log.e("MapData: wrong root folder name: \"{0}\"", root.Name);
				return null;
			}

			var data = new MapData();
			var spawners = root.GetFolder(MapDataBehaviourConstants.SPAWNERS_FOLDER_NAME);
			if (spawners != null)
			{
				foreach (var item in spawners.Items)
					data.SpawnPoints.Add(SpawnPointData.Read((StorageFolder)item));
			}
			data.TriggersData = root.GetFolder(MapDataBehaviourConstants.TRIGGERS_FOLDER_NAME);
			data.QuestsData = root.GetFolder("Quests");
			data.MissionConstants = MissionConstants.Read(root.GetFolder("MissionConstants"));
			data.RespawnCoefficients = RespawnCoefficients.Read(root.GetFolder("RespawnCoefficients"));
			data.SpawnPointGraph = SpawnPointsGraph.Read(root.GetFolder("SpawnPointsGraph"));
			data.NavMeshes = Pathfinding.NavMeshGraphSet.Read(root.GetFolder("NavMeshes"));
			data.FogOfWar = (FogOfWarType)root.GetItemAsInt("FogOfWar");
			var camera = root.GetFolder("Camera");
			if (camera != null)
			{
				data.Camera.Alpha = camera.GetItemAsFloat("Alpha", data.Camera.Alpha);
				data.Camera.Beta = camera.GetItemAsFloat("Beta", data.Camera.Beta);
				data.Camera.Distance = camera.GetItemAsFloat("Distance", data.Camera.Distance);
				data.Camera.FOV = camera.GetItemAsFloat("FOV", data.Camera.FOV);
			}
			return data;
		}
	}
}
