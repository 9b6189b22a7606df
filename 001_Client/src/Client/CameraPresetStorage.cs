/*
 * Loads the CameraPreset assets that ResourceSystem returns for CameraPresets into a dictionary of
 * clones keyed by name. It serves the default or lobby preset, falling back to the first entry.
 * LoadPresets must run before either getter, since Presets stays null until then.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


namespace Client
{
    public class CameraPresetStorage
    {
        private const string DefaultPresetName = "Preset 16_9";
        private const string LobbyPresetName = "Preset Lobby";

        public Dictionary<string, CameraPreset> Presets;

        public void LoadPresets()
        {
            CameraPreset[] presets = ResourceSystem.Instance.LoadAllAssets<CameraPreset>("CameraPresets");

            if (presets.Length == 0)
                Log.e("CameraPresetStorage.LoadPresets  presets length is 0");

            Presets = new Dictionary<string, CameraPreset>();

            foreach (CameraPreset preset in presets)
                Presets.Add(preset.Name, preset.Clone());
        }

        public CameraPreset GetDefaultPreset()
        {
            if (Presets.ContainsKey(DefaultPresetName))
                return Presets[DefaultPresetName];

            // With no presets loaded, First throws.
            return Presets.First().Value;
        }

        public CameraPreset GetLobbyPreset()
        {
            if (Presets.ContainsKey(LobbyPresetName))
                return Presets[LobbyPresetName];

            return Presets.First().Value;
        }
    }
}
