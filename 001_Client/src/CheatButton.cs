/*
 * A UI button whose Init stores a label and a cheat string. Each click raises CheatClickedEvent
 * with that string.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

public class CheatButton : MonoBehaviour
{
    public event Action<string> CheatClickedEvent;

    [SerializeField]
    private Text _buttonText;
    [SerializeField]
    private Button _Button;
    private string _cheatValue;

    public void Init(string buttonText, string cheatValue)
    {
        _cheatValue = cheatValue;
        if (_buttonText != null)
        {
            _buttonText.text = buttonText;
        }
        else
        {
            // A missing label is only logged, and the cheat value and click listener are still set
            // up.
            Log.e("CheatButton.Init:_buttonText is null ");
        }
        if (_Button != null)
        {
            // Each Init call adds another listener, so after two calls one click raises the event
            // twice.
            _Button.onClick.AddListener(OnButtonClick);
        }
    }

    private void OnButtonClick()
    {
        if (CheatClickedEvent != null) { CheatClickedEvent(_cheatValue); }
    }
}
