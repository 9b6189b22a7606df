/*
 * Shared client literals: PlayerPrefs key names, asset paths for prefabs, sprites and tween data,
 * UI timing and sizing numbers, colours, and name and rune-set validation rules. Const members are
 * copied into each caller at compile time, so changing one needs callers in other assemblies
 * rebuilt. Static readonly and plain static members are read at runtime, and the plain static ones
 * can be reassigned by any code. The class holds no logic; other code only looks these values up.
 */
using UnityEngine;

namespace Client
{
    public static class Constants
    {
        /// <summary>
        /// PlayerPrefs key names. PlayerData stores PLAYER_ID_KEY as a decimal string read back
        /// with long.Parse, the token and push player id as strings, and the request-shown flag as
        /// an int where nonzero means true. Changing a string makes existing installs lose the
        /// stored value, because lookups then fall back to their defaults.
        /// </summary>
        public const string PLAYER_TOKEN_KEY                    = "PlayerToken";
        public const string PLAYER_ID_KEY                       = "playerId";
        public const string ONE_SIGNAL_PUSH_TOKEN               = "OneSignalPushToken";
        public const string ONE_SIGNAL_PLAYER_ID                = "OneSignalPlayerId";
        public const string PUSH_NOTIFICATION_REQUEST_WAS_SHOWN = "PushNotificationRequestWasShown";

        /// <summary>
        /// Also PlayerPrefs keys. PlayerData checks IS_FIRST_LAUNCH only for presence and stores
        /// the counter and both flags as ints, with the flags read as set only when equal to 1.
        /// </summary>
        public const string IS_FIRST_LAUNCH                     = "isFirstLaunch";
        public const string STARTED_BATTLES_COUNT               = "startedBattlesCount";
        public const string IS_FIRST_FB_REQUEST_DID_SHOW        = "IS_FIRST_FB_REQUEST_DID_SHOW";
        public const string IS_FB_LOGIN_COMPLETED               = "IS_FB_LOGIN_COMPLETED";

        /// <summary>
        /// These animation names and the path fields below are plain static, so a reassignment
        /// anywhere changes the value for every later reader.
        /// </summary>
        public static string IdleAnimationName = "Idle";
        public static string DeathAnimationName = "Death";

        /// <summary>
        /// Each path is a full project path that begins with Assets/ and includes the file
        /// extension. The compiler cannot check these strings, so moving or renaming an asset only
        /// shows up when the lookup runs.
        /// </summary>
        public static string LobbyCellPath              = "Assets/_DATA/GUI/windows/3_4_beforebattle_screen/btnHero.prefab";
        public static string LobbyTeammateCellPath      = "Assets/_DATA/GUI/windows/3_4_beforebattle_screen/ctrlTeammate.prefab";
        public static string PlayerAcceptBattleCellPath = "Assets/_DATA/GUI/windows/GUIMatchmaking/Player_accept_battle.prefab";
        public static string HeroRosterSeparator        = "Assets/_DATA/GUI/windows/2_14_heroroster_screen/PnlHeroSeparator.prefab";
        public static string HeroRosterHeroSlotPath     = "Assets/_DATA/GUI/windows/2_14_heroroster_screen/CtrlHeroSlot.prefab";
        public static string QuestSlotPath              = "Assets/_DATA/GUI/windows/2_8_dailyquests_screen/QuestSlot.prefab";
        public static string QuestsSeparator            = "Assets/_DATA/GUI/windows/2_8_dailyquests_screen/QuestsSeparator.prefab";
        public static string TargetIndicatorPath        = "Assets/_DATA/Decals/TargetSelectors/TargetIndicator.prefab";
        public static string StrongTargetIndicatorPath  = "Assets/_DATA/Decals/TargetSelectors/StrongTargetIndicator.prefab";
        public static string TouchIndicatorPrefabPath   = "Assets/_DATA/GUI/__UNSORTED/TouchIndicator.prefab";
        /// <summary>
        /// A bare object name, not an asset path.
        /// </summary>
        public const string DispatchesRootName          = "Dispatches";

        public const string PathToFlyOffPrefab = "Assets/_DATA/GUI/ingame/hero_indicators/FlyOffText.prefab";
        public const string PathToCreepSpawnPrefab = "Assets/_DATA/FX/Creep/Creep_Spawn.prefab";
        public const string PathToUnitUIPrefab = "Assets/_DATA/GUI/ingame/hero_indicators/UnitUI.prefab";
        public const string PathToAlert = "Assets/_DATA/GUI/windows/Popup/Popup.prefab";
        public const string PathToPartyInviteWindow = "Assets/_DATA/GUI/windows/PartyMatchmakingInviteScreen/PartyMatchmakingInviteScreen.prefab";
        public const string PathUndegraundTweenDefault = "Assets/Prefabs/DefaultTweenUndegroundData.asset";
        public const string PathInTheSkySettings = "Assets/_DATA/Common/Animations/InSkyTweenData.asset";
        public const string PathProjectileMover = "Assets/_DATA/FX/Common/ProjectileMover.prefab";

        /// <summary>
        /// Color is a struct, so a readonly field can't be reassigned or have a channel set through
        /// it outside the static initialiser.
        /// </summary>
        public readonly static Color MINIJOYSTICK_CAN_CANCEL_COLOR = Color.red;
        public readonly static Color MINIJOYSTICK_NORMAL_COLOR = Color.white;

        #region ForAbilityPanel

        public const string PathToAbilityButton = "Assets/_DATA/GUI/controls/gui_button_ability_minijoystick/AbilityButton.prefab";
        public const string PathToMiniJoystickAbilityButton = "Assets/_DATA/GUI/controls/gui_button_ability_minijoystick/MiniJoystickAbilityButton.prefab";
        public const string PATH_TO_ABILITY_COOLDOWN_FX = "Assets/_DATA/FX/UI/Cooldown.prefab";
        public const string PATH_TO_ABILITY_CLICK_FX = "Assets/_DATA/FX/UI/SpellButton_Cast.prefab";
        public const string PATH_TO_ATTACK_CLICK_FX = "Assets/_DATA/FX/UI/AttackButton_Cast.prefab";
        public const float SELECT_HERO_TIME = 30f;
        public const float GUI_TARGET_SELECTOR_FADEOUT_TIME = 0.2f;
        /// <summary>
        /// Written as a fraction from 0 to 1: 0.8 stands for 80 percent.
        /// </summary>
        public const float MINIJOYSTICK_DEATH_ZONE_PERCENT = 0.8f;
        public const float MINIJOYSTICK_ABILITYRANGE = 10.0f;
        public const float MOVE_JOYSTICK_NORMAL_SCALE = 1f;
        public const float MOVE_JOYSTICK_NORMAL_TRANSPARENCY = 255f;
        public const float MOVE_JOYSTICK_IDLE_SCALE = 1f;
        public const float MOVE_JOYSTICK_IDLE_TRANSPARENCY = 0.2f;
        /// <summary>
        /// Unlike the float tuning values around them, these two are ints; in float arithmetic they
        /// widen implicitly, so 160 becomes 160f.
        /// </summary>
        public const int DEATH_ZONE = 0;
        public const int NUB_MAX_OFFSET = 160;
        public const float TTL_IN_DEATH_ZONE = 2.0f;
        public const float MOVE_JOYSTICK_MOVEPOWER_MAX = 1.0f;
        public const float MOVE_JOYSTICK_MOVEPOWER_MIN = 0.0f;
        public const float LONG_PRESSED_TIME = 0.3f;
        public const float DISABLE_ABILITY_BUTTON_ALFA = 0.33f;
        public const float SCALE_JOYSTICK_ICON_NOT_IDLE = 0.9f;
        public const float SCALE_JOYSTICK_ICON_IDLE = 1f;
        public const double AUTO_ATTACK_START_TIME = 0.3f;
        #endregion ForAbilityPanel

        #region GUIMap

        /// <summary>
        /// As const floats, these values are folded into calling code at compile time.
        /// </summary>
        public const float SWITCH_TO_MAP_DURATION = 0.1f;
        public const float MAP_SPEED = 50f;

        public const float UI_CAMERA_Z_OFFSET = 0;

        /// <summary>
        /// Three grid prefabs, paired below with int sizes that ascend 200 &lt; 1000 &lt; 5000.
        /// </summary>
        public const string LARGE_GRID_PREFAB_PATH  = "Assets/_DATA/GUI/ingame/hero_indicators/GridLarge.prefab";
        public const string MEDIUM_GRID_PREFAB_PATH = "Assets/_DATA/GUI/ingame/hero_indicators/GridMedium.prefab";
        public const string SMALL_GRID_PREFAB_PATH  = "Assets/_DATA/GUI/ingame/hero_indicators/GridSmall.prefab";

        public const int GUI_HEALTHBAR_SMALL_GRID_SIZE  = 200;
        public const int GUI_HEALTHBAR_MEDIUM_GRID_SIZE = 1000;
        public const int GUI_HEALTHBAR_LARGE_GRID_SIZE  = 5000;

        /// <summary>
        /// 50000 equals ten large-grid steps of 5000.
        /// </summary>
        public const int MAX_HP_FOR_GRID    = 50000;

        /// <summary>
        /// 3100 lies between the medium size of 1000 and the large size of 5000.
        /// </summary>
        public const int GUI_HEALTHBAR_SMALL_GRID_CUTOFF = 3100;

        /// <summary>
        /// Channels are divided by 256f, so a 255 channel becomes 255/256 ≈ 0.996 and a 0 channel
        /// stays 0.
        /// </summary>
        public static readonly Color GUI_HEALTHBAR_HERO_COLOR = new Color(255, 255, 0, 255) / 256f;
        public static readonly Color GUI_HEALTHBAR_ALLY_COLOR = new Color(0, 255, 0, 255) / 256f;
        public static readonly Color GUI_HEALTHBAR_ENEMY_COLOR = new Color(255, 0, 0, 255) / 256f;

        public const float HP_BAR_MINION_SCALE = 0.5f;
        public const float HP_BAR_ZERO_HEALTH = 0.025f;

        /// <summary>
        /// Dividing a Color by a number divides all four channels, alpha included. For
        /// SELECTED_HERO_COLOR, alpha 71/255 ≈ 0.28 makes it partly transparent, while the other
        /// three use 255 for full alpha.
        /// </summary>
        public static readonly Color SELECTED_HERO_COLOR = new Color(12, 238, 51, 71) / 255;
        public static readonly Color ENEMY_COMMAND_COLOR = new Color(255, 41, 51, 255) / 255;
        public static readonly Color ALLY_COMMAND_COLOR = new Color(1, 149, 245, 255) / 255;
        public static readonly Color NEUTRAL_COMMAND_COLOR = new Color(228, 98, 0, 255) / 255;
        public static readonly float DEAD_SCREEN_DRAG_SENSITIVITY = 1;
        /// <summary>
        /// These use the three-argument constructor, which sets alpha to 1, and divide each channel
        /// on its own, e.g. 39f/255f ≈ 0.153. A literal 1, as in the green of the current-player
        /// name colour, is a full channel.
        /// </summary>
        public static Color LOADING_BATTLE_EMPTY_HERO_CARD_BACKGROUND_COLOR = new Color(39f / 255f, 101f / 255f, 181f / 255f);
        public static Color LOADING_BATTLE_ENEMY_HERO_CARD_COLOR = new Color(233f / 255f, 38f / 255f, 61f / 255f);
        public static Color LOADING_BATTLE_ALLY_HERO_CARD_COLOR = new Color(1f / 255f, 149f / 255f, 245f / 255f);
        public static Color LOADING_BATTLE_CURRENT_PLAYER_NAME_COLOR = new Color(252f / 255f, 1, 216f / 255f);
        public static Color LOADING_BATTLE_CURRENT_PLAYER_NAME_HIGHLIGHT_COLOR = new Color(1f, 219f / 255f, 127f / 255f);
        public static Color HIGHLIGHTED_QUESTSLOT_BACKGROUND_COLOR = new Color(28f / 255f, 97f / 255f, 237f / 255f);
        public static Color NORMAL_QUESTSLOT_BACKGROUND_COLOR = new Color(14f / 255f, 49f / 255f, 119f / 255f);
        #endregion GUIMap
        #region GUIMinimap

        /// <summary>
        /// The full display time of 5 exceeds the minimum of 3 by 2.
        /// </summary>
        public const float CTRL_ANNOUNCE_DISPLAY_TIME       = 5.0f;
        public const float CTRL_ANNOUNCE_MINIMUM_DISPLAY_TIME= 3.0f;
        public const float CTRL_DELTA_TIME = 0.5f;

        /// <summary>
        /// Minimap prefab paths, one per kind of marker.
        /// </summary>
        public const string CREEP_MAP_PREFAB = "Assets/_DATA/GUI/controls/gui_minimap/CreepMiniMap.prefab";
        public const string ROSHAN_MAP_PREFAB = "Assets/_DATA/GUI/controls/gui_minimap/RoshanMiniMap.prefab";
        public const string BASE_MAP_PREFAB = "Assets/_DATA/GUI/controls/gui_minimap/BaseMiniMap.prefab";
        public const string HERO_MAP_PREFAB = "Assets/_DATA/GUI/controls/gui_minimap/HeroMiniMap.prefab";
        public const string TOWER_MAP_PREFAB = "Assets/_DATA/GUI/controls/gui_minimap/TowerMiniMap.prefab";
        public const string MAP_PING = "Assets/_DATA/GUI/controls/gui_minimap/Ping.prefab";
        public const string PATH_TO_MINIMAP_SPRITE = "Assets/_DATA/GUI/controls/gui_minimap/gui_minimap_bg.png";
        /// <summary>
        /// The ping cooldown of 5 is longer than the ping display duration of 3.
        /// </summary>
        public const float MINIMAP_PING_POSITION_DURATION = 3f;
        public const float MINIMAP_PING_COOLDOWN = 5f;
        public const string PATH_TO_MINIMAP_UNIT_PREFAB = "Assets/_DATA/GUI/controls/gui_minimap/Unit.prefab";

        /// <summary>
        /// These are matched against identifiers in description data, so they must equal that data
        /// exactly, including case and underscores.
        /// </summary>
        public const string FOUNTAIN_NAME_IN_DESCRIPTIONS = "Fountain";
        public const string ROSHAN_NAME_IN_DESCRIPTIONS = "Monster_Roshan";
        public const string BLUE_BASE_NAME_IN_DESCRIPTIONS = "Blue_Base";
        public const string RED_BASE_NAME_IN_DESCRIPTIONS = "Red_Base";

        /// <summary>
        /// These sprite paths point at .png files, not prefabs.
        /// </summary>
        public const string ROSHAN_ICON_PATH = "Assets/_DATA/GUI/controls/gui_minimap/gui_minimap_roshan.png";
        public const string BASE_ICON_PATH = "Assets/_DATA/GUI/controls/gui_minimap/gui_minimap_nexus.png";
        public const string TOWER_ICON_PATH = "Assets/_DATA/GUI/controls/gui_minimap/gui_minimap_tower.png";
        public const string MINION_ICON_PATH = "Assets/_DATA/GUI/controls/gui_minimap/gui_minimap_minion.png";
        public const string DEAD_HERO_ICON_PATH = "Assets/_DATA/GUI/controls/gui_minimap/gui_minimap_hero_dead.png";
        public const string MAP_ICON_OUTLINE_PATH = "Assets/_DATA/GUI/controls/gui_minimap/gui_minimap_hero_normal.png";

        #endregion GUIMinimap


        /// <summary>
        /// The readonly applies only to the array reference; the elements can still be assigned,
        /// and a write such as WAYPOINT_COLORS[0] = x is seen by every user of the array.
        /// </summary>
        public readonly static Color[] WAYPOINT_COLORS = new Color[]
        {
            Color.white,
            Color.blue,
            Color.red
        };

        /// <summary>
        /// Цвет точек разбоя крипов (спавн в лобби, например)
        /// </summary>
        public readonly static Color SPAWNPOINT_COLOR = Color.black;

        /// <summary>
        /// Радиус в метрах сферы вокруг точек пути
        /// </summary>
        public static float GIZMO_RADIUS = 0.5f;

        /// <summary>
        /// The format has two slots. Formatting it with PATH_TO_MAP_DATA and "Arena" gives
        /// "Assets/LogicResources/Runtime/Data/MapData/Arena.xml", since the folder path already
        /// ends in a slash.
        /// </summary>
        public readonly static string PATH_TO_MAP_DATA = "Assets/LogicResources/Runtime/Data/MapData/";
        public readonly static string PATH_TO_MAP_DATA_FORMAT = "{0}{1}.xml";
        /// <summary>
        /// The anchored pattern accepts one or more ASCII letters or digits of any length, so the 3
        /// to 12 limits must be checked separately. "ab1" passes both checks, "ab" fails only the
        /// length check, and "a_b" fails the pattern.
        /// </summary>
        public const int MIN_NAME_LENGTH = 3;
        public const int MAX_NAME_LENGTH = 12;
        public const string NAME_VALIDATION_PATTERN = @"^[a-zA-Z0-9]+$";

        /// <summary>
        /// Rune-set names use the same limits and the same pattern as player names.
        /// </summary>
        public const int MIN_RUNE_SET_LENGTH = 3;
        public const int MAX_RUNE_SET_LENGTH = 12;
        public const string RUNE_VALIDATION_PATTERN = @"^[a-zA-Z0-9]+$";

        /// <summary>
        /// Each currency has a default icon and a _150 variant.
        /// </summary>
        public const string SOFT_CURRENCY_ICON_PATH          = "Assets/_DATA/GUI/icons/currencies/gui_currency_soft.png";
        public const string HARD_CURRENCY_ICON_PATH          = "Assets/_DATA/GUI/icons/currencies/gui_currency_hard.png";
        public const string UNCOMMON_CURRENCY_ICON_PATH      = "Assets/_DATA/GUI/icons/currencies/gui_currency_uncommon.png";
        public const string RARE_CURRENCY_ICON_PATH          = "Assets/_DATA/GUI/icons/currencies/gui_currency_rare.png";

        public const string SOFT_CURRENCY_ICON_150_PATH     = "Assets/_DATA/GUI/icons/currencies/gui_currency_soft_150.png";
        public const string HARD_CURRENCY_ICON_150_PATH     = "Assets/_DATA/GUI/icons/currencies/gui_currency_hard_150.png";
        public const string UNCOMMON_CURRENCY_ICON_150_PATH = "Assets/_DATA/GUI/icons/currencies/gui_currency_uncommon_150.png";
        public const string RARE_CURRENCY_ICON_150_PATH     = "Assets/_DATA/GUI/icons/currencies/gui_currency_rare_150.png";

        public const string QUEST_ITEM_PREFAB_PATH  = "Assets/_DATA/GUI/windows/PVEQuests/PVESideQuestItem.prefab";
        public const string QUEST_STAR_PREFAB_PATH  = "Assets/_DATA/GUI/windows/PVEQuests/PVESideQuestStar.prefab";

        /// <summary>
        /// Formatting with 25 gives "+25xp".
        /// </summary>
        public const string EXPERIENCE_REWARD_FORMAT = "+{0}xp";
        /// <summary>
        /// Unity rich text: formatting with 7 gives
        /// "&lt;size=44&gt;7&lt;/size&gt;&lt;size=34&gt;lvl&lt;/size&gt;", showing the number
        /// larger than the "lvl" suffix.
        /// </summary>
        public const string LEVEL_REWARD_FORMAT = "<size=44>{0}</size><size=34>lvl</size>";

        /// <summary>
        /// Hex channels divided by 255: 0x9c is 156, about 0.612, and 0xff is exactly 1. The enemy
        /// fill and background colours hold the same value.
        /// </summary>
        public static readonly Color ALLY_EXPIRIENCE_FILL_COLOR = new Color(0x00, 0x9c, 0xff, 0xff) / 255;
        public static readonly Color ALLY_EXPIRIENCE_BACKGROUND_COLOR = new Color(0x08, 0x73, 0xff, 0xff) / 255;
        public static readonly Color ENEMY_EXPIRIENCE_COLOR = new Color(0xff, 0x29, 0x33, 0xff) / 255;
        public static readonly Color ENEMY_EXPIRIENCE_BACKGROUND_COLOR = new Color(0xff, 0x29, 0x33, 0xff) / 255;
        public static readonly float BEFORE_LEVEL_FX_PROGRESS = 0.9f;

        /// <summary>
        /// Level and experience FX come in one variant per team colour.
        /// </summary>
        public const string                BLUE_TEAM_EXPIRIENCE_UP_FX = "Assets/_DATA/FX/UI/ExperienceUp_Blue.prefab";
        public const string                BLUE_TEAM_lEVEL_UP_FX = "Assets/_DATA/FX/UI/LevelUp_Blue.prefab";
        public const string                RED_TEAM_EXPIRIENCE_UP_FX = "Assets/_DATA/FX/UI/ExperienceUp_Red.prefab";
        public const string                RED_TEAM_lEVEL_UP_FX = "Assets/_DATA/FX/UI/LevelUp_Red.prefab";
        public const string WINLOSE_PATH = "Assets/_DATA/FX/UI/WinLose.prefab";

        public const string DAILY_EVENT_POPUP_PATH = "Assets/_DATA/GUI/windows/DailyEvents/DailyEvent.prefab";
        public const string PATH_TO_SERVER_SHUTDOWN_ALERT_PREFAB = "Assets/_DATA/GUI/windows/1_3_auth_screen/ServerShutdownPopup.prefab";

        /// <summary>
        /// 15000 ms is 15 seconds.
        /// </summary>
        public const int DELAY_BEFORE_NETWORK_STAT_MS = 15000;

    }
}
