/*
 * Abstract base for battle loading-screen windows; each subclass decides how to display the
 * ILoadBattleInfo it is given.
 */
using UISystem;
using Client.Battle;
using static UISystem.Constants;

namespace Client.UI
{
	public abstract class GUIBattleLoadingScreenController : BaseWindowController
	{
		public abstract void UpdateLoadBattleInfo(ILoadBattleInfo info);
		
		public GUIBattleLoadingScreenController(UIData data, WindowType type) : base(data, type)
		{
		}
	}
}
