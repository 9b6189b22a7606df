/*
 * A joystick skill button that reports presses to its mediator and shows disabled and cooldown
 * states on an optional text label and Button. SetCoolDown starts a countdown in seconds. Update
 * decreases it each frame, shows the remaining value, and calls Enable when it reaches zero.
 * Disable shows a message instead. Presses are reported only while the button is neither disabled
 * nor cooling down.
 */
using Client;
using Client.Battle;
using MobaUI;
using static Shared.Battle.Common;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Control
{
	public class JoystickButton : MonoBehaviour, IJoystickButton, IPointerDownHandler, IEventSystemHandler, IPointerUpHandler
	{
		[SerializeField]
		protected Text _timeText;

		[SerializeField]
		protected Button _button;

		[SerializeField]
		protected Image _icon;

		/// <summary>
		/// -1 never equals a ushort id, so the first ChangeIcon call always loads an icon.
		/// </summary>
		protected int _iconId = -1;

		protected bool _isDisabled;

		protected bool _isCoolDown;

		protected IJoystickButtonsMediator _mediator;

		protected float _coolDownReadinness;

		protected float _coolDownTime;

		protected GameObject clickFx;

		public JoystickButtonType JoystickButtonType { get; private set; }

		public bool IsPressed { get; protected set; }

		public void ChangeIcon(ushort iconId)
		{
			if (_iconId != iconId)
			{
				string guiResource = ResourcesHelper.GetGuiResource(iconId);
				if (!string.IsNullOrEmpty(guiResource))
				{
					Sprite sprite = ResourceSystem.Instance.LoadAsset<Sprite>(guiResource);
					_icon.sprite = sprite;
				}
				else
				{
					Log.e("Empty path to icon");
				}
				// The id is stored even when its path is empty, so repeating the same id neither
				// reloads nor logs again.
				_iconId = iconId;
			}
		}

		public virtual void Init(IJoystickButtonsMediator mediator, JoystickButtonType buttonType, GameObject clickFx)
		{
			this.clickFx = clickFx;
			JoystickButtonType = buttonType;
			_mediator = mediator;
			if (_timeText != null)
			{
				_timeText.gameObject.SetActive(false);
			}
		}

		public virtual float GetButtonDirection()
		{
			return 0f;
		}

		public Geom2d.Vector GetButtonPosition()
		{
			return Geom2d.Vector.Zero;
		}

		public void Enable()
		{
			_isDisabled = false;
			_isCoolDown = false;
			if (_timeText != null)
			{
				_timeText.gameObject.SetActive(false);
			}
			if (_button != null)
			{
				_button.interactable = true;
			}
		}

		public void Disable(string message)
		{
			_isDisabled = true;
			if (_button != null)
			{
				_button.interactable = false;
			}
			if (_timeText != null)
			{
				_timeText.gameObject.SetActive(true);
				_timeText.text = message;
			}
		}

		public virtual void SetCoolDown(float readinness, float coolDownTime)
		{
			// The readiness value is the countdown that Update decreases. The cooldown time is
			// stored but not read in this class.
			_coolDownReadinness = readinness;
			_coolDownTime = coolDownTime;
			_isCoolDown = true;
			if (_timeText != null)
			{
				_timeText.gameObject.SetActive(true);
			}
			if (_button != null)
			{
				_button.interactable = false;
			}
		}

		public void SetUnderStatus()
		{
		}

		public void ResetUnderStatus()
		{
		}

		private void Update()
		{
			if (_isCoolDown)
			{
				_coolDownReadinness -= Time.deltaTime;
				// Example: readiness 1.5 with frames of 0.5 shows 1 and then 0.5, and reaching 0
				// calls Enable.
				if (_coolDownReadinness <= 0f)
				{
					Enable();
				}
				else if (_timeText != null)
				{
					_timeText.text = _coolDownReadinness.ToString();
				}
			}
		}

		public virtual void OnPointerDown(PointerEventData eventData)
		{
			if (!_isDisabled && !_isCoolDown)
			{
				_mediator.ButtonUsed(this, JoystickButtonEventArgs.EventType.ShortTap);
				IsPressed = true;
			}
		}

		public virtual void OnPointerUp(PointerEventData eventData)
		{
			// A button pressed before a cooldown began still reports its release. Both press and
			// release report ShortTap.
			if (!_isDisabled && (!_isCoolDown || IsPressed))
			{
				_mediator.ButtonUsed(this, JoystickButtonEventArgs.EventType.ShortTap);
				IsPressed = false;
			}
		}

		public void AfterCast()
		{
		}

		public void Clear()
		{
		}

		public void EndBattle()
		{
		}

		public bool IsClicked { get; set; }
	}
}
