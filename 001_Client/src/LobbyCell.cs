/*
 * Hero portrait cell in a lobby scroll list whose look and interactivity follow a LobbyCellState.
 * SetState resets every visual to its default, then applies the chosen state's changes and sets
 * the inherited button state and enable flag.
 */
using Client;
using UnityEngine.UI;
using UnityEngine;
using UISystem;

public class LobbyCell : UIButtonScrollViewCell
{
    [SerializeField]
    [Header("Content")]
    protected Image _imgBackground;
    [SerializeField]
    protected Image _imgHeroPortrait;
    [SerializeField]
    protected Image _imgHighlight;
    [SerializeField]
    protected Image _imgLock;

    [Header("Colors")]
    [SerializeField]
    protected Color _clrDisabled;

    protected HeroLobbyInfo _cellData;
    protected LobbyCellState _state = LobbyCellState.None;

    public LobbyCellState GetState()
    {
        return _state;
    }

    public void SetState(LobbyCellState state)
    {
        // Repeating the current state does nothing; since _state starts at None, a first
        // SetState(None) also leaves the visuals untouched.
        if (_state != state)
        {
            bool isEnable = true;
            ButtonState buttonState = ButtonState.None;

            _imgBackground.color = Color.white;
            _imgHeroPortrait.color = Color.white;
            _imgLock.gameObject.SetActive(false);
            _imgHighlight.enabled = false;

            switch (state)
            {
                // Every state except Enable makes the cell non-interactive. Disable and Locked
                // both dim the images, but only Disable shows the lock icon. Selected keeps full
                // colour and adds the highlight; None falls through to the enabled defaults.
                case LobbyCellState.Enable:
                    break;
                case LobbyCellState.Disable:
                    isEnable = false;
                    _imgLock.gameObject.SetActive(true);
                    _imgBackground.color = _clrDisabled;
                    _imgHeroPortrait.color = _clrDisabled;
                    break;
                case LobbyCellState.Selected:
                    buttonState = ButtonState.Selected;
                    isEnable = false;
                    _imgHighlight.enabled = true;
                    break;
                case LobbyCellState.Locked:
                    isEnable = false;
                    _imgBackground.color = _clrDisabled;
                    _imgHeroPortrait.color = _clrDisabled;
                    break;
            }
            State = buttonState;
            Enable = isEnable;
            _state = state;
        }
    }

    public HeroLobbyInfo CellData
    {
        get { return _cellData; }
        // Setting data always reloads the portrait, which reads IconPath, so a null value is not
        // accepted here.
        set
        {
            _cellData = value;
            UpdateCell();
        }
    }

    protected void UpdateCell()
    {
        _imgHeroPortrait.sprite = ResourceSystem.Instance.LoadAsset<Sprite>(_cellData.IconPath);
    }

}
