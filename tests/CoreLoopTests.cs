using System;
using System.Collections.Generic;
using System.Reflection;
using Client;
using Client.CoreLoop;
using Client.UI;
using Services.Statistic;
using UISystem;
using UnityEngine;
using Xunit;

namespace Tests
{
	public class CoreLoopTests
	{
		class BundleLoads : IAssetStatistic
		{
			public readonly List<string> Finished = new List<string>();

			public void BeginBundleLoad(bool fromInet, string name, bool isWiFi)
			{
			}

			public void EndBundleLoad(bool status, bool fromInet, string name, bool isWiFi, ulong sizeInBytes, float progress)
			{
				Finished.Add(name);
			}
		}

		static void StepUntil(Func<bool> done, float seconds = 20f)
		{
			var clock = System.Diagnostics.Stopwatch.StartNew();
			while (!done())
			{
				Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
				EngineLoop.Step(0.05f);
				System.Threading.Thread.Sleep(5);
			}
		}

		/// <summary>
		/// With no bundles URL the bundles are local: the manifest, the runtime info and then the
		/// bundles of a ball are read from the streaming assets, and the data the states load comes
		/// out of them.
		/// </summary>
		[Fact]
		public void ResourceSystemLoadsABallOfTheShippedBundlesAndTheDataInIt()
		{
			EngineLoop.Reset();
			// The bundle manager is a process-wide singleton: a fresh one, as at start-up.
			typeof(AssetBundles.AssetBundlesManager).GetField("instance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, null);
			var loads = new BundleLoads();
			ResourceSystem.Initialize(null, loads);
			StepUntil(() => ResourceSystem.Instance.IsReady);
			Assert.Equal("1", ResourceSystem.Instance.Version);

			bool loaded = false;
			ResourceSystem.Instance.LoadBundleBall("START", () => loaded = true);
			StepUntil(() => loaded);
			Assert.True(ResourceSystem.Instance.IsBundleBallAvailable("START"));
			Assert.False(ResourceSystem.Instance.IsBundleBallAvailable("MAIN"));

			Assert.NotNull(ResourceSystem.LoadMissionData());
			Assert.NotNull(ResourceSystem.Instance.LoadMapData("Assets/LogicResources/Runtime/Data/MapData/BattleScene_3x3.xml"));
			ResourceSystem.ReloadBlobs();
			Assert.NotEmpty(ResourceSystem.LoadUnitsDescriptions(null).UnitDescriptions);
			ResourceSystem.RefreshImportantResourceHash();
			Assert.Equal(32, ResourceSystem.Instance.ImportantResourceHash.Length);
			Assert.Null(ResourceSystem.Instance.LoadAsset<TextAsset>("Assets/LogicResources/Runtime/Data/Nothing.bytes"));
		}

		/// <summary>
		/// The external config is a list of entries each for a client version range; the first range
		/// that holds the build version (both ends included) is applied, later ones are not.
		/// </summary>
		[Fact]
		public void ExternalConfigAppliesTheFirstEntryWhoseVersionRangeHoldsTheBuild()
		{
			GameConfig config = GameConfig.GetInstance();
			Assert.Equal("1.0.0", config.BuildVersion.Get());
			string local = config.AuthServerAddress.Get();
			try
			{
				config.Override(
					"<configs>" +
					"<config><minClientVersion>0.9.0</minClientVersion><maxClientVersion>0.99.99</maxClientVersion><authServerAddress>http://127.0.0.1:1</authServerAddress></config>" +
					"<config><minClientVersion>0.10.0</minClientVersion><maxClientVersion>1.0.0</maxClientVersion><authServerAddress>http://127.0.0.1:2</authServerAddress><developersBuild>true</developersBuild></config>" +
					"<config><minClientVersion>1.0.0</minClientVersion><maxClientVersion>2.0.0</maxClientVersion><authServerAddress>http://127.0.0.1:3</authServerAddress></config>" +
					"</configs>");
				Assert.Equal("http://127.0.0.1:2", config.AuthServerAddress.Get());
				Assert.True(config.DevelopersBuild.Get());

				config.Override("<configs><config><minClientVersion>1.0.1</minClientVersion><maxClientVersion>1.9.0</maxClientVersion><authServerAddress>http://127.0.0.1:4</authServerAddress></config></configs>");
				Assert.Equal("http://127.0.0.1:2", config.AuthServerAddress.Get());
			}
			finally
			{
				config.Load();
			}
			Assert.Equal(local, config.AuthServerAddress.Get());
			Assert.False(config.DevelopersBuild.Get());
		}

		/// <summary>
		/// With the auth server not running, creating the guest fails: Authorization shows the error
		/// alert, and its button starts again from Loading, which comes back to Authorization and
		/// tries again.
		/// </summary>
		[Fact]
		public void AuthorizationWithoutTheAuthServerAlertsAndItsButtonRetriesFromLoading()
		{
			GUIAlertView alert = null;
			using (var run = new CoreLoopRun())
			{
				var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
				closed.Start();
				string nobody = "http://127.0.0.1:" + ((System.Net.IPEndPoint)closed.LocalEndpoint).Port + "/";
				closed.Stop();
				MonoSingleton<HttpClient.HttpClient>.Instance.SetUrlRoot(nobody);

				run.StepUntil(() => (alert = UnityEngine.Object.FindObjectOfType<GUIAlertView>()) != null);
				Assert.Equal(CoreLoopState.Authorization, run.Machine.CurrentStateType);
				GUIAlertView first = alert;
				UiViews.Click(UiViews.Field<UIButtonView>(alert, "_btnCancel"));
				Assert.Equal(CoreLoopState.Loading, run.Machine.CurrentStateType);
				// The loading scene's reload took the HTTP client with it; the next one asks nobody too.
				MonoSingleton<HttpClient.HttpClient>.Instance.SetUrlRoot(nobody);
				run.StepUntil(() => (alert = UnityEngine.Object.FindObjectOfType<GUIAlertView>()) != null && alert != first);
				Assert.Equal(CoreLoopState.Authorization, run.Machine.CurrentStateType);
				Assert.True(string.IsNullOrEmpty(run.Machine.PlayerData.PlayerToken.Get()));
			}
		}

		/// <summary>
		/// Loading picks the bundle set: before the meta connection a first launch loads the START
		/// ball only and a later launch all bundles (MAIN); a later launch that the meta still counts
		/// as a new player goes back to Loading for the START ball before the main menu.
		/// </summary>
		[Fact]
		public void LoadingLoadsTheStartBallForANewPlayerAndAllBundlesOtherwise()
		{
			foreach (bool firstLaunch in new[] { true, false })
			{
				using (var run = new CoreLoopRun())
				{
					((Client.CoreLoop.PlayerData)run.Machine.PlayerData).isFirstLaunch.Set(firstLaunch);
					run.StepUntil(CoreLoopState.Authorization);
					Assert.Equal(firstLaunch, ResourceSystem.Instance.IsBundleBallAvailable("START"));
					Assert.Equal(!firstLaunch, ResourceSystem.Instance.AreAllBundlesAvailable());
					if (!firstLaunch)
					{
						run.StepUntil(CoreLoopState.MetaServerConnect);
						run.StepUntil(CoreLoopState.Loading);
						// The loading scene's reload took the HTTP client with it: the new one asks the test's server too.
						MonoSingleton<HttpClient.HttpClient>.Instance.SetUrlRoot("http://127.0.0.1:" + run.Server.HttpPort + "/");
					}
					run.StepUntil(CoreLoopState.MainMenu);
					Assert.True(run.Machine.IsNewPlayer());
					Assert.True(ResourceSystem.Instance.IsBundleBallAvailable("START"));
				}
			}
		}

		/// <summary>
		/// The maintenance answer's day schedules (UTC start "HH:MM", duration in hours): inside a
		/// window the server should be up, so no maintenance alert; before a later start today the
		/// alert counts down to it; past every window to the first start tomorrow.
		/// </summary>
		[Fact]
		public void MaintenanceScheduleGivesTheNextStartOrNoAlertInsideAWindow()
		{
			UiViews.Engine();
			var sm = new CoreLoopStateMachine(new SheduledTaskQueue());
			// The services as InitState sets them up (outside a game scene it goes no further).
			sm.AddState(CoreLoopState.Init, new InitState(sm));
			sm.SetStartState(CoreLoopState.Init);
			UiViews.LoadBundles();
			UiViews.Scene("Loading");
			var auth = new AuthorizationState(sm);
			const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
			Func<string, DateTime?> alertUntil = schedules =>
			{
				var content = (Dictionary<string, object>)Facebook.MiniJSON.Json.Deserialize("{\"desc\":\"Server maintenance\",\"code\":-100,\"dayschedules\":" + schedules + "}");
				if (!(bool)typeof(AuthorizationState).GetMethod("showServerMaintehnanceError", Private).Invoke(auth, new object[] { content }))
					return null;
				object alert = typeof(AuthorizationState).GetField("serverShutdownAlertController", Private).GetValue(auth);
				return (DateTime)typeof(ServerShutdownAlertController).GetField("turnOnDate", Private).GetValue(alert);
			};
			DateTime today = DateTime.UtcNow.Date;

			Assert.Null(alertUntil("[{\"start\":\"00:00\",\"duration\":24}]"));
			// The next start is 00:30 today until then, else 00:00 tomorrow.
			Assert.Equal(DateTime.UtcNow.TimeOfDay < TimeSpan.FromMinutes(30) ? today.AddMinutes(30) : today.AddDays(1), alertUntil("[{\"start\":\"00:00\",\"duration\":0},{\"start\":\"00:30\",\"duration\":0}]"));
			if (DateTime.UtcNow.Hour < 23)
				Assert.Equal(today.AddHours(23).AddMinutes(30), alertUntil("[{\"start\":\"00:00\",\"duration\":0},{\"start\":\"23:30\",\"duration\":1}]"));
		}

		/// <summary>
		/// Two battles' results saved while an upload waits for the meta's answer are both kept in
		/// the file once the upload has stopped.
		/// </summary>
		[Fact]
		public void BattleResultsSavedWhileAnUploadRunsAreAllKept()
		{
			string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".bytes");
			using (var run = new CoreLoopRun())
			{
				run.StepUntil(CoreLoopState.MainMenu);
				var storage = new BattleResultsStorage(path);
				Func<int> stored = () => ((BattleResultsStorage.BattleResults)typeof(BattleResultsStorage).GetMethod("read", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(storage, null)).Count;
				storage.AddResultAndSave(new Shared.Meta.BattlePlayerResult[0], Shared.Meta.BattleType.AsyncPVP);
				storage.SendBattleResults(Network.NetworkLayer.Instance.MetaNetwork);
				storage.AddResultAndSave(new Shared.Meta.BattlePlayerResult[0], Shared.Meta.BattleType.AsyncPVP);
				storage.AddResultAndSave(new Shared.Meta.BattlePlayerResult[0], Shared.Meta.BattleType.AsyncPVP);
				run.StepUntil(() => stored() != 1, 10);
				Assert.Equal(2, stored());
			}
			System.IO.File.Delete(path);
		}

		/// <summary>
		/// The meta connection entered again with a next state goes there once connected, the player
		/// in no battle: the polygon here, not the main menu.
		/// </summary>
		[Fact]
		public void MetaServerConnectGoesToTheNextStateItIsGiven()
		{
			using (var run = new CoreLoopRun())
			{
				run.StepUntil(CoreLoopState.MainMenu);
				// The menu's connection closed without its disconnect handling, as a new one replaces it.
				Network.NetworkLayer.Instance.MetaNetwork.ClearRecipients();
				Network.NetworkLayer.Instance.CloseMetaConnection();
				run.Machine.SwitchStateWithParameters(CoreLoopState.MetaServerConnect, new MetaServerConnectionParameters { NextState = CoreLoopState.Polygon });
				run.StepUntil(() => !run.Machine.CurrentStateType.Equals(CoreLoopState.MetaServerConnect));
				Assert.Equal(CoreLoopState.Polygon, run.Machine.CurrentStateType);
			}
		}
	}
}
