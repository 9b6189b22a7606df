/*
 * Builds asset path strings for one unit's folder and holds the serializable rune and skin data
 * types. UnitDescriptionResources joins constant folder and file names with "/" and caches
 * skin-dependent paths until a different skin name is asked for. Ability, rune and role icon paths
 * are rebuilt on every call. The data classes implement Serialize with ref arguments, so the same
 * method writes or reads, and UnitRunesData refreshes its read-only rune view after a read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Shared.BinarySerializer;
using DBG;
using Geom3d;

namespace Shared.Battle
{
  public abstract partial class Common
  {
    /// <summary>
    /// Builds asset paths under Assets/_DATA/UNITS/&lt;folderName&gt;. Skin-dependent paths are
    /// cached for the last requested skin; asking for a different skin rebuilds them.
    /// </summary>
    protected sealed class UnitDescriptionResources
    {
      /// <summary>
      /// Role icon paths are fixed and do not sit under any unit folder, so GetIconRolePath can be
      /// static.
      /// </summary>
      private const string ASSASSIN_ROLE_ICON_PATH = "Assets/_DATA/GUI/RoleIcons/gui_hero_role_assassin_icon.png";
      private const string SPECIALIST_ROLE_ICON_PATH = "Assets/_DATA/GUI/RoleIcons/gui_hero_role_specialist_icon.png";
      private const string WARRIOR_ROLE_ICON_PATH = "Assets/_DATA/GUI/RoleIcons/gui_hero_role_warrior_icon.png";
      
      /// <summary>
      /// Root of every unit folder; the constructor appends the unit's folder name to it.
      /// </summary>
      private const string PATH_TO_UNITS_FOLDER = "Assets/_DATA/UNITS";

      /// <summary>
      /// Turns a skin name into its folder name, for example "Red" becomes "Skin_Red".
      /// </summary>
      private const string SKIN_FOLDER_FORMAT = "Skin_{0}";
      private const string ICONS_FOLDER_NAME = "Icons";

      private const string ICON_64_NAME = "unit_portrait_64x64.png";
      private const string ICON_116_NAME = "unit_portrait_116x116.png";
      private const string ICON_220_NAME = "unit_portrait_220x220.png";
      private const string ICON_LOBBY_NAME = "unit_portrait_lobby.png";
      private const string ICON_LOBBY_LARGE_NAME = "unit_portrait_lobby_large.png";
      private const string ICON_FULL_PORTRAIT = "gui_hero_portrait_card.png";
      /// <summary>
      /// Prefab file names embed the unit's folder name, so folder "Hero" gives
      /// "Hero_prefab.prefab" and "Hero_lobby_prefab.prefab".
      /// </summary>
      private const string PREFAB_NAME = "{0}_prefab.prefab";
      private const string LOBBY_PREFAB_NAME = "{0}_lobby_prefab.prefab";

      /// <summary>
      /// Every join uses this format, so all built paths use forward slashes and the parts are put
      /// together exactly as given.
      /// </summary>
      private const string COMBINE_PATH = "{0}/{1}";

      private const string ABILITY_ICONS_FOLDER_NAME = "AbilityIcons";
      private const string ABILITY_ICON_FILE_FORMAT = "ability_icon_{0}.png";

      private const string RUNE_ICONS_FOLDER_NAME = "RuneIcons";

      private const string RUNE_ICONS_100_FOLDER_NAME = "100x100";
      private const string RUNE_ICONS_50_FOLDER_NAME = "50x50";

      /// <summary>
      /// Rune icon files are named by level, then order within the level; level 1, order 3 gives
      /// "rune_icon_1_3.png".
      /// </summary>
      private const string RUNE_ICON_FILE_FORMAT = "rune_icon_{0}_{1}.png";

      /// <summary>
      /// Set once in the constructor; every skin-dependent getter starts from it.
      /// </summary>
      private readonly string mPathToFolder;

      private readonly string mFolderName;

      /// <summary>
      /// This field and the next eight each cache one path for the skin in mCachedSkinName; null
      /// means the path has not been built yet.
      /// </summary>
      private string mModelPath;
      private string mLobbyModelPath;
      private string mIcon64X64Path;
      /// <summary>
      /// Holds the path built by GetIconPath_116x116.
      /// </summary>
      private string mIcon128X128Path;
      private string mIcon192X192Path;
      private string mIcon220X220Path;
      private string mIconLobbyPath;
      private string mIconLobbyLargePath;
      private string mIconFullPortrait;
      /// <summary>
      /// The skin that the cached paths belong to; it stays null until the first getter call.
      /// </summary>
      private string mCachedSkinName;

      /// <summary>
      /// Every skin-dependent getter calls this first. A name equal to the cached one changes
      /// nothing. Any other name clears all cached paths, so alternating between two skins rebuilds
      /// the path on every call.
      /// </summary>
      private void SelectSkin(string skinName)
      {
        if (mCachedSkinName == skinName)
          return;

        mCachedSkinName = skinName;
        mModelPath = null;
        mLobbyModelPath = null;
        mIcon64X64Path = null;
        mIcon128X128Path = null;
        mIcon192X192Path = null;
        mIcon220X220Path = null;
        mIconLobbyPath = null;
        mIconLobbyLargePath = null;
        mIconFullPortrait = null;
      }

      /// <summary>
      /// For folder "Hero" the base folder becomes "Assets/_DATA/UNITS/Hero". The folder name is
      /// used as given, with no check for null or empty.
      /// </summary>
      public UnitDescriptionResources(string folderName)
      {
        mFolderName = folderName;

        mPathToFolder = string.Format(COMBINE_PATH, PATH_TO_UNITS_FOLDER, mFolderName);
      }

      public string GetModelPath(string skinName)
      {
        SelectSkin(skinName);
        // A cached value is reused only while the skin stays the same, because SelectSkin has
        // already cleared it on a change.
        if (string.IsNullOrEmpty(mModelPath))
        {
          //Путь до конкретного скина
          string pathToSkinFolder = string.Format(COMBINE_PATH, mPathToFolder, string.Format(SKIN_FOLDER_FORMAT, skinName));

          // For folder "Hero" and skin "Red" this gives
          // "Assets/_DATA/UNITS/Hero/Skin_Red/Hero_prefab.prefab".
          mModelPath = string.Format(COMBINE_PATH, pathToSkinFolder, string.Format(PREFAB_NAME, mFolderName));
        }

        return mModelPath;
      }

      public string GetLobbyModelPath(string skinName)
      {
        SelectSkin(skinName);
        if (string.IsNullOrEmpty(mLobbyModelPath))
        {
          //Путь до конкретного скина
          string pathToSkinFolder = string.Format(COMBINE_PATH, mPathToFolder, string.Format(SKIN_FOLDER_FORMAT, skinName));

          // Uses the same skin folder as the model path with the lobby prefab name, giving
          // ".../Hero/Skin_Red/Hero_lobby_prefab.prefab".
          mLobbyModelPath = string.Format(COMBINE_PATH, pathToSkinFolder, string.Format(LOBBY_PREFAB_NAME, mFolderName));
        }

        return mLobbyModelPath;
      }

      /// <summary>
      /// Portrait icons live in an Icons subfolder of the skin folder. This getter and the next
      /// five differ only in file name and cache field.
      /// </summary>
      public string GetIconPath_64x64(string skinName)
      {
        SelectSkin(skinName);
        if (string.IsNullOrEmpty(mIcon64X64Path))
        {
          //Путь до конкретного скина
          string pathToSkinFolder = string.Format(COMBINE_PATH, mPathToFolder, string.Format(SKIN_FOLDER_FORMAT, skinName));
          string pathToIcons = string.Format(COMBINE_PATH, pathToSkinFolder, ICONS_FOLDER_NAME);

          // For "Hero" and "Red" this gives
          // "Assets/_DATA/UNITS/Hero/Skin_Red/Icons/unit_portrait_64x64.png".
          mIcon64X64Path = string.Format(COMBINE_PATH, pathToIcons, ICON_64_NAME);
        }

        return mIcon64X64Path;
      }

      public string GetIconPath_116x116(string skinName)
      {
        SelectSkin(skinName);
        if (string.IsNullOrEmpty(mIcon128X128Path))
        {
          //Путь до конкретного скина
          string pathToSkinFolder = string.Format(COMBINE_PATH, mPathToFolder, string.Format(SKIN_FOLDER_FORMAT, skinName));
          string pathToIcons = string.Format(COMBINE_PATH, pathToSkinFolder, ICONS_FOLDER_NAME);

          // The 116x116 file path is stored in mIcon128X128Path.
          mIcon128X128Path = string.Format(COMBINE_PATH, pathToIcons, ICON_116_NAME);
        }

        return mIcon128X128Path;
      }

      public string GetIconPath_220x220(string skinName)
      {
        SelectSkin(skinName);
        if (string.IsNullOrEmpty(mIcon220X220Path))
        {
          //Путь до конкретного скина
          string pathToSkinFolder = string.Format(COMBINE_PATH, mPathToFolder, string.Format(SKIN_FOLDER_FORMAT, skinName));
          string pathToIcons = string.Format(COMBINE_PATH, pathToSkinFolder, ICONS_FOLDER_NAME);

          mIcon220X220Path = string.Format(COMBINE_PATH, pathToIcons, ICON_220_NAME);
        }

        return mIcon220X220Path;
      }

      public string GetIconLobbyPath(string skinName)
      {
        SelectSkin(skinName);
        if (string.IsNullOrEmpty(mIconLobbyPath))
        {
          //Путь до конкретного скина
          string pathToSkinFolder = string.Format(COMBINE_PATH, mPathToFolder, string.Format(SKIN_FOLDER_FORMAT, skinName));
          string pathToIcons = string.Format(COMBINE_PATH, pathToSkinFolder, ICONS_FOLDER_NAME);

          mIconLobbyPath = string.Format(COMBINE_PATH, pathToIcons, ICON_LOBBY_NAME);
        }

        return mIconLobbyPath;
      }

      public string GetIconLobbyLargePath(string skinName)
      {
        SelectSkin(skinName);
        if (string.IsNullOrEmpty(mIconLobbyLargePath))
        {
          //Путь до конкретного скина
          string pathToSkinFolder = string.Format(COMBINE_PATH, mPathToFolder, string.Format(SKIN_FOLDER_FORMAT, skinName));
          string pathToIcons = string.Format(COMBINE_PATH, pathToSkinFolder, ICONS_FOLDER_NAME);

          mIconLobbyLargePath = string.Format(COMBINE_PATH, pathToIcons, ICON_LOBBY_LARGE_NAME);
        }

        return mIconLobbyLargePath;
      }

      public string GetIconFullPortrait(string skinName)
      {
        SelectSkin(skinName);
        if (string.IsNullOrEmpty(mIconFullPortrait))
        {
          //Путь до конкретного скина
          string pathToSkinFolder = string.Format(COMBINE_PATH, mPathToFolder, string.Format(SKIN_FOLDER_FORMAT, skinName));
          string pathToIcons = string.Format(COMBINE_PATH, pathToSkinFolder, ICONS_FOLDER_NAME);

          // This file name has a gui_hero_ prefix, unlike the other portraits, but it still sits
          // in the skin's Icons folder.
          mIconFullPortrait = string.Format(COMBINE_PATH, pathToIcons, ICON_FULL_PORTRAIT);
        }

        return mIconFullPortrait;
      }

      /// <summary>
      /// Depends on no unit or skin. Undefined and any value without its own case fall back to the
      /// warrior icon, so the result is never null.
      /// </summary>
      public static string GetIconRolePath(CharacterRole characterRole)
      {
        switch (characterRole)
        {
          case CharacterRole.Undefined:
            return WARRIOR_ROLE_ICON_PATH;

          case CharacterRole.Warrior:
            return WARRIOR_ROLE_ICON_PATH;

          case CharacterRole.Assasin:
            return ASSASSIN_ROLE_ICON_PATH;

          case CharacterRole.Specialist:
            return SPECIALIST_ROLE_ICON_PATH;

          default:
            return WARRIOR_ROLE_ICON_PATH;
        }
      }

      //ABILITY ICONS
      public string GetAbilityIcon(int i)
      {
        string pathToAbilityIcons = string.Format(COMBINE_PATH, mFolderName, ABILITY_ICONS_FOLDER_NAME);
        pathToAbilityIcons = string.Format(COMBINE_PATH, PATH_TO_UNITS_FOLDER, pathToAbilityIcons);

        string fileName = string.Format(ABILITY_ICON_FILE_FORMAT, i);

        string fullPath = string.Format(COMBINE_PATH, pathToAbilityIcons, fileName);

        return fullPath;
      }

      //RUNE ICONS
      public string GetRuneIcon100(int level, int orderInLevel)
      {
        string pathToRuneIcons = string.Format(COMBINE_PATH, mFolderName, RUNE_ICONS_FOLDER_NAME);
        pathToRuneIcons = string.Format(COMBINE_PATH, pathToRuneIcons, RUNE_ICONS_100_FOLDER_NAME);
        pathToRuneIcons = string.Format(COMBINE_PATH, PATH_TO_UNITS_FOLDER, pathToRuneIcons);

        string fileName = string.Format(RUNE_ICON_FILE_FORMAT, level, orderInLevel);

        string fullPath = string.Format(COMBINE_PATH, pathToRuneIcons, fileName);

        return fullPath;
      }

      /// <summary>
      /// Uses the same layout as GetRuneIcon100 but under 50x50, so the same level and order name
      /// the same file in a different size folder.
      /// </summary>
      public string GetRuneIcon50(int level, int orderInLevel)
      {
        string pathToRuneIcons = string.Format(COMBINE_PATH, mFolderName, RUNE_ICONS_FOLDER_NAME);
        pathToRuneIcons = string.Format(COMBINE_PATH, pathToRuneIcons, RUNE_ICONS_50_FOLDER_NAME);
        pathToRuneIcons = string.Format(COMBINE_PATH, PATH_TO_UNITS_FOLDER, pathToRuneIcons);

        string fileName = string.Format(RUNE_ICON_FILE_FORMAT, level, orderInLevel);

        string fullPath = string.Format(COMBINE_PATH, pathToRuneIcons, fileName);

        return fullPath;
      }
    }

    /// <summary>
    /// One rune entry with its text, its place given by level and order within the level, a colour,
    /// two flags and a Guid. The values are set only by the constructor or by Serialize and are
    /// exposed read-only.
    /// </summary>
    protected class UnitRuneItem : IDataStruct, IBaseUnitRuneItem, IUnitRuneItem
    {
      private string mTag;
      private string mName;
      private string mDescription;
      private byte mLevel;
      private byte mOrderInLevel;
      private UnityEngine.Color32 mRuneColor;
      private bool mEnabled;
      private bool mDefault;
      private Guid mGuid;

      /// <summary>
      /// Leaves every field at its default until Serialize reads into it.
      /// </summary>
      public UnitRuneItem() { }

      public UnitRuneItem(string tag, string name, string description, byte level, byte orderInLevel, UnityEngine.Color32 runeColor, bool enabled, bool @default, Guid guid)
      {
        mTag = tag;
        mName = name;
        mDescription = description;
        mLevel = level;
        mOrderInLevel = orderInLevel;
        mRuneColor = runeColor;
        mEnabled = enabled;
        mDefault = @default;
        mGuid = guid;
      }

      public string Tag { get { return mTag; } }
      public string Name { get { return mName; } }
      public string Description { get { return mDescription; } }
      public byte Level { get { return mLevel; } }
      public byte OrderInLevel { get { return mOrderInLevel; } }
      public UnityEngine.Color32 RuneColor { get { return mRuneColor; } }
      public bool Enabled { get { return mEnabled; } }
      public bool Default { get { return mDefault; } }
      public Guid Guid { get { return mGuid; } }

      /// <summary>
      /// Readers and writers must share this field order; the level and the order in level take one
      /// byte each.
      /// </summary>
      public bool Serialize(IBinarySerializer dst)
      {
        dst.Add(ref mTag);
        dst.Add(ref mName);
        dst.Add(ref mDescription);
        dst.Add(ref mLevel);
        dst.Add(ref mOrderInLevel);
        dst.Add(ref mRuneColor);
        dst.Add(ref mEnabled);
        dst.Add(ref mDefault);

        return true;
      }
    }

    /// <summary>
    /// Holds the runes twice: as the concrete array that Serialize works on, and as an
    /// interface-typed list behind the read-only Runes view. The list has to be kept in step with
    /// the array, and Serialize does this after a read.
    /// </summary>
    protected class UnitRunesData : IDataStruct, IUnitRunesData
    {
      private UnitRuneItem[] mRunes;
      private readonly List<IUnitRuneItem> mIRunes;

      /// <summary>
      /// Starts with an empty array rather than null, so Runes begins as an empty collection.
      /// </summary>
      public UnitRunesData()
        : this(new UnitRuneItem[0])
      { }

      public UnitRunesData(UnitRuneItem[] runes)
      {
        mRunes = runes;
        // The list copies the array's elements, and Runes wraps the list, so later changes to the
        // list show through Runes without a new wrapper.
        mIRunes = new List<IUnitRuneItem>(mRunes);
        Runes = new ReadOnlyCollection<IUnitRuneItem>(mIRunes);
      }

      public ReadOnlyCollection<IUnitRuneItem> Runes { get; private set; }

      public bool Serialize(IBinarySerializer dst)
      {
        // On reading, Add may replace mRunes with a new array, so the list is cleared and refilled
        // from it. A null array leaves Runes empty.
        if (dst.isReader())
        {
          dst.Add<UnitRuneItem>(ref mRunes);
          mIRunes.Clear();
          if (mRunes != null)
            mIRunes.AddRange(mRunes);
        }
        else
          dst.Add<UnitRuneItem>(ref mRunes);

        return true;
      }
    }

    /// <summary>
    /// One skin: an id, a name, and one string for each UnitSkinDataKind value, kept in an array
    /// indexed by the enum's integer value.
    /// </summary>
    protected class UnitSkinData : IDataStruct
    {
      private short mSkinId;
      private string mSkinName;

      /// <summary>
      /// Computed once for the type. Indexing by (int)dataType works only while the enum's values
      /// run from 0 to this count minus one.
      /// </summary>
      private static readonly int mDataTypesNumber = Enum.GetValues(typeof(UnitSkinDataKind)).Length;
      /// <summary>
      /// Every instance, including one created for reading, starts with one null slot per kind.
      /// </summary>
      private string[] mDataList = new string[mDataTypesNumber];

      /// <summary>
      /// Overwrites the slot for that kind; a kind whose value falls outside the array throws
      /// IndexOutOfRangeException.
      /// </summary>
      public void SetData(UnitSkinDataKind dataType, string data)
      {
        mDataList[(int)dataType] = data;
      }

      public UnitSkinData()
      {

      }

      public UnitSkinData(short skinId, string skinName)
      {
        mSkinId = skinId;
        mSkinName = skinName;
      }

      public bool Serialize(IBinarySerializer dst)
      {
        dst.Add(ref mSkinId);
        dst.Add(ref mSkinName);

        // The whole array is read or written. On reading it may be replaced, and the assert then
        // checks that its length still matches the number of kinds.
        dst.Add(ref mDataList);

        DBG.Diagnostics.Assert(mDataList.Length == mDataTypesNumber);

        return true;
      }

      public string SkinName { get { return mSkinName; } }

      /// <summary>
      /// Returns null for a kind that was never set or read.
      /// </summary>
      public string GetData(UnitSkinDataKind dataType)
      {
        return mDataList[(int)dataType];
      }
    }

    /// <summary>
    /// All skins of one unit, looked up by using the skin id directly as the array index.
    /// </summary>
    protected class UnitSkinSetData : IDataStruct, IUnitSkinSetData
    {
      /// <summary>
      /// Stays null after the parameterless constructor until Serialize reads into it.
      /// </summary>
      UnitSkinData[] mSkins;

      public UnitSkinSetData()
      {
      }

      public UnitSkinSetData(UnitSkinData[] skins)
      {
        mSkins = skins;
      }

      //Serialization
      public bool Serialize(IBinarySerializer dst)
      {
        dst.Add<UnitSkinData>(ref mSkins);

        return true;
      }

      //IUnitSkinSetData
      public string GetData(short skinId, UnitSkinDataKind dataType)
      {
        // The skin id must lie between 0 and mSkins.Length minus one, with id 0 naming the first
        // element; any other id throws IndexOutOfRangeException.
        return mSkins[skinId].GetData(dataType);
      }

      public string GetName(short skinId)
      {
        // Follows the same indexing rule as GetData.
        return mSkins[skinId].SkinName;
      }
    }
  }
}
