/*
 * One unit button in the unit selection strip. It keeps the unit id, shows an icon and a text, and
 * raises ButtonClickEvent with that id when clicked. The dead state disables the button and the
 * alive state enables it and clears the text, while the countdown text itself is written by the
 * controller. The selection look switches the layout element's minimum size between two serialized
 * values and toggles an optional border.
 */
using Shared;
using Shared.Battle;
using System;
using TMPro;
using UISystem;
using UnityEngine;
using UnityEngine.UI;

public class UISelectUnitButtonView : View
{
    [SerializeField] private UIButtonView _button;
    [SerializeField] private TextMeshProUGUI _text;
    [SerializeField] private Image _image;
    [SerializeField] private float _normalSize;
    [SerializeField] private float _selectedSize;
    [SerializeField] private LayoutElement _layoutElement;
    [SerializeField] private Image _selectedBorder;

    private ID<IEntity> _id;

    public TextMeshProUGUI Text { get { return _text; } }
    public Image Image { get { return _image; } }

    public ID<IEntity> Id { get { return _id; } }
    public bool IsDead { get; private set; }

    public event Action<ID<IEntity>> ButtonClickEvent;

    public void Init(ID<IEntity> id, Sprite icon, string text)
    {
        _id = id;
        _text.text = text;

        // With a null icon the sprite already on the image is kept.
        if(icon != null)
            _image.sprite = icon;

        // Every button starts unselected, and the controller enlarges it later through
        // SetSelectedSize.
        SetNormalSize();
    }

    private void Awake()
    {
        // Subscribes once per object lifetime, so a pooled object that is reused keeps this one
        // handler.
        if (_button != null)
            _button.Command.Clicked += OnClicked;
    }

    private void OnClicked(UISystem.View button)
    {
        if (ButtonClickEvent != null)
        {
            ButtonClickEvent.Invoke(_id);
        }
    }

    public void SetDeadState()
    {
        // The text is left as it is, because the controller writes the countdown into it right
        // after this call.
        _button.Enable = false;
        IsDead = true;
    }

    public void SetAliveState()
    {
        _text.text = string.Empty;
        _button.Enable = true;
        IsDead = false;
    }

    public void SetNormalSize()
    {
        if (_layoutElement != null)
        {
            // Width and height both use the same value, so the button stays square.
            _layoutElement.minWidth = _normalSize;
            _layoutElement.minHeight = _normalSize;
        }

        if(_selectedBorder!=null)
            _selectedBorder.gameObject.SetActive(false);
    }

    public void SetSelectedSize()
    {
        if (_layoutElement != null)
        {
            _layoutElement.minWidth = _selectedSize;
            _layoutElement.minHeight = _selectedSize;
        }

        if (_selectedBorder != null)
            _selectedBorder.gameObject.SetActive(true);
    }
}
