/*
 * An invisible UI graphic that draws no mesh yet accepts every raycast.
 */
using UnityEngine;
using UnityEngine.UI;

public class Touchable : Graphic
{
    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
    }

    public override bool Raycast(Vector2 sp, Camera eventCamera)
    {
        return true;
    }
}
