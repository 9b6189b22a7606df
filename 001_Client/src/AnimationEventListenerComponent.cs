/*
 * Base component whose empty ShowEvent and HideEvent subclasses override to react to named
 * animation events.
 */
using UnityEngine;

public class AnimationEventListenerComponent : MonoBehaviour
{
    public virtual void ShowEvent(string name)
    {
    }

    public virtual void HideEvent(string name)
    {
    }
}
