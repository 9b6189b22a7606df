/*
 * Shared string keys and composite format strings for text output.
 */
namespace Client
{
    public static class StringConstants
    {
        public const string FN_BATTLE_SERVER_ADRESS = "serverAddress";
        public const string FN_APPLICATION_VERSION = "applicationVersion";
        public const string FN_BUNDLES_VERSION = "bundlesVersion";
        public const string FN_IMPORTANT_RESOURCE_HASH = "importantResourceHash";
        public const string NAME_WITH_ID_FORMAT = "{0} id: {1}";
        public const string CHEAT_RESPONCE_FORMAT = "{0}: result:  {1}";
        public const string LOADING_PROGRESS_FORMAT = "{0}%";
        public const string DOWNLOAD_PROGRESS_FORMAT = "{0} MB / {1} MB";
        public const string LOADING_BATTLE_FORMAT = "{0}%";
        /// <summary>
        /// D2 pads an integer to two digits, so 5 becomes "05 s".
        /// </summary>
        public const string RESPAWN_TIME_FORMAT = "{0:D2} s";
        public const string QUEST_MESSAGE_FORMAT = "{0}: {1}/{2}";
        public const string QUEST_PROGRESS_FORMAT = "{0}/{1}";
        /// <summary>
        /// Two integers padded by D2, so 3 and 7 give "03:07".
        /// </summary>
        public const string SCOREBOARD_TIME_FORMAT = "{0:D2}:{1:D2}";
        /// <summary>
        /// The custom 00 format also pads, but with spaces around the colon, so 3 and 7 give "03 :
        /// 07".
        /// </summary>
        public const string MATCHMAKING_TIME_FORMAT = "{0:00} : {1:00}";
        /// <summary>
        /// No padding here, so 3 and 7 give "3:7".
        /// </summary>
        public const string LOBBY_TIME_FORMAT = "{0}:{1}";
    }
}
