/*
 * Switches a TextMeshPro label between a selected and an unselected color, both white by default.
 * Awake takes the label from the same object, and without one, Select and Unselect do nothing.
 */
using TMPro;
using UISystem;
using UnityEngine;

public class UITextMeshProUGUIColorSwitchView : View
{
    TextMeshProUGUI _label;

    [SerializeField]
    Color _selectedColor = Color.white;
    [SerializeField]
    Color _unselectedColor = Color.white;

    void Awake()
    {
        if(_label == null)
        {
            _label = this.GetComponent<TextMeshProUGUI>();
        }      
    }

    public void Select()
    {
        if(_label != null)
        {
            _label.color = _selectedColor;
        }        
    }

    public void Unselect()
    {
        if (_label != null)
        {
            _label.color = _unselectedColor;
        }
    }

}
