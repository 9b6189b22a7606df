using UnityEngine;

/// <summary>
/// A behaviour that does its work in Refresh: each frame on its own, or only when its owner calls
/// Refresh once ExternalUpdate is set (see FollowTransform).
/// </summary>
public abstract class UpdateComponent : MonoBehaviour
{
    public bool ExternalUpdate;

    protected virtual void Update()
    {
        if (!ExternalUpdate)
        {
            Refresh();
        }
    }

    public abstract void Refresh();
}
