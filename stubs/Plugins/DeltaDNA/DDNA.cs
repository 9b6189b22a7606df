// Stand-in for the DeltaDNA analytics SDK (DeltaDNA): accepts the calls and reports nothing anywhere; no user or
// session id is ever given.
using System;
using UnityEngine;

namespace DeltaDNA
{
	public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
	{
		static T s_Instance;

		public static T Instance
		{
			get
			{
				if (s_Instance == null)
				{
					GameObject go = new GameObject(typeof(T).Name);
					DontDestroyOnLoad(go);
					s_Instance = go.AddComponent<T>();
				}
				return s_Instance;
			}
		}
	}

	public class Settings
	{
		public bool OnInitSendGameStartedEvent = true;
	}

	public static class Logger
	{
		public enum Level
		{
			DEBUG,
			INFO,
			WARNING,
			ERROR
		}
	}

	public static class ClientInfo
	{
		public static string DeviceName
		{
			get { return Environment.MachineName; }
		}

		public static string DeviceType
		{
			get { return "Desktop"; }
		}
	}

	public class GameEvent
	{
		public GameEvent(string name)
		{
		}

		public GameEvent AddParam(string key, object value)
		{
			return this;
		}
	}

	public class PopupEventArgs : EventArgs
	{
	}

	public class DDNA : Singleton<DDNA>
	{
		public Settings Settings { get; private set; } = new Settings();

		public string ClientVersion { get; set; }

		/// <summary>
		/// UserID and SessionID stay null here because nothing sets them, whereas the SDK creates
		/// both when StartSDK runs.
		/// </summary>
		public string UserID { get; private set; }

		public string SessionID { get; private set; }

		public void SetTimestampFunc(Func<DateTime?> timestampFunc)
		{
		}

		public void SetLoggingLevel(Logger.Level level)
		{
		}

		public void StartSDK(string envKey, string collectURL, string engageURL)
		{
		}

		public void StopSDK()
		{
		}

		public void RecordEvent(GameEvent gameEvent)
		{
		}

		public void Upload()
		{
		}
	}
}
