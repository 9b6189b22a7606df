/*
 * Gizmo helpers that draw a circle as line segments and a line with a two-stroke arrowhead, plus a
 * serializable min/max pair with an inclusive test.
 */
namespace PigeonCoopToolkit.Utillities
{
    using System;
    using UnityEngine;

    public static class GizmosExtra
    {
        public static void GizmosDrawCircle(Vector3 position, Vector3 up, float size, int divisions)
        {
            // The start spoke is up rotated 90° about world X; for up = (0,1,0) it is (0,0,size).
            Vector3 vector = (Quaternion.Euler(90f, 0f, 0f) * up) * size;
            for (int i = 0; i < divisions; i++)
            {
                // Each segment advances 360/divisions degrees around up, e.g. 45° for 8 divisions;
                // zero divisions draws nothing.
                Vector3 vector2 = (Quaternion.AngleAxis(360f / ((float) divisions), up) * vector);
                Gizmos.DrawLine(position + vector, position + vector2);
                vector = vector2;
            }
        }

        public static void GizmosDrawArrow(Vector3 from, Vector3 to, float arrowSize)
        {
            Gizmos.DrawLine(from, to);
            Vector3 vector = to - from;
            vector = vector.normalized * arrowSize;
            // The barbs are the direction rotated ±45° about world Z, so they open in the XY
            // plane.
            Gizmos.DrawLine(to, to - ((Vector3) (Quaternion.Euler(0f, 0f, 45f) * vector)));
            Gizmos.DrawLine(to, to - ((Vector3) (Quaternion.Euler(0f, 0f, -45f) * vector)));
        }
    }

    [Serializable]
    public class Range
    {
        public float Min;
        public float Max;

        public bool WithinRange(float value)
        {
            // Both ends are inclusive: with Min 1 and Max 2, both 1 and 2 pass.
            return ((this.Min <= value) && (this.Max >= value));
        }
    }
}
