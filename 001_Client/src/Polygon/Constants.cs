/*
 * Fixed values for Polygon: UI event kinds, name and file formats, hero and animation speeds,
 * animator parameter names, and UI labels.
 */
namespace Polygon
{
    public static class Constants
    {
        /// <summary>
        /// Each value names a UI event kind.
        /// </summary>
        public enum UIEventsTypes
        { 
            ReturnButtonClicked,
            AddModelClicked,
            RemoveModelClicked,
            InstantiatePrefabAccepted,
            AnimationTypeChanged,
            ModelSelectAccepted,
            ClearAllClicked,
            AnimationSelected,
            GroundSelected,
            PolygonModeChanged,
            JoystickSelected,
            LobbyPrefabSelected
        }

        public const string NonAnimationName = "Non";
        /// <summary>
        /// With {0} filled in, "Hero" gives "HeroClass".
        /// </summary>
        public const string ClassNameFormat = "{0}Class";
        public const string FileNameFormat = "Class.cs";
       
        /// <summary>
        /// These are consts, so their values are copied into each use at compile time.
        /// </summary>
        public const float HeroSpeed = 4.0f;
        public const float AnimationSpeed = 1.0f;
        /// <summary>
        /// Animator parameter names, which differ in case from the lowercase default clip names
        /// below.
        /// </summary>
        public const string RunAnimationParameter = "Run";
        public const string IdleAnimationParameter = "Idle";
        public const string RunAnimationDefaultName = "run";
        public const string IdleAnimationDefaultName = "idle";
        /// <summary>
        /// Scene file name, including the .unity extension.
        /// </summary>
        public const string PolygonSceneName = "Polygon.unity";
        public const string StatesString = "Blending";
        public const string ClipsString = "Clips";
        public const string OnPreset = "Open Presets";
        public const string OffPreset = "Close Preset";
        public const string LobbyCamString = "Lobby camera";
        public const string LobbyPolygonMode = "Lobby";
        public const string DefaultPolygonMode = "Default";
    }

}
