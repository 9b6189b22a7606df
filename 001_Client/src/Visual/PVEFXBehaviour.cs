using Client;
using UnityEngine;
using Visual.Tweens;

namespace Visual
{
    /// <summary>
    /// A scripted PVE effect placed in the world: Stop fades it through its FXTween children, and
    /// it goes back to the pool at once or after FadeOutDuration.
    /// </summary>
    public class PVEFXBehaviour : MonoBehaviour
    {
        public float FadeOutDuration;

        private FXTween[] tweens;

        private void Awake()
        {
            this.tweens = this.GetComponentsInChildren<FXTween>(true);
        }

        public void Stop()
        {
            if (tweens != null && tweens.Length > 0)
            {
                for (int i = 0; i < tweens.Length; ++i)
                {
                    tweens[i].Duration = FadeOutDuration;
                    tweens[i].Play();
                }
            }
        }

        public void DelayedSelfDestroy()
        {
            if (Director.Exists)
                Director.Instance.Scheduler.Schedule(SelfDestroy, this.FadeOutDuration);
            else
                SelfDestroy();
        }

        public void SelfDestroy()
        {
            GameObjectsPool.SafeDespawn(gameObject);
        }

        private void OnDestroy()
        {
            if (Director.Exists)
            {
                Director.Instance.Scheduler.Unschedule(SelfDestroy);
            }
        }
    }
}
