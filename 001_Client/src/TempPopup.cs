/*
 * A popup whose Pressed handler notifies any OnPressed subscribers and then destroys its own game
 * object, so it acts only once.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class TempPopup : MonoBehaviour
{
    [SerializeField] private UnityEngine.UI.Text _text;
    public RectTransform Transform;

    public delegate void OnbuttonDelegate();

    public event OnbuttonDelegate OnPressed;

    public void SetText(string text)
    {
        _text.text = text;
    }

    public void Pressed()
    {
        if (OnPressed != null)
        {
            OnPressed();
        }

        Object.Destroy(gameObject);
    }
}
