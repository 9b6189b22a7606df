/*
 * Holds the scene-space rectangle that the minimap maps onto; the inspector sets its width, height
 * and centre. In the editor, gizmos mark the centre with a red sphere and the four edge midpoints
 * with green cubes.
 */
using UnityEngine;

namespace Client
{
    public class ReferencePoint : MonoBehaviour
    {
        public float MapWidth
        {
            get { return GUI_MAP_WIDTH; }
        }

        public float MapHeight
        {
            get { return GUI_MAP_HEIGHT; }
        }
        public Vector2 MapCenter
        {
            // Only x and z are returned, so the map plane is x-z and the centre's height is
            // dropped.
            get { return new Vector2(MAP_CENTER.x, MAP_CENTER.z); }
        }

        [SerializeField]
        private float GUI_MAP_WIDTH;
        [SerializeField]
        private float GUI_MAP_HEIGHT;
        [SerializeField]
        private Vector3 MAP_CENTER;

        private void OnDrawGizmos()
        {
            Gizmos.color = Color.red;

            Gizmos.DrawSphere(MAP_CENTER, 1);
            Gizmos.color = Color.green;
            // Each cube sits half a dimension from the centre. A width of 200 puts the x cubes at
            // centre.x - 100 and centre.x + 100; the height does the same along z.
            Gizmos.DrawCube(new Vector3(MAP_CENTER.x - GUI_MAP_WIDTH / 2, MAP_CENTER.y, MAP_CENTER.z), Vector3.one);
            Gizmos.DrawCube(new Vector3(MAP_CENTER.x + GUI_MAP_WIDTH / 2, MAP_CENTER.y, MAP_CENTER.z), Vector3.one);
            Gizmos.DrawCube(new Vector3(MAP_CENTER.x, MAP_CENTER.y, MAP_CENTER.z - GUI_MAP_HEIGHT / 2), Vector3.one);
            Gizmos.DrawCube(new Vector3(MAP_CENTER.x, MAP_CENTER.y, MAP_CENTER.z + GUI_MAP_HEIGHT / 2), Vector3.one);
        }
    }
}
