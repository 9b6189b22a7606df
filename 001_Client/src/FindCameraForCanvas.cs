/*
 * On start, switches this object's Canvas to screen-space-camera rendering and binds it to the
 * Camera on the GameObject named CameraName; if no object has that name, the mode still changes
 * but worldCamera is left as it was.
 */
using UnityEngine;

public class FindCameraForCanvas : MonoBehaviour
{
  public string CameraName = "UICamera";

  private void Start()
  {
    var canvas = GetComponent<Canvas>();
    canvas.renderMode = RenderMode.ScreenSpaceCamera;
    var cameraObject = GameObject.Find(CameraName);
    if (cameraObject != null)
    {
      canvas.worldCamera = cameraObject.GetComponent<Camera>();
    }
  }

  // Update is called once per frame
  private void Update()
  {
  }
}
