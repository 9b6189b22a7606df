/*
 * Timer for pooled objects. Init schedules SelfDestroy after timeToLive seconds, which raises
 * OnDestroy with this component and then returns the object to the pool. Destroy cancels the
 * pending call.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Visual
{
    public class AutoDestroy : MonoBehaviour
    {
        public DestroyEvent OnDestroy = new DestroyEvent();

        public class DestroyEvent : UnityEvent<AutoDestroy>
        {
            
        }
        
        public void Init(float timeToLive)
        {
            Invoke("SelfDestroy", timeToLive);
        }

        public void Destroy()
        {
            CancelInvoke();
        }

        void SelfDestroy()
        {
            OnDestroy.Invoke(this);
            Client.GameObjectsPool.SafeDespawn(gameObject);
        }
    }
}
