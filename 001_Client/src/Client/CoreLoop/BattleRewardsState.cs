/*
 * Loads the BattleRewards scene on enter. Once the scene reports loaded, shows a rewards window
 * built from hero descriptions and the rewards response stored on the core loop. Proceeding from
 * the window returns to the main menu. Exit unhooks the level event and clears the controller and
 * the stored response.
 */
using Client.Battle;
using Client.CoreLoop;
using Shared;
using Shared.Meta;
using Network.Client;
using Client.UI;
using I2.Loc;

namespace Client.CoreLoop
{
	public class BattleRewardsState: BaseState<CoreLoopStateMachine, CoreLoopState>
	{
		GUIBattleRewardsController battleRewardsController;
		public BattleRewardsState(CoreLoopStateMachine context)
			:base(context)
		{
		}
		
		public override void Enter()
		{
			CoreLoopStateMachine context = StateMachine as CoreLoopStateMachine;
			// The handler is attached before the load so the BattleRewards load notification
			// reaches it.
			context.OnLevelWasLoadedEvent += OnLevelWasLoaded;
			ResourceSystem.Instance.LoadLevel("BattleRewards");
		}
		
		void OnLevelWasLoaded(string levelName)
		{
			// Exact name comparison: a notification for any other scene is only logged, and no
			// window is shown.
			if(levelName == "BattleRewards")
			{
				Shared.Battle.Common.Descriptions descriptions = ResourceSystem.LoadUnitsDescriptions("Assets/LogicResources/Runtime/Logic/Blobs/Descriptions/Units/HeroDescriptions.bytes");
				battleRewardsController = new GUIBattleRewardsController(descriptions);
				battleRewardsController.OnProceed = onProceed;
				// Reads the response left on the shared core loop; if none was stored, the window
				// receives null.
				battleRewardsController.RewardsResponse = _context.lastBattleRewardsResponse;
				UISystem.WindowsPool.Instance.ShowWindow(battleRewardsController);
			}
			else
			{
				Log.e("BattleRewardsState should not receive this callback under any circumstances");
			}
		}
		
		public override void Exit()
		{
			CoreLoopStateMachine context = StateMachine as CoreLoopStateMachine;
			context.OnLevelWasLoadedEvent -= OnLevelWasLoaded;
			
			if (battleRewardsController != null)
				battleRewardsController.OnProceed = null;
			battleRewardsController = null;
			// Clearing the shared response keeps a later visit from showing stale rewards.
			_context.lastBattleRewardsResponse = null;
		}
		
		private void showError(string title, string message)
		{
			Log.e(message);
			GUIAlertController gui = GUIAlertController.CreateErrorAlert(title, message, ScriptLocalization.common.ok_button_text);
			UISystem.WindowsPool.Instance.ShowWindow(gui, UISystem.Constants.WindowsPriority.Blocker);
		}
		
		private void onProceed()
		{
			_context.SwitchToMainMenu();			
		}
	}
}
