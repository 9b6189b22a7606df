/*
 * Holds the client's startup settings as one shared instance, which the static constructor builds
 * and loads from the XML text asset Config/config under Resources. Defaults are applied first.
 * Most settings are then read from PlayerPrefs when that key is stored there, or else from the
 * XML, and each is wrapped in a BindType exposed through a read-only property. The Set methods
 * change a value and persist it to PlayerPrefs, so it takes priority over the XML on the next
 * load. ConvertToDictionary and Save write current values back as XML, and Override applies the
 * first remote entry whose version range contains BuildVersion.
 */
using System;
using System.Collections.Generic;
using Client.Sound;
using UnityEngine;

public sealed class GameConfig
{
	public GameSettings GameSettings { get; private set; }

	/// <summary>
	/// Each key names the same setting in config.xml, in PlayerPrefs and in the dictionaries passed
	/// through ConvertToDictionary, DictionaryToClass and Override, so renaming one changes all
	/// three formats at once.
	/// </summary>
	private const string AUTH_SERVER_ADDRESS = "authServerAddress";
	private const string DIRECT_CONNECT_KEY = "directConnect";
	private const string ASYNC_BATTLE_KEY = "asyncBattle";
	private const string SELECT_BATTLE_TYPE = "selectBattleType";
	private const string START_TEST_SCENE_KEY = "startTestScene";
	private const string BATTLE_SCENE_NAME = "battleSceneName";
	private const string BATTLE_NODE = "battleNode";
	private const string BUNDLE_URL_KEY = "bundlesURL";
	private const string BUILD_VERSION = "buildVersion";
	private const string UNITY_LOG_ENABLED = "unityLogEnabled";
	private const string UNITY_LOG_SEVERITY = "unityLogSeverity";
	private const string UNITY_LOG_IGNORE_STACK_FOR = "unityLogIgnoreStackFor";
	private const string SYS_LOG_ENABLED = "sysLogEnabled";
	private const string SYS_LOG_IP = "syslogIP";
	private const string SYS_LOG_PORT = "syslogPort";
	private const string DISABLE_DEBUG_INTERFACE = "disableDebugInterface";
	private const string DEBUG_SOUND_EVENTS = "debugSoundEvents";
	private const string USE_JOYSTICK_WITH_TAP = "useJoystickWithTap";
	private const string USE_AUTOATTACK = "useAutoattack";
	private const string USE_SLIME_JOYSTICK = "useSlimeJoystick";
	private const string SHOW_UNIT_GIZMOS = "showUnitGizmos";
	private const string ONE_SIGNAL_APPLICATION_ID = "oneSignalApplicationId";
	private const string GOOGLE_PROJECT_NUMBER = "googleProjectNumber";
	private const string ONE_SIGNAL_KEEP_ALIVE_MESSAGE_SEND_SEC = "oneSignalKeepAliveMessageSendSec";
	private const string DEVELOPERS_BUILD = "developersBuild";
	private const string GEO_NODES_PING_COUNT = "geoNodesPingCount";
	private const string GEO_NODES_IPS_FILE_URL = "geoNodesIpsFileUrl";
	private const string GEO_NODES_SERVICE_URL = "geoNodesServiceUrl";
	private const string DDNA_ENVIRONMENT_KEY = "deltaDnaEnvironmentKey";
	private const string DDNA_COLLECT_URL = "deltaDnaCollectUrl";
	private const string DDNA_ENGAGE_URL = "deltaDnaEngageUrl";
	private const string DAILY_EVENT_URL = "dailyEventURL";
	private const string WWISE_PLUGIN_LEVEL = "wwisePluginLevel";
	private const string OFFLINE_MODE = "offlineMode";
	private const string DISCONNECT_TIMEOUT = "disconnectTimeout";
	private const string EXTERNAL_CONFIG_URL = "externalConfigUrl";
	/// <summary>
	/// The two version keys are read only by Override to pick an entry; DictionaryToClass has no
	/// case for them, so they are never applied as settings.
	/// </summary>
	private const string MIN_CLIENT_VERSION = "minClientVersion";
	private const string MAX_CLIENT_VERSION = "maxClientVersion";

	/// <summary>
	/// Both are set in the static constructor: the load path has no extension because
	/// Resources.Load takes asset paths that way, and the save path expands to
	/// Assets/Resources/Config/config.xml.
	/// </summary>
	private static string LOAD_CONFIG_PATH;
	private static string SAVE_CONFIG_PATH;

	/// <summary>
	/// Load and LoadDefaultParams replace these objects with new instances, while DictionaryToClass
	/// and the public setters call Set on the existing ones; a caller holding a property value
	/// across a Load keeps the old object.
	/// </summary>
	private BindType<bool> _directConnect;
	private BindType<bool> _asyncBattle;
	private BindType<bool> _selectBattleType;
	private BindType<string> _battleSceneName;
	private BindType<bool> _startTestScene;

	private BindType<string> _authServerAddress;

	private BindType<string> _bundlesURL;
	private BindType<string> _buildVersion;
	private BindType<bool> _unityLogEnabled;
	private BindType<bool> _sysLogEnabled;
	private BindType<string> _syslogIP;
	private BindType<int> _syslogPort;
	private BindType<bool> _isDisableDebugInterface;
	private BindType<bool> _debugSoundEvents;
	private BindType<bool> _useJoystickWithTap;
	private BindType<bool> _useAutoattack;
	private BindType<bool> _useSlimeJoystick;
	private BindType<bool> _showUnitGizmos;
	private BindType<string> _oneSignalApplicationId;
	private BindType<string> _googleProjectNumber;
	private BindType<int> _oneSignalKeepAliveMessageSendSec;
	private BindType<bool> _developersBuild;
	private BindType<string> _geoNodesIpsFileUrl;
	private BindType<string> _geoNodesServiceUrl;
	private BindType<int> _pingGeoNodesCount;
	private BindType<string> _dDnaEnvKey;
	private BindType<string> _dDnaCollectUrl;
	private BindType<string> _dDnaEngageUrl;
	/// <summary>
	/// These settings are plain values rather than BindType, so no change to them can be observed;
	/// they change only through Load, LoadDefaultParams and DictionaryToClass.
	/// </summary>
	private string _dailyEventURL;
	private WwisePluginLevel _wwisePluginLevel;
	private bool _offlineMode;
	private Int32 _disconnectTimeout;
	private BindType<string> _externalConfigUrl;

	private Log.Severity _unityLogSeverity;
	private Log.Severity _unityLogIgnoreStackFor;

	public IReadOnlyBindType<string> AuthServerAddress { get { return _authServerAddress; } }
	public IReadOnlyBindType<bool> DirectConnect { get { return _directConnect; } }
	public IReadOnlyBindType<bool> AsyncBattle { get { return _asyncBattle; } }
	public IReadOnlyBindType<bool> SelectBattleType { get { return _selectBattleType; } }
	public IReadOnlyBindType<bool> StartTestScene { get { return _startTestScene; } }
	public IReadOnlyBindType<string> BundlesURL { get { return _bundlesURL; } }
	public IReadOnlyBindType<string> BuildVersion { get { return _buildVersion; } }
	public IReadOnlyBindType<bool> UnityLogEnabled { get { return _unityLogEnabled; } }
	public Log.Severity UnityLogSeverity { get { return _unityLogSeverity; } }
	public Log.Severity UnityLogIgnoreStackFor { get { return _unityLogIgnoreStackFor; } }
	public IReadOnlyBindType<bool> SysLogEnabled { get { return _sysLogEnabled; } }
	public IReadOnlyBindType<string> SyslogIP { get { return _syslogIP; } }
	public IReadOnlyBindType<int> SyslogPort { get { return _syslogPort; } }
	public IReadOnlyBindType<bool> IsDisableDebugInterface { get { return _isDisableDebugInterface; } }
	public IReadOnlyBindType<bool> DebugSoundEvents { get { return _debugSoundEvents; } }
	public IReadOnlyBindType<bool> UseJoystickWithTap { get { return _useJoystickWithTap; } }
	public IReadOnlyBindType<bool> UseAutoattack { get { return _useAutoattack; } }
	public IReadOnlyBindType<bool> UseSlimeJoystick { get { return _useSlimeJoystick; } }
	public IReadOnlyBindType<bool> ShowUnitGizmos { get { return _showUnitGizmos; } }
	public IReadOnlyBindType<string> OneSignalApplicationId { get { return _oneSignalApplicationId; } }
	public IReadOnlyBindType<string> GoogleProjectNumber { get { return _googleProjectNumber; } }
	public IReadOnlyBindType<int> OneSignalKeepAliveMessageSendSec { get { return _oneSignalKeepAliveMessageSendSec; } }
	public IReadOnlyBindType<bool> DevelopersBuild { get { return _developersBuild; } }
	public IReadOnlyBindType<string> GeoNodesIpsFileUrl { get { return _geoNodesIpsFileUrl; } }
	public IReadOnlyBindType<string> GeoNodesServiceUrl { get { return _geoNodesServiceUrl; } }
	public IReadOnlyBindType<int> PingGeoNodesCount { get { return _pingGeoNodesCount; } }
	public IReadOnlyBindType<string> DDNAEnvKey { get { return _dDnaEnvKey; } }
	public IReadOnlyBindType<string> DDNACollectUrl { get { return _dDnaCollectUrl; } }
	public IReadOnlyBindType<string> DDNAEngageUrl { get { return _dDnaEngageUrl; } }
	public string DailyEventURL { get { return _dailyEventURL; } }
	public WwisePluginLevel WWisePluginLevel { get { return _wwisePluginLevel; } }
	public bool OfflineMode { get { return _offlineMode; } }
	public int DisconnectTimeout { get { return _disconnectTimeout; } }
	public IReadOnlyBindType<string> ExternalConfigUrl { get { return _externalConfigUrl; } }

	private static GameConfig _instance;

	/// <summary>
	/// Runs once, before the first use of GameConfig, so the instance is already loaded when
	/// GetInstance returns it; any exception thrown inside Load here surfaces as a
	/// TypeInitializationException on every later access to the type.
	/// </summary>
	static GameConfig()
	{
		LOAD_CONFIG_PATH = "Config/config";
		SAVE_CONFIG_PATH = "Assets/Resources/" + LOAD_CONFIG_PATH + ".xml";
		_instance = new GameConfig();
		_instance.Load();
	}

	public static GameConfig GetInstance()
	{
		return _instance;
	}

	/// <summary>
	/// Each setter updates the live value and stores it in PlayerPrefs as 1 or 0, matching
	/// LoadBoolValue, which treats only 1 as true.
	/// </summary>
	public void SetIsDisableDebugInterface(bool isShow)
	{
		_isDisableDebugInterface.Set(isShow);
		PlayerPrefs.SetInt(DISABLE_DEBUG_INTERFACE, isShow == true ? 1 : 0);
	}

	public void SetUseJoystickWithTap(bool use)
	{
		_useJoystickWithTap.Set(use);
		PlayerPrefs.SetInt(USE_JOYSTICK_WITH_TAP, use == true ? 1 : 0);
	}

	public void SetUseAutoattack(bool use)
	{
		_useAutoattack.Set(use);
		PlayerPrefs.SetInt(USE_AUTOATTACK, use == true ? 1 : 0);
	}

	public void SetUseSlimeJoystick(bool use)
	{
		_useSlimeJoystick.Set(use);
		PlayerPrefs.SetInt(USE_SLIME_JOYSTICK, use == true ? 1 : 0);
	}

	public void SetShowUnitGizmos(bool show)
	{
		_showUnitGizmos.Set(show);
		PlayerPrefs.SetInt(SHOW_UNIT_GIZMOS, show == true ? 1 : 0);
	}

	private void Load(string path)
	{
		// GetConfigText logs and returns null when the Resources asset is absent, and the null
		// data check below handles that case.
		var data = XMLManager.LoadXMLDatafFromText(GetConfigText(path));

		// Defaults are applied before the data check so that a failed load still leaves every
		// BindType field non-null. On a successful load most fields are then replaced by
		// LoadXValue results, which fall back to 0, false or an empty string, not to these
		// defaults, when a key is in neither PlayerPrefs nor the XML.
		LoadDefaultParams();

		// This return skips GameSettings creation. GameSettings therefore stays null after a
		// failed first load, and ResetPlayerPrefs skips its reset.
		if (data == null)
		{
			Log.e("Failed to load config. The game will be load with default parameters");
			return;
		}

		// Loading from config.xml
		_directConnect = LoadBoolValue(data, DIRECT_CONNECT_KEY);
		_asyncBattle = LoadBoolValue(data, ASYNC_BATTLE_KEY);
		_selectBattleType = LoadBoolValue(data, SELECT_BATTLE_TYPE);
		_startTestScene = LoadBoolValue(data, START_TEST_SCENE_KEY);
		_authServerAddress = LoadStringValue(data, AUTH_SERVER_ADDRESS);

		_battleSceneName = LoadStringValue(data, BATTLE_SCENE_NAME);
		_buildVersion = LoadStringValue(data, BUILD_VERSION);

		_bundlesURL = LoadStringValue(data, BUNDLE_URL_KEY);
		_unityLogEnabled = LoadBoolValue(data, UNITY_LOG_ENABLED);
		// The log levels are read from the XML only, bypassing PlayerPrefs; the indexer throws if
		// the key is absent, and Enum.Parse matches the stored name case-sensitively, so the text
		// error gives Log.Severity.error while Error throws.
		var logLevel = data[UNITY_LOG_SEVERITY];
		_unityLogSeverity =(Log.Severity) Enum.Parse(typeof(Log.Severity), Convert.ToString(logLevel));
		var logStackLevel = data[UNITY_LOG_IGNORE_STACK_FOR];
		_unityLogIgnoreStackFor = (Log.Severity)Enum.Parse(typeof(Log.Severity), Convert.ToString(logStackLevel));
		_sysLogEnabled = LoadBoolValue(data, SYS_LOG_ENABLED);

		_syslogIP = LoadStringValue(data, SYS_LOG_IP);
		_syslogPort = LoadIntValue(data, SYS_LOG_PORT);
		_isDisableDebugInterface = LoadBoolValue(data, DISABLE_DEBUG_INTERFACE);
		_debugSoundEvents = LoadBoolValue(data, DEBUG_SOUND_EVENTS);
		_useJoystickWithTap = LoadBoolValue(data, USE_JOYSTICK_WITH_TAP);
		_useAutoattack = LoadBoolValue(data, USE_AUTOATTACK);
		_useSlimeJoystick = LoadBoolValue(data, USE_SLIME_JOYSTICK);

		_oneSignalApplicationId = LoadStringValue(data, ONE_SIGNAL_APPLICATION_ID);
		_googleProjectNumber = LoadStringValue(data, GOOGLE_PROJECT_NUMBER);
		_oneSignalKeepAliveMessageSendSec = LoadIntValue(data, ONE_SIGNAL_KEEP_ALIVE_MESSAGE_SEND_SEC);

		_developersBuild = LoadBoolValue(data, DEVELOPERS_BUILD);

		_geoNodesIpsFileUrl = LoadStringValue(data, GEO_NODES_IPS_FILE_URL);
		_geoNodesServiceUrl = LoadStringValue(data, GEO_NODES_SERVICE_URL);
		_pingGeoNodesCount = LoadIntValue(data, GEO_NODES_PING_COUNT);

		_dDnaEnvKey = LoadStringValue(data, DDNA_ENVIRONMENT_KEY);
		_dDnaCollectUrl = LoadStringValue(data, DDNA_COLLECT_URL);
		_dDnaEngageUrl = LoadStringValue(data, DDNA_ENGAGE_URL);

		_disconnectTimeout = LoadIntValue(data, DISCONNECT_TIMEOUT);

		_externalConfigUrl = LoadStringValue(data, EXTERNAL_CONFIG_URL);

		// The plugin level, offline flag and daily event URL are likewise taken straight from the
		// XML, and each key must be present or the indexer throws before GameSettings is created.
		var wwisePluginLevel = data[WWISE_PLUGIN_LEVEL];
		_wwisePluginLevel = (WwisePluginLevel)Enum.Parse(typeof(WwisePluginLevel), Convert.ToString(wwisePluginLevel));
		var offlineMode = data[OFFLINE_MODE];
		_offlineMode = Convert.ToBoolean(offlineMode);

		var dailyEventURL = data[DAILY_EVENT_URL];
		_dailyEventURL = Convert.ToString(dailyEventURL);

		// GameSettings is created only after every read above has succeeded, and it receives the
		// final developers flag, which may come from PlayerPrefs rather than the XML.
		GameSettings = new GameSettings();
		GameSettings.LoadSettings(_developersBuild.Get());

		// The gizmo flag is honoured only in developers builds; otherwise it is forced to false
		// whatever PlayerPrefs or the XML hold, although SetShowUnitGizmos can still change it for
		// the current session.
		if (_developersBuild.Get())
		{
			_showUnitGizmos = LoadBoolValue(data, SHOW_UNIT_GIZMOS);
		}
		else
		{
			_showUnitGizmos = new BindType<bool>();
			_showUnitGizmos.Set(false);
		}
	}

	/// <summary>
	/// Priority is PlayerPrefs, then the XML, then 0. With no stored pref and an XML value of "30",
	/// Convert.ToInt32 yields 30; a non-numeric XML string throws FormatException.
	/// </summary>
	private BindType<int> LoadIntValue(Dictionary<string, object> data, string key)
	{
		var tempInt = 0;
		if (PlayerPrefs.HasKey(key))
		{
			tempInt = PlayerPrefs.GetInt(key);
		}
		else if (data.ContainsKey(key))
		{
			tempInt = Convert.ToInt32(data[key]);
		}

		var param = new BindType<int>();
		param.Set(tempInt);
		return param;
	}

	/// <summary>
	/// Only a stored pref of exactly 1 counts as true, so a stored 2 reads as false. XML text goes
	/// through Convert.ToBoolean, which accepts true or false in any letter case and throws on
	/// other text.
	/// </summary>
	private BindType<bool> LoadBoolValue(Dictionary<string, object> data, string key)
	{
		var tempBool = false;
		if (PlayerPrefs.HasKey(key))
		{
			tempBool = PlayerPrefs.GetInt(key) == 1;
		}
		else if (data.ContainsKey(key))
		{
			tempBool = Convert.ToBoolean(data[key]);
		}

		var param = new BindType<bool>();
		param.Set(tempBool);
		return param;
	}

	/// <summary>
	/// Priority is PlayerPrefs, then the XML, then an empty string, so a key present in neither
	/// source never yields null.
	/// </summary>
	private BindType<string> LoadStringValue(Dictionary<string, object> data, string key)
	{
		var tempStirng = string.Empty;
		if (PlayerPrefs.HasKey(key))
		{
			tempStirng = PlayerPrefs.GetString(key);
		}
		else if (data.ContainsKey(key))
		{
			tempStirng = Convert.ToString(data[key]);
		}

		var param = new BindType<string>();
		param.Set(tempStirng);
		return param;
	}

	/// <summary>
	/// Returns this so the call can be chained; the static constructor and ResetPlayerPrefs both
	/// reload through it.
	/// </summary>
	public GameConfig Load()
	{
		Load(LOAD_CONFIG_PATH);
		return this;
	}

	/// <summary>
	/// Writes the in-memory values, including any set only through DictionaryToClass or the
	/// setters, to the editor asset path rather than to PlayerPrefs.
	/// </summary>
	public void Save()
	{
		var data = ConvertToDictionary();
		Save(data);
	}

	public void Save(Dictionary<string, object> data)
	{
		XMLManager.SaveDataToXML(SAVE_CONFIG_PATH, data);
	}

	/// <summary>
	/// Overwrites every in-memory setting with the built-in defaults before saving, so unsaved
	/// current values are lost.
	/// </summary>
	public void SaveDefaultData(string path)
	{
		LoadDefaultParams();

		Save();
	}

	/// <summary>
	/// Dictionary.Add throws on a repeated key, so each constant may appear only once here. Enum
	/// settings are stored as enum values rather than text, and DictionaryToClass accepts both
	/// forms, so this output can be passed straight back into it.
	/// </summary>
	public Dictionary<string, object> ConvertToDictionary()
	{
		var data = new Dictionary<string, object>();

		data.Add(AUTH_SERVER_ADDRESS, _authServerAddress.Get());
		data.Add(DIRECT_CONNECT_KEY, _directConnect.Get());
		data.Add(ASYNC_BATTLE_KEY, _asyncBattle.Get());
		data.Add(SELECT_BATTLE_TYPE, _selectBattleType.Get());
		data.Add(START_TEST_SCENE_KEY, _startTestScene.Get());
		data.Add(BATTLE_SCENE_NAME, _battleSceneName.Get());

		data.Add(BUNDLE_URL_KEY, _bundlesURL.Get());

		UnityEngine.Debug.Log("!!!!! " + (_bundlesURL.Get() == null));
		data.Add(BUILD_VERSION, _buildVersion.Get());
		data.Add(USE_AUTOATTACK, _useAutoattack.Get());
		data.Add(USE_SLIME_JOYSTICK, _useSlimeJoystick.Get());

		data.Add(UNITY_LOG_ENABLED, _unityLogEnabled.Get());
		data.Add(UNITY_LOG_SEVERITY, _unityLogSeverity);
		data.Add(UNITY_LOG_IGNORE_STACK_FOR, _unityLogIgnoreStackFor);
		data.Add(SYS_LOG_ENABLED, _sysLogEnabled.Get());
		data.Add(SYS_LOG_IP, _syslogIP.Get());
		data.Add(SYS_LOG_PORT, _syslogPort.Get());
		data.Add(DISABLE_DEBUG_INTERFACE, _isDisableDebugInterface.Get());
		data.Add(DEBUG_SOUND_EVENTS, _debugSoundEvents.Get());
		data.Add(USE_JOYSTICK_WITH_TAP, _useJoystickWithTap.Get());
		data.Add(ONE_SIGNAL_APPLICATION_ID, _oneSignalApplicationId.Get());
		data.Add(GOOGLE_PROJECT_NUMBER, _googleProjectNumber.Get());
		data.Add(ONE_SIGNAL_KEEP_ALIVE_MESSAGE_SEND_SEC, _oneSignalKeepAliveMessageSendSec.Get());

		data.Add(DEVELOPERS_BUILD, _developersBuild.Get());

		data.Add(GEO_NODES_PING_COUNT, _pingGeoNodesCount.Get());
		data.Add(GEO_NODES_IPS_FILE_URL, _geoNodesIpsFileUrl.Get());
		data.Add(GEO_NODES_SERVICE_URL, _geoNodesServiceUrl.Get());

		data.Add(DDNA_ENVIRONMENT_KEY, _dDnaEnvKey.Get());
		data.Add(DDNA_COLLECT_URL, _dDnaCollectUrl.Get());
		data.Add(DDNA_ENGAGE_URL, _dDnaEngageUrl.Get());

		data.Add(DAILY_EVENT_URL, _dailyEventURL);

		data.Add(WWISE_PLUGIN_LEVEL, _wwisePluginLevel);
		data.Add(OFFLINE_MODE, _offlineMode);

		data.Add(DISCONNECT_TIMEOUT, _disconnectTimeout);

		data.Add(EXTERNAL_CONFIG_URL, _externalConfigUrl.Get());

		return data;
	}

	/// <summary>
	/// Keys without a case are skipped silently, and the changes stay in memory only: nothing is
	/// written to PlayerPrefs or the XML, so the next Load discards them.
	/// </summary>
	public void DictionaryToClass(Dictionary<string , object> info)
	{
		foreach (var pair in info)
		{
			switch (pair.Key)
			{
				case AUTH_SERVER_ADDRESS:
					// The direct string casts throw InvalidCastException if the value is not a
					// string, while a null value is stored as null.
					_authServerAddress.Set((string)pair.Value);
					break;
				case DIRECT_CONNECT_KEY:
					_directConnect.Set(Convert.ToBoolean(pair.Value));
					break;
				case ASYNC_BATTLE_KEY:
					_asyncBattle.Set(Convert.ToBoolean(pair.Value));
					break;
				case SELECT_BATTLE_TYPE:
					_selectBattleType.Set(Convert.ToBoolean(pair.Value));
					break;
				case START_TEST_SCENE_KEY:
					_startTestScene.Set(Convert.ToBoolean(pair.Value));
					break;
				case BATTLE_SCENE_NAME:
					_battleSceneName.Set((string)pair.Value);
					break;
				case BUNDLE_URL_KEY:
					_bundlesURL.Set((string)pair.Value);
					break;
				case BUILD_VERSION:
					_buildVersion.Set((string)pair.Value);
					break;
				case UNITY_LOG_ENABLED:
					_unityLogEnabled.Set(Convert.ToBoolean(pair.Value));
					break;
				case UNITY_LOG_SEVERITY:
					// A non-string value is assumed to be a boxed Log.Severity, as
					// ConvertToDictionary produces, and is unboxed directly; a string is parsed by
					// name.
					var levelEvent = pair.Value as string == null ? pair.Value : Enum.Parse(typeof(Log.Severity), (string)pair.Value);
					_unityLogSeverity = (Log.Severity)levelEvent;
					break;
				case UNITY_LOG_IGNORE_STACK_FOR:
					var levelEventStack = pair.Value as string == null ? pair.Value : Enum.Parse(typeof(Log.Severity), (string)pair.Value);
					_unityLogIgnoreStackFor = (Log.Severity)levelEventStack;
					break;
				case SYS_LOG_ENABLED:
					_sysLogEnabled.Set(Convert.ToBoolean(pair.Value));
					break;
				case SYS_LOG_IP:
					_syslogIP.Set((string)pair.Value);
					break;
				case SYS_LOG_PORT:
					_syslogPort.Set(Convert.ToInt32(pair.Value));
					break;
				case DISABLE_DEBUG_INTERFACE:
					_isDisableDebugInterface.Set(Convert.ToBoolean(pair.Value));
					break;
				case DEBUG_SOUND_EVENTS:
					_debugSoundEvents.Set(Convert.ToBoolean(pair.Value));
					break;
				case USE_JOYSTICK_WITH_TAP:
					_useJoystickWithTap.Set(Convert.ToBoolean(pair.Value));
					break;
				case ONE_SIGNAL_APPLICATION_ID:
					_oneSignalApplicationId.Set((string)pair.Value);
					break;
				case GOOGLE_PROJECT_NUMBER:
					_googleProjectNumber.Set((string)pair.Value);
					break;
				case ONE_SIGNAL_KEEP_ALIVE_MESSAGE_SEND_SEC:
					_oneSignalKeepAliveMessageSendSec.Set(Convert.ToInt32(pair.Value));
					break;
				case DEVELOPERS_BUILD:
					_developersBuild.Set(Convert.ToBoolean(pair.Value));
					break;
				case GEO_NODES_IPS_FILE_URL:
					_geoNodesIpsFileUrl.Set((string)pair.Value);
					break;
				case GEO_NODES_SERVICE_URL:
					_geoNodesServiceUrl.Set((string)pair.Value);
					break;
				case GEO_NODES_PING_COUNT:
					_pingGeoNodesCount.Set(Convert.ToInt32(pair.Value));
					break;
				case DDNA_ENVIRONMENT_KEY:
					_dDnaEnvKey.Set((string)pair.Value);
					break;
				case DDNA_COLLECT_URL:
					_dDnaCollectUrl.Set((string)pair.Value);
					break;
				case DDNA_ENGAGE_URL:
					_dDnaEngageUrl.Set((string)pair.Value);
					break;
				case DAILY_EVENT_URL:
					_dailyEventURL = (string)pair.Value;
					break;
				case WWISE_PLUGIN_LEVEL:
					// Handled like the log levels: a boxed enum is used as is, and text is parsed
					// by name.
					var wwisePluginLevel = pair.Value as string == null ? pair.Value : Enum.Parse(typeof(WwisePluginLevel), (string)pair.Value);
					_wwisePluginLevel = (WwisePluginLevel)wwisePluginLevel;
					break;
				case OFFLINE_MODE:
					_offlineMode = Convert.ToBoolean(pair.Value);
					break;
				case DISCONNECT_TIMEOUT:
					_disconnectTimeout = Convert.ToInt32(pair.Value);
					break;
				case EXTERNAL_CONFIG_URL:
					_externalConfigUrl.Set((string)pair.Value);
					break;
			}
		}
	}

	/// <summary>
	/// The keys listed here are removed so that the following Load reads them from the XML again.
	/// Keys not listed, for example those written by SetUseAutoattack, SetUseSlimeJoystick and
	/// SetShowUnitGizmos, stay in PlayerPrefs and keep overriding the XML.
	/// </summary>
	public void ResetPlayerPrefs()
	{
		DeletePlayerPrefsKey(DIRECT_CONNECT_KEY);
		DeletePlayerPrefsKey(ASYNC_BATTLE_KEY);
		DeletePlayerPrefsKey(SELECT_BATTLE_TYPE);  
		DeletePlayerPrefsKey(START_TEST_SCENE_KEY);
		DeletePlayerPrefsKey(BATTLE_SCENE_NAME);
		DeletePlayerPrefsKey(BATTLE_NODE);

		DeletePlayerPrefsKey(BUNDLE_URL_KEY);
		DeletePlayerPrefsKey(BUILD_VERSION);

		DeletePlayerPrefsKey(UNITY_LOG_ENABLED);
		DeletePlayerPrefsKey(UNITY_LOG_SEVERITY);
		DeletePlayerPrefsKey(UNITY_LOG_IGNORE_STACK_FOR);

		DeletePlayerPrefsKey(SYS_LOG_ENABLED);
		DeletePlayerPrefsKey(SYS_LOG_IP);
		DeletePlayerPrefsKey(SYS_LOG_PORT);
		DeletePlayerPrefsKey(DISABLE_DEBUG_INTERFACE);

		DeletePlayerPrefsKey(AUTH_SERVER_ADDRESS);
		DeletePlayerPrefsKey(DEBUG_SOUND_EVENTS);
		DeletePlayerPrefsKey(USE_JOYSTICK_WITH_TAP);

		DeletePlayerPrefsKey(DEVELOPERS_BUILD);

		DeletePlayerPrefsKey(DAILY_EVENT_URL);
		DeletePlayerPrefsKey(DISCONNECT_TIMEOUT);
		DeletePlayerPrefsKey(EXTERNAL_CONFIG_URL);

		// GameSettings is null when the previous Load found no config data.
		if (GameSettings != null)
		{
			// Reset acts on the current GameSettings object, which Load then replaces with a fresh
			// one, so this step has to come before Load.
			GameSettings.Reset();
		}

		// Load builds new BindType objects, so references taken from the properties before this
		// call no longer see later changes.
		Load();
	}

	/// <summary>
	/// The HasKey check confines the delete to keys that actually exist.
	/// </summary>
	private void DeletePlayerPrefsKey(string key)
	{
		if (PlayerPrefs.HasKey(key))
		{
			PlayerPrefs.DeleteKey(key); 
		}
	}

	/// <summary>
	/// Creates a new BindType for every wrapped field and sets the built-in default values, which
	/// are what remains after a failed config load or a SaveDefaultData call.
	/// </summary>
	private void LoadDefaultParams()
	{
		_directConnect = new BindType<bool>();
		_directConnect.Set(true);

		_asyncBattle = new BindType<bool>();
		_asyncBattle.Set(false);

		_selectBattleType = new BindType<bool>();
		_selectBattleType.Set(true);

		_startTestScene = new BindType<bool>();
		_startTestScene.Set(false);

		_authServerAddress = new BindType<string>();
		_authServerAddress.Set(string.Empty);
		_battleSceneName = new BindType<string>();
		_battleSceneName.Set(string.Empty);

		_isDisableDebugInterface = new BindType<bool>();
		_isDisableDebugInterface.Set(false);
		_debugSoundEvents = new BindType<bool>();
		_debugSoundEvents.Set(false);
		_useJoystickWithTap = new BindType<bool>();
		_useJoystickWithTap.Set(false);
		_useAutoattack = new BindType<bool>();
		_useAutoattack.Set(false);
		_useSlimeJoystick = new BindType<bool>();
		_useSlimeJoystick.Set(false);
		_showUnitGizmos = new BindType<bool>();
		_showUnitGizmos.Set(false);

		_bundlesURL = new BindType<string>();
		_bundlesURL.Set("http://203.0.113.10/static/data/");
		_buildVersion = new BindType<string>();
		_buildVersion.Set(string.Empty);

		_unityLogEnabled = new BindType<bool>();
		_unityLogEnabled.Set(false);

		_unityLogSeverity = Log.Severity.error;
		_unityLogIgnoreStackFor = Log.Severity.none;

		_sysLogEnabled = new BindType<bool>();
		_sysLogEnabled.Set(false);

		_syslogIP = new BindType<string>();
		_syslogIP.Set("100.107.6.181");
		_syslogPort = new BindType<int>();
		_syslogPort.Set(514);

		_oneSignalApplicationId = new BindType<string>();
		_oneSignalApplicationId.Set(string.Empty);
		_googleProjectNumber = new BindType<string>();
		_googleProjectNumber.Set(string.Empty);
		_oneSignalKeepAliveMessageSendSec = new BindType<int>();
		_oneSignalKeepAliveMessageSendSec.Set(60);

		_developersBuild = new BindType<bool>();
		// A developers build is the default, which also keeps the gizmo flag readable when no
		// config is found.
		_developersBuild.Set(true);

		_geoNodesIpsFileUrl = new BindType<string>();
		_geoNodesIpsFileUrl.Set("https://game-dev.example/static/geohosts");
		_geoNodesServiceUrl = new BindType<string>();
		_geoNodesServiceUrl.Set("http://freegeoip.net/json");
		_pingGeoNodesCount = new BindType<int>();
		_pingGeoNodesCount.Set(4);

		_dDnaEnvKey = new BindType<string>();
		_dDnaEnvKey.Set("DELTADNA_ENVIRONMENT_KEY");
		_dDnaCollectUrl = new BindType<string>();
		_dDnaCollectUrl.Set("http://collect9567plntf.deltadna.net/collect/api");
		_dDnaEngageUrl = new BindType<string>();
		_dDnaEngageUrl.Set("http://engage9567plntf.deltadna.net");

		_wwisePluginLevel = WwisePluginLevel.Release;
		_offlineMode = false;

		//max disconnect timeout = 3 min
		_disconnectTimeout = 60 * 3 * 1000;

		_externalConfigUrl = new BindType<string>();
		_externalConfigUrl.Set(string.Empty);
	}

	/// <summary>
	/// Returns null when the asset is missing, and logs the path so the failing lookup can be
	/// found.
	/// </summary>
	private static string GetConfigText(string path)
	{
		string configText = null;

		var rs = Resources.Load<TextAsset>(path);
		if (rs != null)
		{
			configText = rs.text;
		}

		if (configText == null)
		{
			Log.e("Failed to load config. by path: " + path);
		}

		return configText;
	}

	/// <summary>
	/// Entries are tested in document order, and only the first whose inclusive version range
	/// contains BuildVersion is applied through DictionaryToClass; later matches are ignored. If
	/// none match, an error is logged and the settings are left unchanged. BuildVersion must have
	/// the form major.minor.build or ClientVersion throws.
	/// </summary>
	public void Override(string configXml)
	{
		var configs = XMLManager.LoadXMLNodesFromText(configXml);

		foreach (var source in configs)
		{
			string minVersion = (string)source[MIN_CLIENT_VERSION];
			string maxVersion = (string)source[MAX_CLIENT_VERSION];

			// Проверка текущей версии на соответствие минимальной и максимальной из конфига
			var currentVersion = new ClientVersion(BuildVersion.Get());
			if (currentVersion.check(minVersion, maxVersion))
			{
				Log.i("Apply config with versions [{0} - {1}].", minVersion, maxVersion);
				this.DictionaryToClass(source);
				return;
			}
		}

		Log.e("Config for version {0} not found.", BuildVersion.Get());
	}
	
	/// <summary>
	/// A three-part numeric version compared field by field, so 1.10.0 ranks above 1.9.0, which
	/// plain string comparison would get wrong.
	/// </summary>
	private struct ClientVersion
	{
		public readonly int major;
		public readonly int minor;
		public readonly int build;
		
		public ClientVersion(string verStr)
		{
			var versions = verStr.Split('.');
			major = int.Parse(versions[0]);
			minor = int.Parse(versions[1]);
			build = int.Parse(versions[2]);
		}

		/// <summary>
		/// Both bounds are inclusive: a version equal to the minimum or to the maximum passes.
		/// </summary>
		public bool check(string minVer, string maxVer)
		{
			var min = new ClientVersion(minVer);
			var max = new ClientVersion(maxVer);

			return CompareTo(min) >= 0 && CompareTo(max) <= 0;
		}

		/// <summary>
		/// The first field that differs decides the result; build is compared only when major and
		/// minor are equal, and equal versions return 0.
		/// </summary>
		private int CompareTo(ClientVersion other)
		{
			if (major != other.major) return major.CompareTo(other.major);
			if (minor != other.minor) return minor.CompareTo(other.minor);
			return build.CompareTo(other.build);
		}
	}
}
