/*
 * Starts the game's top-level state machine before the first scene loads and forwards Unity's
 * frame and lifecycle callbacks into it. If the active scene's path starts with "Assets/Scenes",
 * it creates a persistent object hosting this component, registers the core-loop states and starts
 * at LoadExternalConfig. For any other scene it only brings up the resource system, bundles and
 * sound banks, with no core loop. On each frame, Update advances the state machine and then
 * processes the scheduled task queue, which is handed to the same machine.
 */
using Services.Statistic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Client.CoreLoop
{
  public class MonoCoreLoop : MonoBehaviour
  {
    private CoreLoopStateMachine _coreLoopSM;
    /// <summary>
    /// Created with the component, given to the state machine in Init, and processed against that
    /// machine on each frame.
    /// </summary>
    private SheduledTaskQueue taskQueue = new SheduledTaskQueue();

    /// <summary>
    /// Static, so Unity calls it without an instance when the game starts.
    /// </summary>
    [RuntimeInitializeOnLoadMethod( RuntimeInitializeLoadType.BeforeSceneLoad )]
    static void Create()
    {
      if (SceneManager.GetActiveScene().path.StartsWith("Assets/Scenes"))
      {
        GameObject gameObject = new GameObject();
        MonoCoreLoop monocoreLoop = gameObject.AddComponent<MonoCoreLoop>();
        gameObject.name = typeof(MonoCoreLoop).ToString();
        Log.d("Main Core Loop was created");
        // Init runs right after AddComponent, before any Update, because every callback below
        // dereferences _coreLoopSM.
        monocoreLoop.Init();
      }
      else
      {
        // do not start core loop for non game scene
        // for example upload assetbundle scene
        Log.d("non game scene");
        GameConfig instance = GameConfig.GetInstance();
        // Resources are set up with a dummy statistics stub, and no core-loop state runs in this
        // branch.
        ResourceSystem.Initialize(null, new DummyStatisticStub());
        ResourceSystem.Instance.LoadAllBundles(null);
        ResourceSystem.Instance.Update();
        ResourceSystem.Instance.InitSound();
        ResourceSystem.Instance.LoadMainSoundBanks();
        ResourceSystem.Instance.LoadPVEAdditionalSoundBanks();
      }
    }

    private void Init()
    {
      // Keeps the loop and its state alive across scene loads.
      DontDestroyOnLoad(this);
      _coreLoopSM = new CoreLoopStateMachine(taskQueue);
      _coreLoopSM.LogEnabled = true;
      _coreLoopSM.OnInitializationEnded += OnInit;

      _coreLoopSM.AddState(CoreLoopState.LoadExternalConfig, new LoadExternalConfig(_coreLoopSM));
      _coreLoopSM.AddState(CoreLoopState.Init, new InitState(_coreLoopSM));
      _coreLoopSM.AddState(CoreLoopState.Loading, new LoadingState(_coreLoopSM));
      _coreLoopSM.AddState(CoreLoopState.MainMenu, new MainMenuState(_coreLoopSM));
      _coreLoopSM.AddState(CoreLoopState.Lobby, new LobbyState(_coreLoopSM));
      _coreLoopSM.AddState(CoreLoopState.SyncLobby, new SyncLobbyState(_coreLoopSM));
      _coreLoopSM.AddState(CoreLoopState.BattleLoading, new BattleLoadingState(_coreLoopSM));
      _coreLoopSM.AddState(CoreLoopState.Battle, new BattleState(_coreLoopSM));
      _coreLoopSM.AddState(CoreLoopState.Polygon, new PolygonState(_coreLoopSM));
      _coreLoopSM.AddState(CoreLoopState.Authorization, new AuthorizationState(_coreLoopSM));
      _coreLoopSM.AddState(CoreLoopState.MetaServerConnect, new MetaServerConnectionState(_coreLoopSM));
      _coreLoopSM.AddState(CoreLoopState.BattleRewards, new BattleRewardsState(_coreLoopSM));
      _coreLoopSM.AddState(CoreLoopState.PVEMenuState, new PVEMenuState(_coreLoopSM));
      _coreLoopSM.AddState(CoreLoopState.ApplicationQuit, new ApplicationQuitState(_coreLoopSM));
      // All states are added before the start state is chosen.
      _coreLoopSM.SetStartState(CoreLoopState.LoadExternalConfig);
    }

    private void OnInit()
    {

    }

    private void OnApplicationPause(bool value)
    {
      _coreLoopSM.OnApplicationPause(value);
    }

    private void OnApplicationQuit()
    {
      _coreLoopSM.OnApplicationQuit();
    }

    private void OnLevelWasLoaded(int level)
    {
      _coreLoopSM.OnLevelWasLoaded(SceneManager.GetActiveScene().name);
    }

    private void FixedUpdate()
    {
      _coreLoopSM.FixedUpdate(Time.fixedDeltaTime);
    }

    private void Update()
    {
	    // Editor-only hotkey: holding left Ctrl and releasing R reloads the data blobs.
	    if ( Application.isEditor && Input.GetKey( KeyCode.LeftControl ) && Input.GetKeyUp( KeyCode.R ) )
	    {
		    ResourceSystem.ReloadBlobs();
		    Log.i( "Data reloaded" );
	    }
      // Tasks are processed only after the state machine has updated for this frame.
      _coreLoopSM.Update(Time.deltaTime);
      ProcessTasks();
    }

    /// <summary>
    /// Public, so the queue can also be processed outside Update.
    /// </summary>
    public void ProcessTasks()
    {
      taskQueue.Process( _coreLoopSM );
    }
  }
}
