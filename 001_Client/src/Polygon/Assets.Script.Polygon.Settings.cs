/*
 * Holds tuning values as an asset: hero and animation speeds and animator parameter names.
 */
using UnityEngine;

namespace Polygon {
    public class Settings : ScriptableObject
    {
        public float HeroSpeed;
        public float AnimationSpeed;
        public string RunAnimationParameter;
        public string IdleAnimationParameter;
    }
}
