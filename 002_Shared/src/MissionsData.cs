/*
 * Holds a mission catalogue loaded from binary data, in which difficulties contain chapters and
 * chapters contain missions. CreateFromBytes deserializes the data and then runs Init, which sets
 * each mission's SceneName from the file name of its visual scene path; the scene-name and
 * arena-id lookups depend on that step. Lookups walk DifficultiesList, then each chapter, then
 * each mission, and return the first match. When nothing matches, they log an error and return a
 * new empty MissionInfo instead of null.
 */
using System;
using System.Collections.Generic;
using static Shared.Battle.Common;
using Shared.BinarySerializer;

namespace Shared
{
  using System.IO;

  using UnityEngine;

  /// <summary>
  /// One mission: its names, the arena id battles refer to it by, and the paths of its visual
  /// scene, map data and unit descriptions. SceneName is derived from PathToVisualScene after
  /// loading and is not stored.
  /// </summary>
  public class MissionInfo : IDataStruct
  {
    public string Name;
    public string DisplayName;
    public int ArenaID;
    public string PathToVisualScene;
    public string PathToMapData;
    public string PathToUnitDescription;
    public string SceneName = string.Empty;

    public MissionInfo() { }
    public bool Serialize(IBinarySerializer dst)
    {
      dst.Add(ref Name);
      dst.Add(ref DisplayName);
      dst.Add(ref ArenaID);
      dst.Add(ref PathToVisualScene);
      dst.Add(ref PathToMapData);
      dst.Add(ref PathToUnitDescription);
      return true;
    }
  }

  /// <summary>
  /// DependencyOnActs and Uid are serialized as plain data and are not read by any lookup here.
  /// </summary>
  public class ChapterInfo : IDataStruct
  {
    public string Name;
    public string Description;
    public Meta.BattleType Type;
    public string Uid;
    public MissionInfo[] MissionsInfo;
    public string[] DependencyOnActs;

    public ChapterInfo() { }
    public bool Serialize(IBinarySerializer dst)
    {
      dst.Add(ref Name);
      dst.Add(ref Description);
      // Type is copied to an int through a byte and handed to Add by ref, then cast back through a
      // byte, so whatever Add leaves in the local becomes Type.
      int value = (byte)Type;
      dst.Add(ref value);
      Type = (Shared.Meta.BattleType)((byte)value);
      dst.Add(ref Uid);
      dst.Add(ref MissionsInfo);
      dst.Add(ref DependencyOnActs);
      return true;
    }
  }

  public class MissionsDifficultyInfo : IDataStruct
  {
    public Meta.DifficultyLevel Level;
    public ChapterInfo[] ChaptersInfoList;

    public MissionsDifficultyInfo() { }
    public bool Serialize(IBinarySerializer dst)
    {
      // Same round trip as ChapterInfo.Type, but without narrowing to a byte.
      int value = (int)Level;
      dst.Add(ref value);
      Level = (Meta.DifficultyLevel)value;
      dst.Add(ref ChaptersInfoList);
      return true;
    }
  }

  /// <summary>
  /// The top-level ChaptersInfo is serialized, but every lookup walks only DifficultiesList.
  /// </summary>
  public class MissionsData : IDataStruct
  {
    public const string FileName = "MissionsData";
    public const string PathToMissionsData = "Assets/LogicResources/Runtime/Data/MissionsData.bytes";

    public ChapterInfo[] ChaptersInfo;
    public MissionsDifficultyInfo[] DifficultiesList;

    public MissionsData() { }
    /// <summary>
    /// Appends each matching chapter's missions whole, in difficulty order and then chapter order.
    /// </summary>
    public List<MissionInfo> GetAllMissionsByBattleType(Meta.BattleType type)
    {
      List<MissionInfo> missionInfoByBattlyType = new List<MissionInfo>();
      for (int i = 0; i < DifficultiesList.Length; i++)
      {
        MissionsDifficultyInfo diff = DifficultiesList[i];
        for (int j = 0; j < diff.ChaptersInfoList.Length; j++)
        {
          if (diff.ChaptersInfoList[j].Type == type)
          {
            missionInfoByBattlyType.AddRange(diff.ChaptersInfoList[j].MissionsInfo);
          }
        }
      }
      return missionInfoByBattlyType;
    }

    /// <summary>
    /// Only ids 0, 1, 2, 3, 5 and 6 map to a scene name, and any other id throws. For example, id 1
    /// resolves to the first mission whose SceneName is BattleScene_3x3, which requires Init to
    /// have run.
    /// </summary>
    public MissionInfo GetMissionInfoByArenaID(int arenaID)
    {
      Log.d("ARENA ID is HARDCODED {0}", arenaID);
      string sceneFilePath = string.Empty;
      switch (arenaID)
      {
        case 0:
          sceneFilePath = "BattleScene_1x1";
          break;
        case 1:
          sceneFilePath = "BattleScene_3x3";
          break;
        case 5:
          sceneFilePath = "BattleScene_BalancePolygon";
          break;
        case 2:
          sceneFilePath = "BattleScene_PVE_1";
          break;
        case 3:
          sceneFilePath = "BattleScene_PVE_2";
          break;
        case 6:
          sceneFilePath = "BattleScene_Spotlights_Scene";
          break;

        default:
          throw new Exception("No mission info corresponding to arena id");

      }

      return GetMissionInfoBySceneName(sceneFilePath);
    }

    /// <summary>
    /// Compares the full stored path exactly, using case-sensitive ordinal string equality.
    /// </summary>
    public MissionInfo GetMissionInfoByScenePath(string scenePath)
    {
      for (int i = 0; i < DifficultiesList.Length; i++)
      {
        MissionsDifficultyInfo diff = DifficultiesList[i];
        for (int j = 0; j < diff.ChaptersInfoList.Length; j++)
        {
          ChapterInfo chapter = diff.ChaptersInfoList[j];
          for (int k = 0; k < chapter.MissionsInfo.Length; k++)
          {
            if (chapter.MissionsInfo[k].PathToVisualScene.Equals(scenePath))
            {
              return chapter.MissionsInfo[k];
            }
          }
        }
      }

      Log.e("Have not missions, Try call <b>LoadMissionsData</b> first");

      return new MissionInfo();
    }

    /// <summary>
    /// Matches against SceneName, which Init sets; before Init every SceneName is empty.
    /// </summary>
    public MissionInfo GetMissionInfoBySceneName(string sceneName)
    {
      for (int i = 0; i < DifficultiesList.Length; i++)
      {
        MissionsDifficultyInfo diff = DifficultiesList[i];
        for (int j = 0; j < diff.ChaptersInfoList.Length; j++)
        {
          ChapterInfo chapter = diff.ChaptersInfoList[j];
          for (int k = 0; k < chapter.MissionsInfo.Length; k++)
          {
            if (chapter.MissionsInfo[k].SceneName.Equals(sceneName))
            {
              return chapter.MissionsInfo[k];
            }
          }
        }
      }

      Log.e("Have not missions, Try call <b>LoadMissionsData</b> first");

      return new MissionInfo();
    }

    public bool Serialize(IBinarySerializer dst)
    {
      dst.Add(ref ChaptersInfo);
      dst.Add(ref DifficultiesList);
      return true;
    }

    private void Init()
    {
      for (int i = 0; i < DifficultiesList.Length; i++)
      {
        MissionsDifficultyInfo diff = DifficultiesList[i];
        for (int j = 0; j < diff.ChaptersInfoList.Length; j++)
        {
          ChapterInfo chapter = diff.ChaptersInfoList[j];
          for (int k = 0; k < chapter.MissionsInfo.Length; k++)
          {
            var misInfo = chapter.MissionsInfo[k];
            // Example: a PathToVisualScene of Assets/Scenes/BattleScene_3x3.unity gives the
            // SceneName BattleScene_3x3.
            misInfo.SceneName = Path.GetFileNameWithoutExtension(misInfo.PathToVisualScene);
          }
        }
      }
    }

    /// <summary>
    /// This is the only path shown that runs Init; a MissionsData obtained any other way keeps
    /// empty scene names.
    /// </summary>
    public static MissionsData CreateFromBytes(byte[] bytes)
    {
      var data = MissionsDataDeserializer.GetMissionsData(bytes);
      data.Init();
      return data;
    }
  }
}
