/*
 * Shows exactly one of six child images for an ability button's state and hides the rest. Init
 * builds the state-to-image table, hides every assigned image and then shows the one for the given
 * state. SetSprite swaps the shown image afterwards. Init must run first, because SetSprite reads
 * the table that Init creates.
 */
using System.Collections.Generic;
using static MobaUI.AbilityButton;
using UnityEngine;
using UnityEngine.UI;

public class AbilityButtonSpriteController : MonoBehaviour
{
	[SerializeField]
	private Image _normalSprite;

	[SerializeField]
	private Image _pressedSprite;

	[SerializeField]
	private Image _disabledSprite;

	[SerializeField]
	private Image _cooldownSprite;

	[SerializeField]
	private Image _canCancelSprite;

	[SerializeField]
	private Image _underStatusSprite;

	private Dictionary<AbilityButtonStates, Image> _imagesMap;

	private Image _currentSprite;

	public void Init(AbilityButtonStates state)
	{
		_imagesMap = new Dictionary<AbilityButtonStates, Image>
		{
			{
				AbilityButtonStates.Idle,
				_normalSprite
			},
			{
				AbilityButtonStates.Pressed,
				_pressedSprite
			},
			{
				AbilityButtonStates.Disable,
				_disabledSprite
			},
			{
				AbilityButtonStates.CoolDown,
				_cooldownSprite
			},
			{
				AbilityButtonStates.CanCancel,
				_canCancelSprite
			},
			{
				AbilityButtonStates.UnderStatus,
				_underStatusSprite
			}
		};
		// Hiding every image first means only the image that SetSprite turns on is visible.
		foreach (KeyValuePair<AbilityButtonStates, Image> imagePair in _imagesMap)
		{
			if (imagePair.Value != null)
			{
				imagePair.Value.gameObject.SetActive(false);
			}
		}
		SetSprite(state);
	}

	public void SetSprite(AbilityButtonStates state)
	{
		// A state whose image is unassigned hides the previous image and shows nothing, and a
		// state missing from the table throws KeyNotFoundException.
		if (_currentSprite != null)
		{
			_currentSprite.gameObject.SetActive(false);
		}
		_currentSprite = _imagesMap[state];
		if (_currentSprite != null)
		{
			_currentSprite.gameObject.SetActive(true);
		}
	}
}
