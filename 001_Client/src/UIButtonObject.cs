/*
 * Switches a UI element between selected and unselected looks. Three flags decide whether it
 * toggles the active state, sets the colour of a Graphic on the same object, and sets the local
 * scale. It then invokes the matching UnityEvent.
 */
using UnityEngine.Events;
using UnityEngine;
using UnityEngine.UI;

public class UIButtonObject : MonoBehaviour
{
  public bool ChangeVisibility = true;
  public bool ChangeColor;
  public bool ChangeScale;
  [Header("Colors")]
  [SerializeField]
  Color _selectedColor = Color.white;
  [SerializeField]
  Color _unselectedColor = Color.white;
  [SerializeField]
  [Header("Scales")]
  Vector3 _selectedScale = Vector3.one;
  [SerializeField]
  Vector3 _unselectedScale = Vector3.one;

  [Header("Events")]
  public UnityEvent OnSelected;
  public UnityEvent OnUnselected;

  Graphic _image;

  void Awake()
  {
    // Cached once. If there is no Graphic, the colour step is skipped even with ChangeColor on.
    _image = GetComponent<Graphic>();
  }

  /// <summary>
  /// Sets the selected state.
  /// </summary>
  public void SetSelectedState()
  {
    if(ChangeVisibility)
    {
      gameObject.SetActive(true);
    }

    if(ChangeColor && _image != null)
    {
      _image.color = _selectedColor; 
    }

    if(ChangeScale)
    {
      gameObject.transform.localScale = _selectedScale;
    }

    // Invoked whatever the flags, so listeners run even when no look changes.
    OnSelected.Invoke();
  }

  /// <summary>
  /// Sets the unselected state.
  /// </summary>
  public void SetUnselectedState()
  {
    if(ChangeVisibility)
    {
      // With ChangeVisibility on, the object is deactivated first, and the colour and scale are
      // then applied to the inactive object.
      gameObject.SetActive(false);
    }

    if(ChangeColor && _image != null)
    {
      _image.color = _unselectedColor; 
    }

    if(ChangeScale)
    {
      gameObject.transform.localScale = _unselectedScale;
    }

    OnUnselected.Invoke();
  }
}
