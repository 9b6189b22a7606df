/*
 * Stores a spawn point's id, position and waypoints, plus the tag and time of its latest spawn,
 * which other code updates.
 */
namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected class Spawner
            {
                public readonly ID<SpawnPointData> id;
                public readonly bool glyphSpawner;

                public readonly Vector2D position;
                public readonly Vector2D[] wayPoints;

                public string lastSpawnedUnitTag;
                public int lastSpawnTime;


                public Spawner(ID<SpawnPointData> id, bool glyphSpawner, Vector2D position, Vector2D[] wayPoints)
                {
                    this.id = id;
                    this.glyphSpawner = glyphSpawner;
                    this.position = position;
                    this.wayPoints = wayPoints;
                }

                public bool IsRoshanSpawner()
                {
                    // A case-insensitive substring test on the last spawned unit's tag; while the
                    // tag is null, the result is false.
                    return lastSpawnedUnitTag != null && lastSpawnedUnitTag.ToLower().Contains("roshan");
                }
            }
        }
    }
}
