/*
 * Places an effect prefab using an int ID, a position, a rotation and a scale.
 */
using Geom3d;

namespace Shared.Battle
{
    public struct PVEFX
    {
        public string PathToPrefab;
        public int ID;
        public Vector3 Position;
        public Vector3 Rotation;
        public Vector3 Scale;
    }
}
