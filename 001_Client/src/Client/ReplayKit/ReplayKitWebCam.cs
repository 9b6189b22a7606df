/*
 * Component that only holds a serialized RawImage reference assigned in the inspector; it declares
 * no behaviour.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Client.ReplayKit {
    public class ReplayKitWebCam : MonoBehaviour {
        [SerializeField]
        private RawImage rawImage;
    }
}
