/*
 * Folder names for map data, spawners and triggers, plus the two kinds of map object.
 */
namespace Shared.Battle
{
	public static class MapDataBehaviourConstants
	{
		public const string SPAWNERS_FOLDER_NAME = "Spawners";
		public const string TRIGGERS_FOLDER_NAME = "Triggers";
		public const string MAPDATA_FOLDER_NAME = "MapData";
	}

	public enum MapObjectType
	{
		WayPoint,
        SpawnPoint
	}
}
