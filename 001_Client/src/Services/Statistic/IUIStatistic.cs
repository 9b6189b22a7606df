/*
 * Window show and hide events by WindowType, and daily event begin and end calls by tag.
 */
using static UISystem.Constants;

namespace Services.Statistic
{
	public interface IUIStatistic
	{
		void ShowWindow(WindowType windowType, string extraData);
		void HideWindow(WindowType windowType);
		void BeginDailyEvent(string tag);
		void EndDailyEvent(string tag, bool status);
	}
}
