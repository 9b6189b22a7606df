/*
 * UI constants for the window system: the root panel name, the list of window types and the window
 * priorities. WindowFactory looks up an existing window by its WindowType member's name under the
 * root panel, so those names must match the child object names there.
 */
namespace UISystem
{
    public class Constants
    {
        /// <summary>
        /// Root Canvas Transform
        /// </summary>
        public static string RootPanelName = "RootUIPanel";

        /// <summary>
        /// Only DebugButton has an explicit value, and the rest count up by one in declaration
        /// order (SettingsButton is 10, None is 11, Minimap is 12). Inserting a member shifts the
        /// numbers of every member after it. Renaming one changes the object name WindowFactory
        /// searches for.
        /// </summary>
        public enum WindowType
        {
            DebugButton = 0,
            CameraPresetWidget,
            SelectJoystickWidget,
            NetworkQualityWidget,
            AnnounceWidget,
            ScoreBoardWidget,
            SelectUnitWidget,
            MessageWidget,
            PerformanceWidget,
            WifiSignal,
            SettingsButton,
            None,

            Minimap,
            MiniMap2,
            Spinner,
            Default,
            PanelTest1,
            PanelTest2,
            PanelTest3,
            HUDPanelTest,
            DeathWidget,

            /// <summary>
            /// These names double as the child object names WindowFactory searches for under the
            /// root panel before it falls back to the controller's view path.
            /// </summary>
            GUI_1_1_logo_screen,
            GUI_1_2_loading_screen,
            GUI_1_3_auth_screen,
            GUI_1_4_gameupdate_screen,
            GUI_1_5_error_screen,
            GUI_1_6_rateus_screen,
            GUI_1_7_connectsocial_screen,
            GUI_1_8_reconnect_screen,
            GUI_MainMenu,
            GUI_Background,
            GUI_2_0_mainmenu_screen,
            guiMainMenuPvE,
            guiMainMenuPvP,
            GUI_2_1_shopmain_screen,
            GUI_2_2_shopheroesandskins_screen,
            GUI_2_3_shophardcurrency_screen,
            GUI_2_4_shopequipment_screen,
            GUI_2_5_shopboosters_screen,
            GUI_2_6_retention_screen,
            GUI_2_7_dailygifts_screen,
            GUI_2_8_dailyquests_screen,
            GUI_2_9_playerprofile_screen,
            GUI_2_10_mail_screen,
            GUI_2_11_chat_screen,
            GUI_2_13_friends_screen,
            GUI_2_14_heroroster_screen,
            GUI_2_15_heroinfo_screen,
            GUI_2_15_1_herostory_screen,
            GUI_2_16_heroequipment_screen,
            GUI_2_17_runeoverview_screen,
            GUI_2_18_runeselect_screen,
            GUI_2_19_news_screen,
            GUI_2_20_summonerspower_screen,
            GUI_2_21_settings_screen,
            GUI_2_22_raitings_screen,
            GUI_inventory_screen,
            GUI_achievements_screen,
            GUI_3_1_customgame_screen,
            GUI_3_2_mapselect_screen,
            GUI_3_3_1_readyconfirm_screen,
            GUI_3_3_matchmaking_screen,
            GUI_search_battle_screen,
            GUI_accept_battle_screen,
            GUI_3_4_beforebattle_screen,
            GUI_3_5_loading_screen,
            GUI_3_5_1_loading_pve_screen,
            GUI_3_6_campaignselectchapter_screen,
            GUI_3_7_campaignselectmission_screen,
            GUI_3_8_campaignmissioninfo_screen,
            GUI_3_9_campaignconfigureteam_screen,
            MsgboxInput,
            GUI_Alert,
            GUI_RewardAlert,
            GUI_InputPopup,
            GUI_4_0_ingame_hud,
            GUI_4_2_ingamesettings_screen,
            GUI_4_5_victory_screen,
            GUI_4_6_defeat_screen,
            GUI_4_4_scoreboard,
            GUI_4_7_scoreboardafterbattle,
            PVEDialog,
            Joystick,
            UnitsUIWindow,
            UnitUI,
            PopupAbility,
            PopupSummonerPower,
            AfterBattleWindow,
            FriendsWindow,
            FriendsFindWindow,
            PartyMatchmakingWindow,
            PVESideQuests,
            BattleRewards,
            GUI_Timer,
            DailyEvent,
            CatchAllTouches,
            ServerShutdownAlert,
            PVEMenu,
        }

        /// <summary>
        /// Ordered from Low = 0 up to Blocker = 3, so priorities can be compared as integers.
        /// </summary>
        public enum WindowsPriority
        {
            Low = 0,
            Default,
            High,
            Blocker
        }
    }
}
