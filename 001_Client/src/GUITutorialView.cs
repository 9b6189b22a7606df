/*
 * Swaps a "show tutorial" control for a tutorial image loaded from _tutorialPath, and swaps back
 * when the image is clicked. ShowTutorial changes nothing if the sprite fails to load.
 */
using Client;
using UISystem;
using UnityEngine;
using UnityEngine.UI;

public class GUITutorialView : View {
    [SerializeField]
    GameObject _objShowTutorial;
    [SerializeField]
    GameObject _objTutorial;
    [SerializeField]
    Image _imgTutorial;
    [SerializeField]
    string _tutorialPath;

    Sprite _tutorial;

    public void ShowTutorial() {
        _tutorial = ResourceSystem.Instance.LoadAsset<Sprite>(_tutorialPath);
        if(_tutorial != null) {
            _objShowTutorial.SetActive(false);
            _imgTutorial.sprite = _tutorial;
            var clickHandler = _objTutorial.GetComponent<UIButtonView>();
            // Clicking the image runs SwitchToButton, which unsubscribes itself before hiding.
            clickHandler.Command.Clicked += SwitchToButton;
            _objTutorial.SetActive(true);
        }
    }

    public void HideTutorial() {
        _objTutorial.SetActive(false);
        _imgTutorial.sprite = null;
        // The loaded sprite is released after the image stops referencing it.
        Resources.UnloadAsset(_tutorial);
        _objShowTutorial.SetActive(true);
    }

    void SwitchToButton(View button) {
        var clickHandler = _objTutorial.GetComponent<UIButtonView>();
        clickHandler.Command.Clicked -= SwitchToButton;
        HideTutorial();
    }
}
