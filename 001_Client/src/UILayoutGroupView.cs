/*
 * View whose AddChild puts a transform under the required LayoutGroup with local placement and
 * unit scale, so the group arranges it.
 */
using UISystem;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(LayoutGroup))]
public class UILayoutGroupView : View
{
    public void AddChild(Transform newChild)
    {
        newChild.SetParent(transform, false);
        newChild.transform.localScale = Vector3.one;
    }
}
