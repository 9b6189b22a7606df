/*
 * Static helpers between the Unity client and shared code. They copy vectors component by
 * component between Unity and Geom3d, flip the sign of logic angles for display, and map Unity's
 * runtime platform to the shared PlatformType.
 */
using Shared.Meta;
using UnityEngine;

namespace Conversions
{
    public static class Vector3Conversions
    {
        public static Geom3d.Vector3 ToShared(this Vector3 v)
        {
            return new Geom3d.Vector3
            {
                x = v.x,
                y = v.y,
                z = v.z
            };
        }
        public static Vector3 ToUnity(this Geom3d.Vector3 v)
        {
            return new Vector3(v.x, v.y, v.z);
        }
    }

    public static class CoordsConversions
    {
        /// <summary>
        /// Negates the angle, so a logic angle of 90 becomes -90 on the visual side.
        /// </summary>
        public static float LogicToVisualAngle(float angle)
        {
            return -angle;
        }
    }

    public static class PlatformConversions
    {
        public static PlatformType GetPlatformFromRuntimePlatform(RuntimePlatform runtimePlatform)
        {
           PlatformType platform = PlatformType.Unknown;
            switch (runtimePlatform)
            {
				case RuntimePlatform.Android:
					platform = PlatformType.Android;
				    break;
				case RuntimePlatform.IPhonePlayer:
					platform = PlatformType.Ios;
					break;
                // Every platform other than Android and iPhone, the editor platforms included,
                // maps to Unknown.
                default:
					platform = PlatformType.Unknown;
                    break;
            }
            return platform;
        }
    }
}
