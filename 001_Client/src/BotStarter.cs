/*
 * Runs a load test of bot clients from a Unity scene. Start registers the protocol models and
 * reads settings from the command line, or uses fixed defaults in the editor; it then points the
 * HTTP client at the auth host and starts Work. Work waits until resources are ready, then runs
 * mCyclesCount cycles. Each cycle builds a BotScenario for mBotsCount bots and waits until it
 * reports finished, and after the last cycle the application quits. FixedUpdate pumps the current
 * scenario and the ping checker, and the class serves the scenario as IStartupData, supplying
 * enabled stages, timing mode and per-step delays.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

using HttpClient;

using Shared;
using Shared.Protocol;
using Shared.Meta;

using Client;

using Client.Battle;

using Client.Bot;
using Shared.Battle;
using static Shared.Battle.Common;

using Network.Client;

using Common.LogConsumers;

public class BotStarter : MonoBehaviour, IStartupData
{
	/// <summary>
	/// Each value is one scheduled bot step, and its ToString() text is also the command-line key
	/// holding that step's delay in seconds.
	/// </summary>
	public enum DELAY_TEST
	{
		rename = 0,
		purchase,
		unlockhero,
		unlockrunes,
		testrunes,
		runeset,
		battleresults,
		friends,
		battle,
		meta_disconnect
	};

	/// <summary>
	/// Exact mode returns each configured delay unchanged, while flex mode draws a random delay
	/// within 30% of it in TestOffset.
	/// </summary>
	public enum TEST_MODE_ENUM
	{
		mode_exact = 0, //exact test period
		mode_flex		//variate test period
	}

	/// <summary>
	/// Keys looked up in the dictionary returned by CommandLineReader.GetCustomArguments.
	/// </summary>
	private const string KEY_BOTS_COUNT = "bots";
	private const string KEY_AUTH_HOST = "host";
	private const string KEY_CYCLES_COUNT = "cycles";

	private const string KEY_TEST = "test";
	/// <summary>
	/// Serves both as the stage name that enables battles and as the whole stage list used in the
	/// editor.
	/// </summary>
	private const string TEST_STAGES = "battle";

	private const string KEY_MODE = "mode";

	/// <summary>
	/// Editor defaults; InitCommandLineArgs overwrites the counts and the host when run from a
	/// build.
	/// </summary>
	int mCyclesCount = 1;
	int mBotsCount = 1;
	string mAuthHost = "http://localhost:9000/";

	BotScenario bot;

	bool	mResLoaded;
	MapData mMapData;
	MissionsData mMissionData;
	Shared.Battle.Common.Descriptions mDescriptions;

	/// <summary>
	/// Only key presence is checked: a "meta" key enables meta tests and a "battle" key enables
	/// battles; the stored values are always true.
	/// </summary>
	Dictionary<string, bool> mTestStages = new Dictionary<string, bool>();

	PingChecker mPingChecker;

	TEST_MODE_ENUM mTestMode;

	#region IStartupData realisation
	/// <summary>
	/// Both init paths store an entry for every DELAY_TEST value before Work starts, so the indexer
	/// in TestOffset finds each key.
	/// </summary>
	Dictionary<DELAY_TEST, Shared.DeltaTime> mTestTime = new Dictionary<DELAY_TEST, DeltaTime>();

	/// <summary>
	/// Seeded from the current UTC time, so each run draws different flex delays.
	/// </summary>
	System.Random mRandomizer = new System.Random((int)DateTime.UtcNow.ToBinary());

	TEST_MODE_ENUM IStartupData.TimeMode {
		get { return mTestMode; }
	}

	bool IStartupData.EnabledMeta {
		get { return mTestStages.ContainsKey("meta"); }
	}

	bool IStartupData.EnabledBattle {
		get{ return mTestStages.ContainsKey(TEST_STAGES); }
	}

	DeltaTime IStartupData.TestOffset(DELAY_TEST test)
	{
		if (mTestMode == TEST_MODE_ENUM.mode_flex)
		{
			int standardTime = mTestTime[test].MilliSeconds;
			
			//variation percent
			double variation = 0.3;
			// Example: a 10 s delay gives standardTime 10000, so Next(7000, 13000) picks
			// 7000–12999 ms, and dividing by 1000.0 turns it back into seconds.
			DeltaTime next = DeltaTime.FromSeconds(mRandomizer.Next((int)((1 - variation) * standardTime), (int)((1 + variation) * standardTime)) / 1000.0);

			return next;
		}
		return mTestTime[test];
	}
	#endregion

	/// <summary>
	/// The fixed step length is the tick that counts down bot task delays, so those delays follow
	/// the physics clock.
	/// </summary>
	void FixedUpdate()
	{
		if (bot != null)
			bot.service(Shared.DeltaTime.FromSeconds(UnityEngine.Time.fixedDeltaTime));

		if (mPingChecker != null)
			mPingChecker.Service();
	}

	void Start()
	{
		InitLoggers();

		// Both registrations run before Work starts, so they precede every bot scenario.
		Shared.Battle.Common.RegistrateProtoModels();
		Client.Battle.Untrusted.ExtendProtoModels();

		bool initCmd = false;

		// In the editor no arguments are needed; a build must pass at least the bots and cycles
		// values.
		if(Application.isEditor)
			initCmd = InitDefaultCommandLine();
		else
			initCmd = InitCommandLineArgs();
		
		// If parsing fails, nothing starts and the scene stays idle.
		if (initCmd)
		{
			Log.i("Started bots count {0} host {1}", mBotsCount, mAuthHost); 

			// From here on, HTTP requests made through the shared HttpClient resolve against the
			// auth host.
			MonoSingleton<HttpClient.HttpClient>.Instance.SetUrlRoot(mAuthHost);

			StartCoroutine(Work());
		}
	}

	/// <summary>
	/// Releases the battles of a scenario that is still running when the object goes away.
	/// </summary>
	void OnDestroy()
	{
		if (bot != null)
		{
			bot.Destroy();
			bot = null;
		}
	}

	public IEnumerator Work()
	{
		// Polls every 10 ms; resources can only be loaded after the resource system is ready.
		while (!ResourceSystem.Instance.IsReady)
			yield return new WaitForSeconds(0.01f);
		
		Log.d("RESOURCE SYSTEM READY");

		// LoadResources finishes through a callback that sets mResLoaded, which is why a second
		// wait follows.
		LoadResources();

		while (!mResLoaded)
			yield return new WaitForSeconds(0.01f);
		
		Log.d("RESOURCES LOADED");

		// Created once for the whole run; FixedUpdate services it from now on.
		mPingChecker = new PingChecker("google.com");
		mPingChecker.Start();

		for (int i = 0; i < mCyclesCount; i++)
		{
			Log.i("Start Cycle {0}", i);
				
			// Assigning bot makes FixedUpdate start servicing it; every cycle shares the same
			// descriptions.
			bot = new BotScenario(mBotsCount, this.mDescriptions, this);
			StartCoroutine(bot.process());

			while (!bot.IsFinished)
				yield return new WaitForSeconds(0.01f);

			// The finished scenario's battles are destroyed before the next cycle builds a new
			// one.
			bot.Destroy();
			bot = null;
		}

		Log.i("Bot finished!");

		Application.Quit();
	}

	private void InitLoggers()
	{
		Log.AddConsumer(new UnityLogConsumer(), true);
	}

	private void LoadResources()
	{
		// mResLoaded is set last inside the callback, so Work never continues with partly loaded
		// data.
		ResourceSystem.Instance.LoadAllBundles(delegate()
		{
			mMissionData = ResourceSystem.LoadMissionData();
			ResourceSystem.RefreshImportantResourceHash();
			ResourceSystem.ReloadBlobs();


			// Hero and enemy unit descriptions are merged into one Descriptions instance, which is
			// later handed to every scenario.
			this.mDescriptions = new Shared.Battle.Common.Descriptions();

			Descriptions heroesDesc = ResourceSystem.LoadUnitsDescriptions(
				"Assets/LogicResources/Runtime/Logic/Blobs/Descriptions/Units/HeroDescriptions.bytes"
			);
			this.mDescriptions.AddDescriptions(
				"Assets/LogicResources/Runtime/Logic/Blobs/Descriptions/Units/HeroDescriptions.bytes", 
				heroesDesc.UnitDescriptions, 
				true
			);

			string path = "Assets/LogicResources/Runtime/Logic/Blobs/Descriptions/Units/Descriptions.bytes";
			Descriptions enemiesDesc = ResourceSystem.LoadUnitsDescriptions(path);
			this.mDescriptions.AddDescriptions(path, enemiesDesc.UnitDescriptions, true);

			mMapData = ResourceSystem.Instance.LoadMapData("Assets/LogicResources/Runtime/Data/MapData/BattleScene_3x3.xml");

			mResLoaded = true;
		});
	}

	/// <summary>
	/// Returns true only when bots and cycles parse as integers, every delay value is empty or an
	/// integer, and the host is non-empty. An empty delay becomes zero, which means the task runs
	/// on its first service tick.
	/// </summary>
	private bool InitCommandLineArgs()
	{
		Dictionary<string, string> dict = CommandLineReader.GetCustomArguments();
		bool ret = false;

		// Short-circuit order means parsing happens only when both keys exist; a failed TryParse
		// leaves the count at 0.
		if (!dict.ContainsKey(KEY_BOTS_COUNT) || !dict.ContainsKey(KEY_CYCLES_COUNT) || 
			!int.TryParse(dict[KEY_BOTS_COUNT], out mBotsCount) || !int.TryParse(dict[KEY_CYCLES_COUNT], out mCyclesCount))
		{
			Log.e("Cant parse cmd line");
		}
		else
		{
			string testStr = dict[KEY_TEST];
			InitTetsStages(testStr);

			string mode = dict[KEY_MODE];
			InitTestMode(mode);

			foreach (DELAY_TEST delay in Enum.GetValues(typeof(DELAY_TEST)))
			{
				string cmd = dict[delay.ToString()];
                
				if (string.IsNullOrEmpty(cmd))
				{
					this.mTestTime[delay] = DeltaTime.Zero;
					continue;
				}

				int offset;
				if (!int.TryParse(cmd, out offset))
				{
					Log.e("Cant parse cmd line - param {0}", cmd);
					return false;
				}

				// Delays are given in whole seconds, so 5 means 5 s.
				this.mTestTime[delay] = DeltaTime.FromSeconds(offset);
			}
            
			mAuthHost = dict[KEY_AUTH_HOST];
			if (string.IsNullOrEmpty(mAuthHost))
			{
				Log.e("Cant parse cmd line - arg {0}", KEY_AUTH_HOST);
			}
			else
				ret = true;
		}

		return ret;
	}

	/// <summary>
	/// Splits a comma list, for example "meta,battle" enables both stages; repeated names collapse
	/// into one key.
	/// </summary>
	private void InitTetsStages(string str)
	{
		string[] stages = str.Split(',');

		for (int i = 0; i < stages.Length; ++i)
			this.mTestStages[stages[i]] = true;
	}

	private void InitTestMode(string mode)
	{
		if (string.IsNullOrEmpty(mode))
		{
			mTestMode = TEST_MODE_ENUM.mode_exact;
			return;
		}

		// The match ignores case, so "MODE_FLEX" works too; a name that matches no value makes
		// Enum.Parse throw.
		mTestMode = (TEST_MODE_ENUM)Enum.Parse(typeof(TEST_MODE_ENUM), mode, true);
	}

	/// <summary>
	/// Editor defaults: battle stage only, exact timing, 1 s for each step and 300 s before the
	/// meta disconnect.
	/// </summary>
	private bool InitDefaultCommandLine()
	{
		InitTetsStages(TEST_STAGES);

		mTestMode = TEST_MODE_ENUM.mode_exact;

		foreach (DELAY_TEST delay in Enum.GetValues(typeof(DELAY_TEST)))
			mTestTime[delay] = DeltaTime.OneSec;

		mTestTime[DELAY_TEST.meta_disconnect] = DeltaTime.FromSeconds(300);

		return true;
	}
}
