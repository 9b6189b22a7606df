/*
 * One hero's row on the scoreboard: icon, name, kills, deaths, assists, rune slots, best-player
 * icon, controlled-player border with name highlight, and death timer. Controllers drive it only
 * through setters, and several of them skip the write when the value is unchanged.
 * _playerNameColor holds the name color used for non-bots. It is captured from the label in Awake,
 * changed by UpdatePlayerNameColor, and restored by ActivateBotIcon(false).
 */
using UISystem;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UIUserScoreControlView : View
{
	[SerializeField]
	private Image _bestPlayerIcon;

	[SerializeField]
	private GUIScoreBoardRuneItemView[] _runes;

	[SerializeField]
	private Image _backGround;
	
    [SerializeField]
    private Image _icon;
	
	[SerializeField]
	private TextMeshProUGUI _deathTimer;

    [SerializeField]
    private TextMeshProUGUI _name;

    [SerializeField]
	private Image _nameHighlight;

    [SerializeField]
    private TextMeshProUGUI _kills;

    [SerializeField]
    private TextMeshProUGUI _death;

    [SerializeField]
    private TextMeshProUGUI _assists;

	[SerializeField]
	private GameObject _borders;

	/// <summary>
	/// Last countdown value drawn. It is reset to 0 when the hero revives, so the next death
	/// redraws any non-zero time.
	/// </summary>
	private int _revieveTime = 0;

	private Color _playerNameColor;

	/// <summary>
	/// Filled by GUIIngameScoreboardScreenView.UpdateDeathColor, and applied to the icon by
	/// SetUserDead(true).
	/// </summary>
	public Color DeadColor
	{
		get;
		set;
	}

	private void Awake()
	{
		if ((_deathTimer != null) && _deathTimer.gameObject.activeSelf)
			_deathTimer.gameObject.SetActive(false);

		// The label's prefab color becomes the non-bot name color until UpdatePlayerNameColor
		// replaces it.
		_playerNameColor = _name.color;
	}

	public void SetupIcon(Sprite icon)
	{
		if (_icon != null)
		{
			_icon.sprite = icon;
		}
		else 
		{
			Log.e("GUIIngameScoreboardScreenController.SetupIcon: _icon is null");
		}
	}

	public void SetupName(string name)
	{
		// Only the argument is null-checked. The label itself must be assigned.
		if (name != null)
		{
			if (_name.text != name)
				_name.text = name;
		}
		else
		{
			Log.e("GUIIngameScoreboardScreenController.SetupName: _name is null");
		}
	}
	
	public void SetupKills(string kills)
	{
		if (_kills != null)
		{
			_kills.text = kills;
		}
		else
		{
			Log.e("GUIIngameScoreboardScreenController.SetupKills: _kills is null");
		}
	}
	
	public void SetupAssists(string assists)
	{
		if (_assists != null)
		{
			_assists.text = assists;
		}
		else
		{
			Log.e("GUIIngameScoreboardScreenController.SetupAssists: _assists is null");
		}
	}
	
	public void SetupDeaths(string deaths)
	{
		if (_death != null)
		{
			_death.text = deaths;
		}
		else
		{
			Log.e("GUIIngameScoreboardScreenController.SetupDeaths: _death is null");
		}
	}

	public void UpdateColor(Color color)
	{
		if (_backGround != null)
		{
			if (_backGround.color != color)
			{
				_backGround.color = color;
			}
		}
		else
		{
			Log.e("GUIIngameScoreboardScreenController.UpdateColor: _backGround is null");
		}
	}

    public void UpdatePlayerNameColor(Color color)
    {
        if (_name != null)
        {
            // The comparison is against the stored color, not the label's current color. After
            // ActivateBotIcon has grayed the name, passing the same color changes nothing here.
            if (_playerNameColor != color)
            {
                _name.color = color;
                _playerNameColor = color;
            }
        }
    }

	/// <summary>
	/// The border and highlight toggle only when the state changes, but the highlight is
	/// repositioned on every call because the name's width may have changed. With the name at x 100
	/// and a preferred width of 80, the highlight moves to x 140.
	/// </summary>
	public void SetAsControlledPlayer(bool isControlled)
	{
		if (_borders.activeSelf != isControlled)
		{
			_borders.SetActive(isControlled);
			_nameHighlight.enabled = isControlled;
		}

        //set name highlight on player name
        Vector3 playerNamePos = _name.rectTransform.position;
        float highlightPos = playerNamePos.x + _name.preferredWidth / 2;
        _nameHighlight.rectTransform.position = new Vector3(highlightPos, _nameHighlight.rectTransform.position.y, _nameHighlight.rectTransform.position.z);
    }

	public void ActivateBotIcon(bool activate)
	{
		// This overrides whatever UpdatePlayerNameColor set, so it must be called after it.
		if (activate)
		{
            // If unit is bot
            _name.color = Color.gray;
		}
		else
		{
            // If unit is NOT bot
            _name.color = _playerNameColor;
		}
    }

	public void SetAsBestPlayer(bool isBest)
	{
		if (_bestPlayerIcon.gameObject.activeSelf != isBest)
		{
			_bestPlayerIcon.gameObject.SetActive(isBest);
		}
	}

	public void DisableRunes()
	{
		for (int i = 0; i < _runes.Length; ++i)
		{
			if (_runes[i].gameObject.activeSelf)
			{
				_runes[i].gameObject.SetActive(false);
			}
		}
	}

	public void AddRune(string pathToRuneIcon, Color runeColor, int index)
	{
		// An index outside the slot array is logged and dropped, so extra enabled runes beyond the
		// slots are not shown.
		if ((index < 0) || (index >= _runes.Length))
        {
            Log.w("Cant add rune");
    		return;
		}

		_runes[index].Setup(pathToRuneIcon, runeColor);

		if (!_runes[index].gameObject.activeSelf)
			_runes[index].gameObject.SetActive(true);
    }

    /// <summary>
    /// Tints the icon with DeadColor and shows the timer. Reviving restores a white icon, hides the
    /// timer and resets the cached countdown.
    /// </summary>
    public void SetUserDead(bool isDead)
    {
        if (isDead)
        {
            _icon.color = DeadColor;
            _deathTimer.gameObject.SetActive(true);
        }
        else
        {
            _icon.color = Color.white;
            _revieveTime = 0;
			_deathTimer.gameObject.SetActive(false);
        }
    }

	public void SetRevieveTime(int revieveTime)
	{
		// The text is written only when the value changes, which matters because the countdown is
		// polled every 0.5 s.
		if (_revieveTime != revieveTime)
		{
			_deathTimer.text = revieveTime.ToString();
			_revieveTime = revieveTime;
		}
	}
}
