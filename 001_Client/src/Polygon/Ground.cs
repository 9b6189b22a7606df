/*
 * Sets material tiling to width over cell size: x scale 10 with cell size 2 tiles the texture 5
 * times.
 */
namespace Polygon
{
    using UnityEngine;

    public class Ground : MonoBehaviour
    {
        public float CellSize;

        public void ApplyCellSize(float newCellSize)
        {
            CellSize = newCellSize;
            float scale = transform.localScale.x / CellSize;
            GetComponent<MeshRenderer>().sharedMaterial.mainTextureScale = new Vector2(scale, scale);
        }
    }
}
