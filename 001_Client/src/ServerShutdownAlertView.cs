/*
 * Server shutdown popup view with a countdown in hours and minutes, whose divider blinks once a
 * second while enabled, plus a push notification toggle or a status text. The toggle listener is
 * added once in Awake and raises OnPushNotificationToggleClicked only when the toggle is switched
 * on. The blink coroutine starts in OnEnable and is stopped in OnDisable, so each activation runs
 * a single blink loop.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Services.PushNotifications;
using I2.Loc;

public class ServerShutdownAlertView : UISystem.View
{
	public System.Action OnPushNotificationToggleClicked;
	[SerializeField] private TextMeshProUGUI hoursLabel;
	[SerializeField] private TextMeshProUGUI minutesLabel;
	[SerializeField] private TextMeshProUGUI dividerLabel;
	[SerializeField] private TextMeshProUGUI statusLabel;

	[SerializeField] private Toggle pushNotificationsToggle;

	/// <summary>
	/// Starting at -1 makes the first SetTime call always write the labels, since the controller
	/// never passes negative values.
	/// </summary>
	private int _hours = -1;
	private int _minutes = -1;

	void Awake()
	{
		this.pushNotificationsToggle.onValueChanged.AddListener(this.onToggleValueChanged);
	}

	void OnEnable()
	{
		StartCoroutine(this.animateDivider());
	}

	void OnDisable()
	{
		this.StopAllCoroutines();
	}

	public void SetTime(int hours, int minutes)
	{
		if (hours != this._hours || this._minutes != minutes)
		{
			this._hours = hours;
			this._minutes = minutes;

			// D2 pads to two digits, so 5 shows as 05, while 120 hours still prints all three
			// digits.
			hoursLabel.text = hours.ToString("D2");
			minutesLabel.text = minutes.ToString("D2");
		}
	}

	public void SetPushNotificationsState(NotificationsSettingsState state)
	{
		switch (state)
		{
		case NotificationsSettingsState.NotRequested:
			this.pushNotificationsToggle.gameObject.SetActive(true);
			this.statusLabel.gameObject.SetActive(false);
			this.pushNotificationsToggle.interactable = true;
			// Setting isOn to false can raise onValueChanged with false, which
			// onToggleValueChanged ignores.
			this.pushNotificationsToggle.isOn = false;
			break;
		case NotificationsSettingsState.Enabled:
			this.pushNotificationsToggle.gameObject.SetActive(false);
			this.statusLabel.gameObject.SetActive(true);
			this.statusLabel.text = ScriptLocalization.authorization_server_shutdown.notifications_enabled;
			break;
		case NotificationsSettingsState.Disabled:
			this.pushNotificationsToggle.gameObject.SetActive(false);
			this.statusLabel.text = ScriptLocalization.authorization_server_shutdown.notifications_disabled;
			this.statusLabel.gameObject.SetActive(true);
			break;
		}
	}

	void onToggleValueChanged(bool toggleValue)
	{
		if (toggleValue && this.OnPushNotificationToggleClicked != null)
		{
			this.OnPushNotificationToggleClicked();
		}
	}

	private IEnumerator animateDivider()
	{
		while (true)
		{
			yield return new WaitForSeconds(1.0f);
			this.dividerLabel.gameObject.SetActive(!this.dividerLabel.gameObject.activeSelf);
		}
	}
}
