/*
 * Shows an ability's icon, header and description, and raises ClickClose when the fullscreen close
 * button is clicked.
 */
using System;
using Client;
using TMPro;
using UISystem;
using UnityEngine;
using UnityEngine.UI;

public class GUIPopupAbilityView : View
{
	/// <summary>
	/// Starts as an empty delegate, so HandleCloseClick can invoke it with no subscribers.
	/// </summary>
	public Action ClickClose = delegate { };

	[SerializeField] Image _icon;
	[SerializeField] TextMeshProUGUI _header;
	[SerializeField] TextMeshProUGUI _overview;
	[SerializeField] UIButtonView _closeButtonFullscreen = null;

	string _iconPath;

	public override void Show(int priority)
	{
		base.Show(priority);
		// Removing first keeps a single handler if Show runs twice.
		_closeButtonFullscreen.Command.Clicked -= HandleCloseClick;
		_closeButtonFullscreen.Command.Clicked += HandleCloseClick;
	}

	public override void Hide()
	{
		_closeButtonFullscreen.Command.Clicked -= HandleCloseClick;
		base.Hide();
	}

	public void SetupData(string iconPath, string header, string overview)
	{
		// The sprite is loaded only when the path differs from the last one loaded.
		if(_iconPath != iconPath)
		{
			_icon.sprite = ResourceSystem.Instance.LoadAsset<Sprite>(iconPath);
			_iconPath = iconPath;
		}
		if(_header.text != header)
		{
			_header.text = header;
		}
		if(_overview.text != overview)
		{
			_overview.text = overview;
		}
	}

	private void HandleCloseClick(View button)
	{
		ClickClose();
	}
}
