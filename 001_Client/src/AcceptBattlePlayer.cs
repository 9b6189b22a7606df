/*
 * Recolors one player's slot on the battle-accept screen according to a State value.
 * UpdatePlayerState swaps between the thin frame and the full frame and tints the portrait, frame
 * and background with the matching colors, and it skips all work when the state has not changed.
 */
using UnityEngine;
using UnityEngine.UI;

public class AcceptBattlePlayer : MonoBehaviour
{
    public enum State
    {
        None,
        Normal,
        Accepted,
        Discard
    }

    [SerializeField]
    private Image _portret;
    [SerializeField]
    private Image _back;
    [SerializeField]
    private Image _frame;
    [SerializeField]
    private Image _fullFrame;

    /// <summary>
    /// Starts at None, the enum's default, so the first call with any other state always repaints.
    /// </summary>
    private State _currentState;

    /// <summary>
    /// Channels are written as 0–255 values divided by 255 because Color takes components in the
    /// 0–1 range.
    /// </summary>
    private Color _normalColor = new Color(16 / 255f, 91 / 255f, 114 / 255f);
    private Color _acceptedColor = new Color(0f, 223/255f, 90/255f);
    private Color _acceptedFrameColor = new Color(158/255f, 212/255f, 1f);
    private Color _disabledColor = new Color(1f, 57 /255f,66/255f);
    private Color _disabledFrameColor = new Color(1f, 139/255f, 156/255f);
    

    public void UpdatePlayerState(State state)
    {
        // Passing None only records it, since no case below touches the images.
        if(_currentState == state) return;

        _currentState = state;
        switch (state)
        {
            case State.Normal:
                _fullFrame.enabled = false;
                _frame.enabled = true;
                _portret.color = _normalColor;
                _frame.color = _normalColor;
                _back.color = _normalColor;
                break;
            case State.Accepted:
                _fullFrame.enabled = true;
                _frame.enabled = false;
                _portret.color = _acceptedColor;
                _frame.color = _acceptedFrameColor;
                _back.color = _acceptedColor;
                break;
            case State.Discard:
                _fullFrame.enabled = true;
                _frame.enabled = false;
                _portret.color = _disabledColor;
                _frame.color = _disabledFrameColor;
                _back.color = _disabledColor;
                break;
        }
    }
}
