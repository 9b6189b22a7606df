/*
 * Runs one-time upgrades of locally stored data once per data version, tracked by two PlayerPrefs
 * keys: the current version, rewritten after each migration, and the first version ever recorded,
 * written only once.
 */
using UnityEngine;

namespace Client
{
    public static class DataMigration
    {
        public const int DATA_VERSION = 1;

        public const string CURRENT_VERSION = "DataMigration.CurrentDataVersion";
        public const string FIRST_VERSION = "DataMigration.FirstDataVersion";

        public static void Run()
        {
            // A missing key reads as 0, so a fresh install runs the cache clean-up.
            int currentDataVersion = PlayerPrefs.GetInt(CURRENT_VERSION);
            if (currentDataVersion < DATA_VERSION)
            {
                Log.i("DataMigration from {0} to {1} started", currentDataVersion, DATA_VERSION);
                cleanCacheAfterMigrationTo54(currentDataVersion);

                if (!PlayerPrefs.HasKey(FIRST_VERSION))
                {
                    PlayerPrefs.SetInt(FIRST_VERSION, DATA_VERSION);
                }

                PlayerPrefs.SetInt(CURRENT_VERSION, DATA_VERSION);
                Log.i("DataMigration from {0} to {1} finished", currentDataVersion, DATA_VERSION);
            }
        }

        private static void cleanCacheAfterMigrationTo54(int processedVersion)
        {
            // Only data recorded below version 1 has its cache cleared.
            if (processedVersion < 1)
            {
                Log.i("Cleaning cache after migration to Unity 5.4");
                UnityEngine.Caching.CleanCache();
            }
        }
    }
}
