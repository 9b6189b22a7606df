/*
 * A button view that holds a string Value. Setting ButtonText stores the label and writes it into
 * the assigned text component.
 */
using TMPro;
using UISystem;
using UnityEngine;

public class UICheatButtonView : UIButtonView
{
    [SerializeField]
    private TextMeshProUGUI _text;

    private string _buttonText;
    
    public string Value { get; set; }

    public string ButtonText
    {
        get { return _buttonText; }
        set
        {
            _buttonText = value;
            _text.text = value;
        }
    }
}
