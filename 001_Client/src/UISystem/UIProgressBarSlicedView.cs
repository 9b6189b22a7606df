/*
 * Shows progress by moving the right anchor of each image's RectTransform, so the images are
 * resized rather than filled.
 */
using UnityEngine;

namespace UISystem
{
    public class UIProgressBarSlicedView : UIProgressBarView 
    {
        public override void SetProgress(float progress)
        {
            // Only anchorMax.x changes. A progress of 0.5 puts the right anchor at the parent's
            // midpoint.
            var size = _img.rectTransform.anchorMax;
            size.x = progress;
            _img.rectTransform.anchorMax = size;
        }

        public override void SetBuffProgess(float progress)
        {
            var size = _buff.rectTransform.anchorMax;
            size.x = progress;
            _buff.rectTransform.anchorMax = size;
        }
    }
}
