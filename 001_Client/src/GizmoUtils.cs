/*
 * Draws a gizmo line in the given colour with a two-stroke arrowhead at the target end.
 */
using UnityEngine;

public static class GizmoUtils
{
  public static void DrawGizmoArrow(Vector3 startPoint, Vector3 targetPoint, Color color, float arrowAngle, float arrowSize)
  {
    Gizmos.color = color;
    Gizmos.DrawLine(startPoint, targetPoint);

    //drawing the arrow
    Vector3 dir = (targetPoint - startPoint).normalized;
    // Each stroke is the reversed direction turned by plus or minus arrowAngle degrees about the
    // world Y axis; if start equals target, dir is zero and both strokes collapse onto the target.
    Gizmos.DrawLine(targetPoint, targetPoint - Quaternion.Euler(0, arrowAngle, 0) * dir * arrowSize);
    Gizmos.DrawLine(targetPoint, targetPoint - Quaternion.Euler(0, -arrowAngle, 0) * dir * arrowSize);
  }
}
