/*
 * Loads game assets, scenes and data files through one shared instance. Paths starting with
 * "Assets" go to an asset-bundle provider, and other paths go to Unity's Resources folder.
 * Initialize must run first: it creates the instance, schedules its Update every 0.1 seconds,
 * gives the bundle manager its URL, and builds the provider and the resource hash checker.
 * Long-running work, such as bundle-ball loads and async scene loads, goes into an operations list
 * that Update polls until each entry reports it is finished. Static helpers parse text assets into
 * mission, map, AI, quest and unit data, and other methods manage Wwise sound banks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;

using I2.Loc;
using System.IO;
using System.Runtime.InteropServices;
using AssetBundles;
using Shared;
using Shared.Battle;
using static Shared.Battle.Common;
using Shared.Meta.Quests;
using Shared.Meta.Quests.Common;
using Shared.ResourceChecker;
using System.Collections;

namespace Client
{
	public class ResourceSystem
	{
		/// <summary>
		/// Marked volatile so a thread reading Instance sees the reference that Initialize writes
		/// inside the lock.
		/// </summary>
		private static volatile ResourceSystem instance;
		private static object syncRoot = new object();
		/// <summary>
		/// Pending operations that Update polls; an entry stays in the list until its own Update
		/// returns false.
		/// </summary>
		private List<global::Utils.Operation> operations = new List<global::Utils.Operation>();

        /// <summary>
        /// Hashes resource content read through TextAssetResourceContentProvider;
        /// ImportantResourceHash exposes the result and RefreshImportantResourceHash recomputes it.
        /// </summary>
        private ResourceChecker importantResourceHash;
        private IBundlesProvider resourceProvider;

		/// <summary>
		/// Only logs when Initialize has not run and still returns null, so the caller fails on
		/// first use.
		/// </summary>
		public static ResourceSystem Instance
		{
			get
			{
				if (instance == null)
				{
					Log.e("Call ResourceSystem.Initialize(...) before using it");
				}
				return instance;
			}
		}

		/// <summary>
		/// Every call creates a new instance and schedules its Update; the provider is built only
		/// after the bundle manager has its URL and has been initialized.
		/// </summary>
		public static void Initialize(string URL, Services.Statistic.IAssetStatistic statistics)
		{
			lock (syncRoot)
			{
				instance = new ResourceSystem();
				Director.Instance.Scheduler.ScheduleUpdate(instance.Update, 0.1f);
			    AssetBundlesManager.Instance.SetURL(URL);
                Log.d("ResourceSystem.Initialize: url: {0}", AssetBundlesManager.Instance.BaseDownloadingURL);
			    AssetBundlesManager.Instance.Initialize(statistics);
			    instance.resourceProvider = new AssetBundlesResourceProvider(AssetBundlesManager.Instance);
                instance.importantResourceHash = new ResourceChecker(new TextAssetResourceContentProvider());
			}
		}

	    /// <summary>
	    /// Most loading methods check this first and return null or nothing with an error log while
	    /// it is false.
	    /// </summary>
	    public bool IsReady
	    {
	        get { return resourceProvider.IsReady; }
	    }

	    public string Version { get { return resourceProvider.Version; } }

	    public BundlesLoadingProgress LoadingProgress { get { return resourceProvider.LoadingProgress; } }

        public string ImportantResourceHash { get { return importantResourceHash.ResourceHash; } }

        /// <summary>
        /// Developer builds load the "_All_" bundle ball and others load "MAIN"; the action runs
        /// from Update once that ball is available.
        /// </summary>
        public BundleBallLoadOperation LoadAllBundles(Action action = null)
        {
            if (!IsReady)
            {
                Log.e("ResourceSystem is not ready yet");
                return null;
            }
            var bundleBall = (Director.Instance.GameConfig.DevelopersBuild.Get()) ? "_All_" : "MAIN" ;
            return LoadBundleBall(bundleBall, action);
        }

        /// <summary>
        /// Uses the same bundle-ball choice as LoadAllBundles but only checks availability, without
        /// starting a load.
        /// </summary>
        public bool AreAllBundlesAvailable()
        {
            var bundleBall = (Director.Instance.GameConfig.DevelopersBuild.Get()) ? "_All_" : "MAIN";
            return IsBundleBallAvailable(bundleBall);
        }

        /// <summary>
        /// Only queues the operation; the provider request itself is made on the operation's first
        /// Update, up to 0.1 s later.
        /// </summary>
        public BundleBallLoadOperation LoadBundleBall(string bundleBallName, Action action = null)
        {
            if (!IsReady)
            {
                Log.e("ResourceSystem is not ready yet");
                return null;
            }
	        var operation = new BundleBallLoadOperation(bundleBallName, action);
			operations.Add(operation);
	        return operation;
        }

	    public bool IsBundleBallAvailable(string bundleName)
	    {
	        return IsReady && resourceProvider.IsBundleBallAvailable(bundleName);
	    }

        public void LoadLevel(string levelName, bool additive = false)
        {
            if (!IsReady)
            {
                Log.e("ResourceSystem is not ready yet");
                return;
            }
            // The provider gets only the bare scene name, e.g. "Scenes/Battle.unity" becomes
            // "Battle".
            resourceProvider.LoadLevel(Path.GetFileNameWithoutExtension(levelName), additive);
        }

        /// <summary>
        /// Also registers the returned operation, with no callback, so Update polls it until it is
        /// done; returns null when not ready or when the provider returns none.
        /// </summary>
        public AsyncOperation LoadLevelAsync(string levelName, bool additive = false)
        {
            if (!IsReady)
            {
                Log.e("ResourceSystem is not ready yet");
                return null;
            }
            var op = resourceProvider.LoadLevelAsync(Path.GetFileNameWithoutExtension(levelName), additive);
            if (op != null)
            {
                operations.Add(new AsyncOperationWrapper(op, null));
            }
            return op;
        }

        public void UnloadLevel(string levelName)
        {
            if (!IsReady)
            {
                Log.e("ResourceSystem is not ready yet");
                return;
            }
            resourceProvider.UnloadLevel(Path.GetFileNameWithoutExtension(levelName));
        }

        /// <summary>
        /// Parses the text asset as XML into map data; returns null with an error log when the
        /// asset is missing.
        /// </summary>
        public MapData LoadMapData(string path)
        {
            MapData data = null;
            TextAsset mapData = Instance.LoadAsset<TextAsset>(path);
            if (mapData == null)
            {
                Log.e("BattleCore.InitData: mapDataFiles is null by path " + path);
            }
            else
            {
                XDocument xmlDoc = XDocument.Parse(mapData.text);
                data = MapData.CreateFromXDoc(xmlDoc);
            }

            return data;
        }

        /// <summary>
        /// Reads a fixed path through the shared instance and returns null when the asset is
        /// missing.
        /// </summary>
        public static MissionsData LoadMissionData()
        {
            MissionsData data = null;
			TextAsset missionData = Instance.LoadAsset<TextAsset>("Assets/LogicResources/Runtime/Data/MissionsData.bytes");
            if (missionData == null)
            {
                Log.e("MissionsData is null!");
            }
            else
            {
                data = MissionsData.CreateFromBytes(missionData.bytes);
            }

            return data;
        }

        /// <summary>
        /// Unlike LoadMissionData, this returns an empty, uninitialized object instead of null when
        /// the asset is missing.
        /// </summary>
        public static SummonersPowerDescriptions LoadSummonersPowerData()
        {
            SummonersPowerDescriptions data = new SummonersPowerDescriptions();
            TextAsset summonersPowerData = Instance.LoadAsset<TextAsset>("Assets/LogicResources/Runtime/Data/SummonersPower.bytes");
            if (summonersPowerData == null)
            {
                Log.e("Summoners Power Data is null!");
            }
            else
            {
                data.Init(summonersPowerData.bytes);
            }

            return data;
        }

        /// <summary>
        /// Concatenates the templates parsed from every text asset in the folder; returns null when
        /// the folder load returns null and an empty list when the folder has no assets.
        /// </summary>
        public static IEnumerable<AiTemplateDescData> LoadAiTemplatesData()
        {
            List<AiTemplateDescData> data = new List<AiTemplateDescData>();

            TextAsset[] templatesData = Instance.LoadAllAssets<TextAsset>("Assets/LogicResources/Runtime/Data/Ai");
            if (templatesData == null)
            {
                Log.e("Ai templates data is null!");
                return null;
            }
            else
            {
                foreach (TextAsset asset in templatesData)
                {
                    XDocument xmlDoc = XDocument.Parse(asset.text);
                    IEnumerable<AiTemplateDescData> res = AiTemplateDescData.CreateFromXDoc(xmlDoc);

                    data.AddRange(res);
                }
            }

            return data;
        }

        /// <summary>
        /// Parses the quest XML into common descriptions, then converts them into client
        /// descriptions using the given hero descriptions.
        /// </summary>
        public Shared.Meta.Quests.Client.Descriptions LoadQuestDescriptions(Shared.Battle.Common.Descriptions heroDescription)
        {
            string dataPath = "Assets/LogicResources/Runtime/Data/Quests/QuestsFullData.xml";
            TextAsset texQuestDescriptionAsset = LoadAsset<TextAsset>(dataPath);
            XDocument xmlDoc = XDocument.Parse(texQuestDescriptionAsset.text);

            var reader = new XmlQuestsReader(xmlDoc);
            var commonDecriptions = reader.Read();
            var client = Shared.Meta.Quests.Client.ConvertFrom(commonDecriptions, heroDescription);
            return client;
        }

        public static void RefreshImportantResourceHash()
        {
            Instance.importantResourceHash.RefreshHash();
        }

        /// <summary>
        /// Sets the algorithm and resource blobs first, then loads unit descriptions from the
        /// default path; the returned descriptions are discarded here.
        /// </summary>
        public static void ReloadBlobs()
        {
            Trusted.SetAlgorythmsBlobData(new UnityBlobDataProvider("algorithms.bytes"));
            Shared.Battle.Common.SetResorcesBlobData(new UnityBlobDataProvider("resources.bytes").GetData());

            LoadUnitsDescriptions(null);
        }

        /// <summary>
        /// A null or empty path selects the default HeroDescriptions path; a missing asset yields
        /// an empty descriptions object and an error log.
        /// </summary>
        public static Shared.Battle.Common.Descriptions LoadUnitsDescriptions(string descriptionPath)
        {
            if (String.IsNullOrEmpty(descriptionPath))
                descriptionPath = "Assets/LogicResources/Runtime/Logic/Blobs/Descriptions/Units/HeroDescriptions.bytes";

            Shared.Battle.Common.Descriptions descriptions = new Shared.Battle.Common.Descriptions();
            TextAsset crtDescAsset = Instance.LoadAsset<TextAsset>(descriptionPath);
            if (crtDescAsset != null)
            {
                descriptions.SetDescriptionsData(descriptionPath, crtDescAsset.bytes);
            }
            else
            {
                Log.e("LoadDescriptions: text asset is null, {0}", descriptionPath);
            }

            return descriptions;
        }

        /// <summary>
        /// Reads a blob from the fixed blobs folder; when the asset is missing, Init is never
        /// called on the provider.
        /// </summary>
        private class UnityBlobDataProvider : BlobDataProvider
        {
            private const string BLOBS_PATH = "Assets/LogicResources/Runtime/Logic/Blobs/";
            public UnityBlobDataProvider(string fileName)
            {
                TextAsset tAss = Instance.LoadAsset<TextAsset>(BLOBS_PATH + fileName);
                if (tAss != null)
                {
                    Init(tAss.bytes);
                }
            }
        }

		/// <summary>
		/// Routes by prefix: "Assets/..." goes to the bundle provider and a name such as "UI/Icon"
		/// goes to Resources.Load; a null name throws at StartsWith.
		/// </summary>
		public T LoadAsset<T>(string assetName) where T : UnityEngine.Object
		{
		    if (!IsReady)
		    {
                Log.e("ResourceSystem is not ready yet");
                return null;
		    }

		    if (assetName.StartsWith("Assets"))
		    {
		        return resourceProvider.LoadAsset<T>(assetName);
		    }
		    else
		    {
		        return Resources.Load<T>(assetName);
		    }
		}

		/// <summary>
		/// Async counterpart of LoadAsset; the Resources-path operation it returns is not added to
		/// the polled operations list.
		/// </summary>
		public Utils.ObjectLoadOperation<T> LoadAssetAsync<T>(string assetName) where T : UnityEngine.Object
		{
		    if (!IsReady)
		    {
                Log.e("ResourceSystem is not ready yet");
                return null;
		    }

		    if (assetName.StartsWith("Assets"))
		    {
                return resourceProvider.LoadAssetAsync<T>(assetName);
		    }

		    return new LoadAssetFromResourcesOperation<T>(assetName);
		}

		/// <summary>
		/// Uses the same prefix routing as LoadAsset, but loads every asset of type T under a
		/// folder.
		/// </summary>
		public T[] LoadAllAssets<T>(string folderPath) where T : UnityEngine.Object
		{
		    if (!IsReady)
		    {
                Log.e("ResourceSystem is not ready yet");
                return null;
		    }

            if (folderPath.StartsWith("Assets"))
            {
                return resourceProvider.LoadAllAssets<T>(folderPath);
            }

            return Resources.LoadAll<T>(folderPath);
		}

		/// <summary>
		/// Returns early when any AkInitializer is already in the scene, so repeated calls do not
		/// instantiate the prefab again.
		/// </summary>
		public void InitSound()
		{
		    if (UnityEngine.Object.FindObjectOfType<AkInitializer>() != null)
		    {
		        return;
		    }
            var originalGo = LoadAsset<GameObject>("Assets/_DATA/Prefabs/Sound/WWise.prefab");
            UnityEngine.Object.Instantiate(originalGo);
		}

		/// <summary>
		/// Loads five named banks; the PVE bank is loaded separately, and UnloadAllSoundBanks
		/// unloads all six.
		/// </summary>
		public void LoadMainSoundBanks()
		{
			AkBankManager.LoadBank("Creeps", false, false);
			AkBankManager.LoadBank("Environments", false, false);
			AkBankManager.LoadBank("Heroes", false, false);
			AkBankManager.LoadBank("Music", false, false);
			AkBankManager.LoadBank("SFX", false, false);
		}

		public void LoadPVEAdditionalSoundBanks()
		{
			AkBankManager.LoadBank("PVE", false, false);
		}

		public void UnloadAllSoundBanks()
		{
			AkBankManager.UnloadBank("Creeps");
			AkBankManager.UnloadBank("Environments");
			AkBankManager.UnloadBank("Heroes");
			AkBankManager.UnloadBank("Music");
			AkBankManager.UnloadBank("SFX");
			AkBankManager.UnloadBank("PVE");
		}

        /// <summary>
        /// Loads a bank from the bytes of a text asset in memory, pinning the array so the garbage
        /// collector cannot move it while native code reads it.
        /// </summary>
        public void LoadSoundBank(string assetName)
        {
            uint id = 0;

            GCHandle arraypointer = default(GCHandle);
            IntPtr pt = IntPtr.Zero;
            byte[] encodedData = LoadAsset<TextAsset>(assetName).bytes;
            uint dataSize = 0;
            try
            {
                arraypointer = GCHandle.Alloc(encodedData, GCHandleType.Pinned);
                pt = arraypointer.AddrOfPinnedObject();
                dataSize = (uint)encodedData.Length;

                // Wwise asserts that pointer is aligned
                if ((pt.ToInt64() & 15L) != 0)
                {
                    // When the pinned address is not a multiple of 16, this copies the data into a
                    // buffer 16 bytes longer and starts it at the first aligned address; a shift
                    // of at most 15 bytes always fits.
                    byte[] temp = new byte[encodedData.Length + 16];
                    GCHandle tempPointer = GCHandle.Alloc(temp, GCHandleType.Pinned);
                    IntPtr tempPointerAddr = tempPointer.AddrOfPinnedObject();

                    int delta = 0;
                    if ((tempPointerAddr.ToInt64() & 15L) != 0)
                    {
                        // Rounds up to the next multiple of 16, e.g. 0x2003 becomes 0x2010, giving
                        // a delta of 13.
                        Int64 alignededPointer = (tempPointerAddr.ToInt64() + 15L) & ~15L;
                        delta = (int)(alignededPointer - tempPointerAddr.ToInt64());
                        tempPointerAddr = new IntPtr(alignededPointer);
                    }

                    Array.Copy(encodedData, 0, temp, delta, encodedData.Length);

                    pt = tempPointerAddr;
                    // Releases the pin on the original array; from here arraypointer holds the
                    // handle of the aligned copy.
                    arraypointer.Free();
                    arraypointer = tempPointer;
                }
            }
            catch (Exception ex)
            {
                Log.wtf(ex);
            }

            // On success the engine writes the bank id to id, which this method does not keep.
            AKRESULT eResult = AkSoundEngine.LoadBank(pt, dataSize, out id);
            if (eResult != AKRESULT.AK_Success)
            {
                Log.e("WwiseUnity: AkMemBankLoader: bank loading failed with result " + eResult);
            }
            else
            {
                Log.d("WwiseUnity: load bank from {0}", assetName);
            }
        }

	    /// <summary>
	    /// Removes finished operations in place; i advances only when an entry is kept, so the
	    /// entry shifted into slot i is not skipped.
	    /// </summary>
	    public void Update()
		{
			var i = 0;
			while (i < operations.Count)
			{
				if (!operations[i].Update())
				{
					operations.RemoveAt(i);
				}
				else
				{
					++i;
				}
			}
		}

		/// <summary>
		/// Update returns true while the wrapped operation is pending; on the first call that sees
		/// it done, it runs onDone once and returns false, so it is dropped.
		/// </summary>
		public class AsyncOperationWrapper : global::Utils.Operation
		{
			private AsyncOperation asyncOperation;
			private System.Action onDone;

			public AsyncOperationWrapper(AsyncOperation op, System.Action action)
			{
				asyncOperation = op;
				onDone = action;
			}

			public override bool Update()
			{
				if (asyncOperation.isDone)
				{
					if (onDone != null)
					{
						onDone();
					}
				}
				return !asyncOperation.isDone;
			}

			public override bool IsDone { get { return asyncOperation.isDone; } }
		}

        public class BundleBallLoadOperation: global::Utils.Operation
        {
            protected string m_BundleBall;
            protected System.Action m_Action;
            /// <summary>
            /// Guards against asking the provider more than once to load the same bundle ball.
            /// </summary>
            bool m_init = false;

            public BundleBallLoadOperation(string bundleBall, Action action = null)
            {
                m_BundleBall = bundleBall;
                m_Action = action;
            }

            public override bool Update()
            {
                // With a callback, the first Update that finds the ball available runs it and
                // returns false, so Update removes this operation.
                bool done = IsDone;
                if (done && (m_Action != null))
                {
                    m_Action();
                    return false;
                }

                if (!m_init)
                {
                    Instance.resourceProvider.LoadBundleBall(m_BundleBall);
                    m_init = true;
                }

                return true;
            }

            public override bool IsDone
            {
                get
                {
                    return Instance.IsBundleBallAvailable(m_BundleBall);
                }
            }
        }


	}
}
