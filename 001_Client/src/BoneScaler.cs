/*
 * Hides and reshows named bones in response to animation events by changing their scale. HideEvent
 * puts the first bone whose name matches into _scaledBones, LateUpdate forces every listed bone to
 * zero scale each frame, and ShowEvent sets the bone back to scale one and takes it out of the
 * list.
 */
using System.Collections.Generic;
using UnityEngine;

public class BoneScaler : AnimationEventListenerComponent
{
    [SerializeField]
    private Transform[] bones;
    
    private List<Transform> _scaledBones = new List<Transform>();

    void LateUpdate()
    {
        for (int i = 0; i < _scaledBones.Count; ++i)
        {
            // This is reapplied every frame in LateUpdate, which Unity runs after animation is
            // evaluated, so an animator that writes bone scale cannot bring a hidden bone back.
            _scaledBones[i].localScale = Vector3.zero;
        }
    }
    
    public override void ShowEvent(string name)
    {
        for (int i = 0; i < bones.Length; ++i)
        {
            if (bones[i] != null && bones[i].name == name)
            {
                var bone = bones[i];
                if (bone != null)
                {
                    bone.localScale = Vector3.one;
                    if (_scaledBones.Contains(bone))
                    {
                        _scaledBones.Remove(bone);
                    }
                    break;
                }
            }
        }
    }
    
    public override void HideEvent(string name)
    {
        for (int i = 0; i < bones.Length; ++i)
        {
            if (bones[i] != null && bones[i].name == name)
            {
                var bone = bones[i];
                if (bone != null && ! _scaledBones.Contains(bone))
                {
                    _scaledBones.Add(bone);
                    break;
                }
            }
        }
    }
}
