/*
 * A progress bar with a main image and a buff image, each showing its value through
 * Image.fillAmount. Subclasses can override both setters to show progress another way.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UISystem
{
    public class UIProgressBarView : View
    {
        [SerializeField]
        protected Image _img;

        [SerializeField]
        protected Image _buff;

        /// <summary>
        /// There is no null check, so both images must be assigned before these setters are called.
        /// </summary>
        public virtual void SetProgress(float progress)
        {
            _img.fillAmount = progress;
        }

        public virtual void SetBuffProgess(float progress)
        {
            _buff.fillAmount = progress;
        }
    }
}
