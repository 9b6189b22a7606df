using System;
using UnityEngine;

namespace Visual
{
    /// <summary>
    /// A marker drawn on the ground. Hide calls back with the decal's type once the hide time has
    /// passed, unless Show is called again first.
    /// </summary>
    public class BaseDecal : MonoBehaviour
    {
        private DecalType mType;
        private float mHideTimeLeft;
        private Action<DecalType> mOnHidden;

        public DecalType Type
        {
            get { return mType; }
        }

        public void Init(DecalType type)
        {
            mType = type;
            mOnHidden = null;
        }

        public virtual void Show()
        {
            mOnHidden = null;
            gameObject.SetActive(true);
        }

        public void Hide(float duration, Action<DecalType> onHidden)
        {
            mHideTimeLeft = duration;
            mOnHidden = onHidden;
        }

        protected virtual void Update()
        {
            if (mOnHidden != null)
            {
                mHideTimeLeft -= Time.deltaTime;
                if (mHideTimeLeft <= 0f)
                {
                    var onHidden = mOnHidden;
                    mOnHidden = null;
                    onHidden(mType);
                }
            }
        }
    }
}
