/*
 * Caches every AnimationEventListenerComponent under this object once in Awake and forwards each
 * Show or Hide string to all of them; listeners added later are not reached.
 */
using UnityEngine;

public class AnimationsEventsHub : MonoBehaviour {
    
    private AnimationEventListenerComponent [] eventListeners;
    

    private void Awake () {

        eventListeners = GetComponentsInChildren<AnimationEventListenerComponent>();
    }

    public void Show (string arg) {

        for (int i=0; i< eventListeners.Length; i++) {

            eventListeners[i].ShowEvent (arg);
        }
    }

    public void Hide (string arg) {

        for (int i=0; i< eventListeners.Length; i++) {

            eventListeners[i].HideEvent (arg);
        }
    }


}
