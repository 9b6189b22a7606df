namespace ExtResources
{
    /// <summary>
    /// Names of the scenes the core loop runs in.
    /// </summary>
    public static class Consts
    {
        private static readonly string[] GameScenes = { "startup", "Loading", "__Lobby", "PVEMenu", "BattleRewards", "Polygon" };

        /// <summary>
        /// True for a scene the game's own flow loads; battle scenes are told by their name prefix.
        /// </summary>
        public static bool IsGameScene(string sceneName)
        {
            return System.Array.IndexOf(GameScenes, sceneName) >= 0;
        }
    }
}
