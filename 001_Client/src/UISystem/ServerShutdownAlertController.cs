/*
 * Controller for the server shutdown popup; it counts down to turnOnDate, held in UTC, and shows
 * the remaining hours and minutes on ServerShutdownAlertView. On show it updates the time at once,
 * wires the view's toggle callback to OnShouldRequestPushNotifications and applies the stored
 * notification state. It also registers checkAndUpdateTime with the Director's scheduler, passing
 * 30.0f. On hide it unregisters the check and clears OnShouldRefresh, so a caller must set it
 * again before the next show. Once the date has passed, each check raises OnShouldRefresh instead
 * of updating the view.
 */
using System;
using UnityEngine;
using Services.PushNotifications;

namespace UISystem
{
	public class ServerShutdownAlertController : BaseWindowController
	{
		public Action OnShouldRefresh;
		public Action OnShouldRequestPushNotifications;

		private DateTime turnOnDate;
		private NotificationsSettingsState notificationsState;

		public ServerShutdownAlertController(DateTime turnOnDate, NotificationsSettingsState state) : base(null, Constants.WindowType.ServerShutdownAlert)
		{
			this.turnOnDate = turnOnDate.ToUniversalTime();
			this.notificationsState = state;
		}

		public override string GetPathToView()
		{
			return "Assets/_DATA/GUI/windows/1_3_auth_screen/ServerShutdownPopup.prefab";
		}

		public NotificationsSettingsState PushNotificationsState
		{
			set
			{
				var view = View as ServerShutdownAlertView;
				view.SetPushNotificationsState(value);
			}
		}

		public override void OnWindowWillShow()
		{
			checkAndUpdateTime();
			var view = View as ServerShutdownAlertView;
			view.OnPushNotificationToggleClicked = this.onPushNotificationToggleClicked;

			view.SetPushNotificationsState(notificationsState);

			if (Director.Exists)
			{
				Director.Instance.Scheduler.ScheduleUpdate(this.checkAndUpdateTime, 30.0f);
			}
		}

		private void onPushNotificationToggleClicked()
		{
			ServerShutdownAlertView view = View as ServerShutdownAlertView;

			if (this.OnShouldRequestPushNotifications != null)
			{
				this.OnShouldRequestPushNotifications();
			}
		}

		public override void OnWindowWillHide()
		{
			if (Director.Exists)
			{
				Director.Instance.Scheduler.Unschedule(checkAndUpdateTime, false);
			}

			OnShouldRefresh = null;
		}

		private void checkAndUpdateTime()
		{
			DateTime now = DateTime.UtcNow;
			if (this.turnOnDate > now)
			{
				TimeSpan time = this.turnOnDate - now;
				ServerShutdownAlertView view  = View as ServerShutdownAlertView;
				if (view != null)
				{
					// TotalHours is truncated to whole hours, so a countdown of a day or more keeps
					// its days as hours.
					int hours = (int)time.TotalHours;
					// Minutes round up. With 1 h 59 min 30 s left this gives 1 and 60, which the
					// next step turns into 2 and 0, shown as 02:00. With 10 s left the view shows
					// 00:01.
					int minutes = Mathf.CeilToInt((float)(time.TotalMinutes - hours * 60));
					if (minutes == 60)
					{
						minutes = 0;
						hours++;
					}
					view.SetTime(hours, minutes);
				}
			}
			else
			{
				if (this.OnShouldRefresh != null)
				{
					this.OnShouldRefresh();
				}
			}
		}
	}
}
