/*
 * Holds user and debug toggles as observable boolean values backed by PlayerPrefs, stored as 1 for
 * true and 0 for false. LoadSettings must run before any property or setter is used, because it
 * creates every bound value. Each setter then updates the bound value and saves it in one step.
 * Reset deletes the stored keys but leaves the in-memory values unchanged until LoadSettings runs
 * again.
 */
using UnityEngine;

public sealed class GameSettings
{
	private const string SHOW_UNITS_IDS = "SHOW_UNITS_IDS";
	private const string FX_ENABLED = "FX_ENABLED";
	private const string SHOW_PLAYER_DEBUG_INFO = "SHOW_PLAYER_DEBUG_INFO";
	private const string SOUND_ENABLED = "SOUND_ENABLED";
    private const string MATCHMAKING_VIBRATE = "MATCHMAKING_VIBRATE";

    private const string SHOW_BROADCAST_OPTION = "SHOW_BROADCAST_OPTION";

    private BindType<bool> _showUnitsIds;
	private BindType<bool> _fxEnabled;
	private BindType<bool> _showPlayerDebugInfo;
	private BindType<bool> _soundEnable;
    private BindType<bool> _matchmakingVibrate;
    private BindType<bool> _showBroadcastOption;


	/// <summary>
	/// Exposed read-only, so callers change values through the Set methods, which also save them.
	/// </summary>
	public IReadOnlyBindType<bool> ShowUnitsIds
	{
		get { return _showUnitsIds; }
	}

	public IReadOnlyBindType<bool> FXEnabled
	{
		get { return _fxEnabled; }
	}

	public IReadOnlyBindType<bool> ShowPlayerDebugInfo
	{
		get { return _showPlayerDebugInfo; }
	}

	public IReadOnlyBindType<bool> SoundEnabled
	{
		get { return _soundEnable; }
	}

    public IReadOnlyBindType<bool> MatchmakingVibrate
    {
        get { return _matchmakingVibrate; }
    }

    public IReadOnlyBindType<bool> ShowBroadcastOption
    {
        get { return _showBroadcastOption; }
    }

    public void LoadSettings(bool developersBuild)
	{
		// Outside developer builds the three debug toggles ignore stored values and use fixed
		// defaults: unit ids hidden, effects on and player debug info hidden.
		if (developersBuild)
		{
			_showUnitsIds = LoadBoolValue(SHOW_UNITS_IDS);
			_fxEnabled = LoadBoolValue(FX_ENABLED, true);
			_showPlayerDebugInfo = LoadBoolValue(SHOW_PLAYER_DEBUG_INFO);
		}
		else
		{
			_showUnitsIds = new BindType<bool>();
			_showUnitsIds.Set(false);

			_fxEnabled = new BindType<bool>();
			_fxEnabled.Set(true);

			_showPlayerDebugInfo = new BindType<bool>();
			_showPlayerDebugInfo.Set(false);
		}

		// These three are loaded from storage in every build.
		_matchmakingVibrate = LoadBoolValue(MATCHMAKING_VIBRATE, true);
		_soundEnable = LoadBoolValue(SOUND_ENABLED, true);
        _showBroadcastOption = LoadBoolValue(SHOW_BROADCAST_OPTION);


    }

    public void Reset()
	{
		PlayerPrefs.DeleteKey(SHOW_UNITS_IDS);
		PlayerPrefs.DeleteKey(FX_ENABLED);
		PlayerPrefs.DeleteKey(SHOW_PLAYER_DEBUG_INFO);
		PlayerPrefs.DeleteKey(SOUND_ENABLED);
        PlayerPrefs.DeleteKey(MATCHMAKING_VIBRATE);
        PlayerPrefs.DeleteKey(SHOW_BROADCAST_OPTION);
    }

	private BindType<bool> LoadBoolValue(string key, bool defValue = false)
	{
		var value = defValue;
		
		// Any stored int other than 1 reads as false, and a missing key gives the default.
		// Example: LoadBoolValue(FX_ENABLED, true) returns true when no key exists and false when
		// 0 is stored.
		if (PlayerPrefs.HasKey(key))
		{
			value = PlayerPrefs.GetInt(key) == 1;
		}

		var v = new BindType<bool>();
		v.Set(value);

		return v;
	} 

	public void SetIsShowUnitsIds(bool isShow)
	{
		_showUnitsIds.Set(isShow);
		PlayerPrefs.SetInt(SHOW_UNITS_IDS, isShow ? 1 : 0);
	}

	public void SetFXEnabled(bool v)
	{
		_fxEnabled.Set(v);
		PlayerPrefs.SetInt(FX_ENABLED, v ? 1 : 0);
	}

	public void SetIsShowPlayerDebugInfo(bool isShow)
	{
		_showPlayerDebugInfo.Set(isShow);
		PlayerPrefs.SetInt(SHOW_PLAYER_DEBUG_INFO, isShow ? 1 : 0);
	}

	public void SetSoundEnabled(bool isEnabled)
	{
		_soundEnable.Set(isEnabled);
		PlayerPrefs.SetInt(SOUND_ENABLED, isEnabled ? 1 : 0);
	}

    public void SetMatchmakingVibrateEnable(bool isEnabled)
    {
        _matchmakingVibrate.Set(isEnabled);
        PlayerPrefs.SetInt(MATCHMAKING_VIBRATE, isEnabled ? 1 : 0);
    }

    public void SetShowBroadcastOption(bool isEnabled)
    {
        _showBroadcastOption.Set(isEnabled);
        PlayerPrefs.SetInt(SHOW_BROADCAST_OPTION, isEnabled ? 1 : 0);
    }


}
