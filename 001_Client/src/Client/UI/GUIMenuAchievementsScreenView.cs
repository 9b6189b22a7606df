/*
 * Plain view for the achievements screen, adding nothing to View.
 */
using UnityEngine;

namespace Client.UI
{
	public class GUIMenuAchievementsScreenView : UISystem.View 
	{
		public GUIMenuAchievementsScreenView()
		{

		}	
	}
}
