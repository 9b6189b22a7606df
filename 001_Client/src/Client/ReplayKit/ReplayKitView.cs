/*
 * Groups the replay widget, countdown counter and webcam components as public references set in
 * the Unity inspector.
 */
using UnityEngine;

namespace Client.ReplayKit {
    public class ReplayKitView : MonoBehaviour {
        public ReplayKitWidget Widget;
        public ReplayKitCounter Counter;
        public ReplayKitWebCam WebCam;
    }
}
