/*
 * The controller for the PVE loading screen. Each battle-load update only forwards its progress
 * value to the view.
 */
using Client.Battle;
using Client.UI;
using UISystem;

/// <summary>
/// GUI pre battle screen controller.
/// </summary>
public class GUIBattleLoadingPVEScreenController : GUIBattleLoadingScreenController
{
	public GUIBattleLoadingPVEScreenController(UIData data) : 
	base(data, global::UISystem.Constants.WindowType.GUI_3_5_1_loading_pve_screen){
	}

	#region implemented abstract members of BaseWindowController
	public override void UpdateLoadBattleInfo(ILoadBattleInfo info)
	{
		// The view is cast to the PVE view type, not the shared loading screen view.
		var view = View as GUIBattleLoadingPVEScreenView;
		 
		view.SetProgress(info.Progress);
	   
	}
   

	#endregion
}
