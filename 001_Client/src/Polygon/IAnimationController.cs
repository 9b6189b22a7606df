/*
 * Animation playback control: play by name, by index, or through run and idle shortcuts. It also
 * adjusts speed, lists animations, and reports changes through OnAnimationChanged.
 */
using System;
using System.Collections.Generic;

namespace Polygon
{
    public interface IAnimationController
    {
        event Action<string> OnAnimationChanged;
        float PlayBackSpeed { get; set; }
        string CurrentAnimation { get; }

        void PlayAnimation(string animation);
        void PlayAnimationByIndex(int index);
        void PlayAnimationRun();
        void PlayAnimationIdle();
        void SetupAnimator();
        List<string> GetAnimationList();
    }
}
