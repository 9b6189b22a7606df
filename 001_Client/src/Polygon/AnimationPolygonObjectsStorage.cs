/*
 * Holds the list of hero prefab entries used by the polygon scene and looks them up by name. Each
 * entry pairs a name with a normal prefab, an optional lobby prefab and two animator controllers.
 * Lookups in lobby mode only consider entries that have a lobby prefab and fall back to another
 * entry instead of returning null. The export prefab list is kept separately and can be
 * deduplicated.
 */
namespace Polygon
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;
    using PolygonMode = Polygon.PolygonMode;

    public class AnimationPolygonObjectsStorage : MonoBehaviour
    {
        public List<GameObject> PrefabsToExport;
        [HideInInspector] public List<PrefabData> HeroesPrefabs; 

        public PrefabData GetDefaultPrefabByName(string prefabName)
        {
            for (int i = 0; i < HeroesPrefabs.Count; i++)
            {
                // The first entry with that name wins; the result is null when none matches.
                if (HeroesPrefabs[i].Name == prefabName) return HeroesPrefabs[i];
            }

            return null;
        }

        public PrefabData GetLobbyPrefabDataByName(string prefabName)
        {
            PrefabData toReturn = null;
            for (int i = 0; i < HeroesPrefabs.Count; i++)
            {
                // Entries without a lobby prefab are skipped even when their name matches.
                if (HeroesPrefabs[i].LobbyPrefab == null) continue;
                toReturn = HeroesPrefabs[i];
                if (HeroesPrefabs[i].Name == prefabName) return HeroesPrefabs[i];
            }

            // Fallback order is an exact match, then the last entry with a lobby prefab, then the
            // list's first entry. With A (lobby), B (no lobby) and C (lobby), asking for "X"
            // returns C. An empty list makes this index throw.
            if (toReturn == null) toReturn = HeroesPrefabs[0];

            return toReturn;
        }

        public PrefabData GetPrefabDataByName(string prefabName, PolygonMode polygonMode)
        {
            if (polygonMode == PolygonMode.Lobby) return GetLobbyPrefabDataByName(prefabName);
            return GetDefaultPrefabByName(prefabName);
        }

        public List<string> GetModelsPrefabsNames()
        {
            List<string> toReturn = new List<string>();
            for (int i = 0; i < HeroesPrefabs.Count; i++)
            {
                toReturn.Add(HeroesPrefabs[i].Name);
            }

            return toReturn;
        }

        public List<string> GetLobbyPrefabsList()
        {
            List<string> toReturn = new List<string>();
            for (int i = 0; i < HeroesPrefabs.Count; i++)
            {
                if (HeroesPrefabs[i].LobbyPrefab != null)
                {
                    toReturn.Add(HeroesPrefabs[i].Name);
                }
            }

            return toReturn;
        }

        public void RemoveDublicates()
        {
            // Distinct compares GameObject references and keeps the first occurrence of each, in
            // order.
            PrefabsToExport = PrefabsToExport.Distinct().ToList();
        }

        [Serializable]
        public class PrefabData
        {
            public string Name;
            public GameObject NormalPrefab;
            public GameObject LobbyPrefab;
            public RuntimeAnimatorController UntransitionController;
            public RuntimeAnimatorController LobbyUntransitionController;

            public PrefabData(string name, GameObject normalPrefab, GameObject lobbyPrefab, 
                RuntimeAnimatorController untransitionController, RuntimeAnimatorController lobbyUntransitionController)
            {
                Name = name;
                NormalPrefab = normalPrefab;
                LobbyPrefab = lobbyPrefab;
                this.UntransitionController = untransitionController;
                this.LobbyUntransitionController = lobbyUntransitionController;
            }
        }
    }
}
