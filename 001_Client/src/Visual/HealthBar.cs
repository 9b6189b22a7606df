using UnityEngine;
using UnityEngine.UI;

namespace Visual
{
    /// <summary>
    /// A unit's health bar: one quad of the graphic's colour, filled from the left edge of its rect
    /// to Health / MaxHealth of its width.
    /// </summary>
    public class HealthBar : MaskableGraphic
    {
        public int Health;
        public int MaxHealth;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var rect = rectTransform.rect;
            var fill = MaxHealth > 0 ? Mathf.Clamp01((float)Health / MaxHealth) : 0f;
            var right = rect.xMin + rect.width * fill;
            var c = color;
            vh.AddVert(new Vector3(rect.xMin, rect.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(rect.xMin, rect.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(right, rect.yMax), c, new Vector2(fill, 1f));
            vh.AddVert(new Vector3(right, rect.yMin), c, new Vector2(fill, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }
}
