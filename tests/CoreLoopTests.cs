using System;
using System.Collections.Generic;
using Client;
using Services.Statistic;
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
	}
}
