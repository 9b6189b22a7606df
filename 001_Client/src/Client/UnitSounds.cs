/*
 * Posts a sound-engine event on this game object when an animation key fires, looking up the play
 * or stop event name in a serialized table keyed by animation name.
 */
using UnityEngine;
 
 
 
namespace Client {
    [RequireComponent(typeof(Animator))]
    public class UnitSounds : MonoBehaviour {
 
        public string UnitName;
        public UnitSound[] Sounds;
 
        [System.Serializable]
        public struct UnitSound {
            public string AnimationName;
            public string PlayEvent;
            public string StopEvent;
        }
 
        public enum EventType {
            Play,
            Stop,
        }
 
        public void PlaySound(string animationKey, EventType eventType) {

            // Only the first entry whose AnimationName matches is used, because the loop breaks on
            // a match even when that entry has no event for the requested type; an empty or null
            // event name posts nothing.
            for (var i = 0; i < Sounds.Length; i++)
            {
                if (animationKey == Sounds[i].AnimationName)
                {
                    if (eventType == EventType.Play && !string.IsNullOrEmpty(Sounds[i].PlayEvent))
                    {
                        AkSoundEngine.PostEvent(Sounds[i].PlayEvent, gameObject);
                    }
                    else if (eventType == EventType.Stop && !string.IsNullOrEmpty(Sounds[i].StopEvent))
                    {
                        AkSoundEngine.PostEvent(Sounds[i].StopEvent, gameObject);
                    }
                    break;
                }
            }
        }
    }
}
