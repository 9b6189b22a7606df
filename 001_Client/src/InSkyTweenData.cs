/*
 * Asset that holds a fly trajectory curve and exposes it read-only.
 */
using UnityEngine;

public class InSkyTweenData : ScriptableObject
{
    [SerializeField]
    private AnimationCurve _flyTrajectory;

    public AnimationCurve FlyTrajectory
    {
        get
        {
            return this._flyTrajectory;
        }
    }
}
