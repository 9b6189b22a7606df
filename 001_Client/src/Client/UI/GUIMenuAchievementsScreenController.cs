/*
 * Registers the achievements screen as a window without data and gives the window system its
 * prefab path.
 */
using UnityEngine;

namespace Client.UI
{
	public class GUIMenuAchievementsScreenController : UISystem.BaseWindowController 
	{
		public GUIMenuAchievementsScreenController() : base(null, UISystem.Constants.WindowType.GUI_achievements_screen)
		{
			
		}

		public override string GetPathToView() 
		{
			return "Assets/Prefabs/Screens/Achievements/GUI_achievements_screen.prefab";
		}
	}
}
