// Stand-in for the Unity engine (not rebuilt): the UI's controls. A click sent to a Button (through
// IPointerClickHandler) calls onClick; setting a Toggle's isOn, a Slider's or Scrollbar's value, a
// Dropdown's value or an InputField's text calls their onValueChanged, as the engine does. A Toggle in a
// ToggleGroup turns the group's others off. A pointer down and a drag on a Slider set its value at the
// pointer's place along its rect.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public partial class Selectable : UIBehaviour
	{
		[SerializeField]
		bool m_Interactable = true;

		public bool interactable
		{
			get { return m_Interactable; }
			set { m_Interactable = value; }
		}

		public virtual bool IsInteractable()
		{
			if (!m_Interactable)
				return false;
			for (Transform t = transform; t != null; t = t.parent)
				foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
				{
					if (g.enabled && !g.interactable)
						return false;
					if (g.ignoreParentGroups)
						return true;
				}
			return true;
		}

		public virtual void Select()
		{
			EventSystem.current?.SetSelectedGameObject(gameObject);
		}
	}

	public partial class Button : Selectable, IPointerClickHandler
	{
		[Serializable]
		public class ButtonClickedEvent : UnityEvent
		{
		}

		ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

		public ButtonClickedEvent onClick
		{
			get { return m_OnClick; }
			set { m_OnClick = value; }
		}

		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable())
				m_OnClick.Invoke();
		}
	}

	public partial class Toggle : Selectable, IPointerClickHandler
	{
		[Serializable]
		public class ToggleEvent : UnityEvent<bool>
		{
		}

		public ToggleEvent onValueChanged = new ToggleEvent();

		[SerializeField]
		bool m_IsOn;
		[SerializeField]
		ToggleGroup m_Group;

		public ToggleGroup group
		{
			get { return m_Group; }
			set
			{
				if (m_Group != null)
					m_Group.UnregisterToggle(this);
				m_Group = value;
				if (m_Group != null && isActiveAndEnabled)
				{
					m_Group.RegisterToggle(this);
					if (m_IsOn)
						m_Group.NotifyToggleOn(this);
				}
			}
		}

		public bool isOn
		{
			get { return m_IsOn; }
			set { Set(value, true); }
		}

		internal void Set(bool value, bool groupCheck)
		{
			if (m_IsOn == value)
				return;
			bool inGroup = m_Group != null && m_Group.isActiveAndEnabled;
			if (groupCheck && !value && inGroup && !m_Group.allowSwitchOff && !m_Group.AnyOtherTogglesOn(this))
				return;
			m_IsOn = value;
			if (m_IsOn && inGroup)
				m_Group.NotifyToggleOn(this);
			onValueChanged.Invoke(m_IsOn);
		}

		/// <summary>
		/// Only registers with the group; Unity's Toggle also turns the group's other toggles off
		/// here when this one is on.
		/// </summary>
		protected virtual void OnEnable()
		{
			if (m_Group != null)
				m_Group.RegisterToggle(this);
		}

		protected virtual void OnDisable()
		{
			if (m_Group != null)
				m_Group.UnregisterToggle(this);
		}

		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable())
				isOn = !isOn;
		}
	}

	public partial class ToggleGroup : UIBehaviour
	{
		readonly List<Toggle> m_Toggles = new List<Toggle>();

		[SerializeField]
		bool m_AllowSwitchOff;

		public bool allowSwitchOff
		{
			get { return m_AllowSwitchOff; }
			set { m_AllowSwitchOff = value; }
		}

		public void RegisterToggle(Toggle toggle)
		{
			if (!m_Toggles.Contains(toggle))
				m_Toggles.Add(toggle);
		}

		public void UnregisterToggle(Toggle toggle)
		{
			m_Toggles.Remove(toggle);
		}

		internal void NotifyToggleOn(Toggle toggle)
		{
			foreach (Toggle other in m_Toggles.ToArray())
				if (other != toggle)
					other.Set(false, false);
		}

		internal bool AnyOtherTogglesOn(Toggle toggle)
		{
			return m_Toggles.Any(t => t != toggle && t.isOn);
		}

		public IEnumerable<Toggle> ActiveToggles()
		{
			return m_Toggles.Where(t => t.isOn);
		}
	}

	public partial class Slider : Selectable, IPointerDownHandler, IDragHandler
	{
		[Serializable]
		public class SliderEvent : UnityEvent<float>
		{
		}

		public enum Direction
		{
			LeftToRight,
			RightToLeft,
			BottomToTop,
			TopToBottom
		}

		public SliderEvent onValueChanged = new SliderEvent();

		[SerializeField]
		Direction m_Direction;

		[SerializeField]
		float m_MinValue;
		[SerializeField]
		float m_MaxValue = 1f;
		[SerializeField]
		float m_Value;

		public float minValue
		{
			get { return m_MinValue; }
			set
			{
				m_MinValue = value;
				this.value = m_Value;
			}
		}

		public float maxValue
		{
			get { return m_MaxValue; }
			set
			{
				m_MaxValue = value;
				this.value = m_Value;
			}
		}

		public float value
		{
			get { return m_Value; }
			set
			{
				float v = Mathf.Clamp(value, m_MinValue, m_MaxValue);
				if (m_Value == v)
					return;
				m_Value = v;
				onValueChanged.Invoke(v);
			}
		}

		public Direction direction
		{
			get { return m_Direction; }
			set { m_Direction = value; }
		}

		public virtual void OnPointerDown(PointerEventData eventData)
		{
			UpdateDrag(eventData);
		}

		public virtual void OnDrag(PointerEventData eventData)
		{
			UpdateDrag(eventData);
		}

		/// <summary>The value at the pointer's place along the slider's rect, from min at its start to max at its end on its direction.</summary>
		void UpdateDrag(PointerEventData eventData)
		{
			// Measures along the slider's own rect; Unity measures along its handle's container
			// (or fill's) rect and keeps the offset of a press on the handle.
			RectTransform rect = transform as RectTransform;
			Vector2 local;
			if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable() || rect == null
				|| !RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, eventData.position, eventData.pressEventCamera, out local))
				return;
			bool horizontal = m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft;
			float size = horizontal ? rect.rect.width : rect.rect.height;
			if (size <= 0f)
				return;
			float t = Mathf.Clamp01((horizontal ? local.x - rect.rect.x : local.y - rect.rect.y) / size);
			value = Mathf.Lerp(m_MinValue, m_MaxValue, m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom ? 1f - t : t);
		}
	}

	public partial class Scrollbar : Selectable
	{
		[Serializable]
		public class ScrollEvent : UnityEvent<float>
		{
		}

		public ScrollEvent onValueChanged = new ScrollEvent();

		[SerializeField]
		float m_Value;
		[SerializeField]
		float m_Size = 0.2f;

		public float size
		{
			get { return m_Size; }
			set { m_Size = Mathf.Clamp01(value); }
		}

		public float value
		{
			get { return m_Value; }
			set
			{
				float v = Mathf.Clamp01(value);
				if (m_Value == v)
					return;
				m_Value = v;
				onValueChanged.Invoke(v);
			}
		}
	}

	public partial class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
	{
		[Serializable]
		public class ScrollRectEvent : UnityEvent<Vector2>
		{
		}

		public ScrollRectEvent onValueChanged = new ScrollRectEvent();

		[SerializeField]
		RectTransform m_Content;
		[SerializeField]
		RectTransform m_Viewport;
		[SerializeField]
		bool m_Horizontal = true;
		[SerializeField]
		bool m_Vertical = true;

		public RectTransform content
		{
			get { return m_Content; }
			set { m_Content = value; }
		}

		public RectTransform viewport
		{
			get { return m_Viewport; }
			set { m_Viewport = value; }
		}

		public bool horizontal
		{
			get { return m_Horizontal; }
			set { m_Horizontal = value; }
		}

		public bool vertical
		{
			get { return m_Vertical; }
			set { m_Vertical = value; }
		}

		public virtual void OnBeginDrag(PointerEventData eventData)
		{
		}

		/// <summary>Moves the content with the pointer along the axes the rect scrolls on.</summary>
		public virtual void OnDrag(PointerEventData eventData)
		{
			if (m_Content == null || eventData.button != PointerEventData.InputButton.Left || !IsActive())
				return;
			Vector2 delta = new Vector2(m_Horizontal ? eventData.delta.x : 0f, m_Vertical ? eventData.delta.y : 0f);
			if (delta == Vector2.zero)
				return;
			// Moves by the raw screen delta with no bounds or elasticity and sends
			// anchoredPosition; Unity works in the viewport's space, clamps by its movement type
			// and sends normalizedPosition.
			m_Content.anchoredPosition += delta;
			onValueChanged.Invoke(m_Content.anchoredPosition);
		}

		public virtual void OnEndDrag(PointerEventData eventData)
		{
		}
	}

	public partial class Dropdown : Selectable, IPointerClickHandler
	{
		[Serializable]
		public class DropdownEvent : UnityEvent<int>
		{
		}

		[Serializable]
		public class OptionData
		{
			[SerializeField]
			string m_Text;

			public OptionData(string text)
			{
				m_Text = text;
			}

			public string text
			{
				get { return m_Text; }
				set { m_Text = value; }
			}
		}

		public DropdownEvent onValueChanged = new DropdownEvent();

		[SerializeField]
		Text m_CaptionText;
		[SerializeField]
		Text m_ItemText;
		[SerializeField]
		List<OptionData> m_Options = new List<OptionData>();
		[SerializeField]
		int m_Value;

		public Text captionText
		{
			get { return m_CaptionText; }
			set { m_CaptionText = value; }
		}

		public Text itemText
		{
			get { return m_ItemText; }
			set { m_ItemText = value; }
		}

		public List<OptionData> options
		{
			get { return m_Options; }
			set
			{
				m_Options = value;
				RefreshShownValue();
			}
		}

		public int value
		{
			get { return m_Value; }
			set
			{
				int v = m_Options.Count == 0 ? 0 : Mathf.Clamp(value, 0, m_Options.Count - 1);
				if (m_Value == v)
					return;
				m_Value = v;
				RefreshShownValue();
				onValueChanged.Invoke(v);
			}
		}

		public void RefreshShownValue()
		{
			if (m_CaptionText != null)
				m_CaptionText.text = m_Value < m_Options.Count ? m_Options[m_Value].text ?? "" : "";
		}

		GameObject m_List;

		/// <summary>A click opens the list of options under the dropdown: an item each, a toggle showing its text, the current one on.</summary>
		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable() || m_List != null)
				return;
			// Builds bare items that hold a Text and a Toggle; Unity clones the dropdown's
			// template and adds a blocker that hides the list on a click outside it.
			m_List = new GameObject("DropdownList", typeof(RectTransform));
			m_List.transform.SetParent(transform, false);
			for (int i = 0; i < m_Options.Count; i++)
			{
				int index = i;
				GameObject item = new GameObject("Item", typeof(RectTransform));
				item.transform.SetParent(m_List.transform, false);
				item.AddComponent<Text>().text = m_Options[i].text;
				Toggle toggle = item.AddComponent<Toggle>();
				toggle.isOn = i == m_Value;
				// A click on an item picks it and closes the list.
				toggle.onValueChanged.AddListener(on =>
				{
					value = index;
					Hide();
				});
			}
		}

		public void Hide()
		{
			// Destroys the list at once; Unity fades it out and destroys it, with its blocker,
			// after a short delay.
			if (m_List != null)
				Destroy(m_List);
			m_List = null;
		}
	}

	public partial class InputField : Selectable
	{
		[Serializable]
		public class SubmitEvent : UnityEvent<string>
		{
		}

		[Serializable]
		public class OnChangeEvent : UnityEvent<string>
		{
		}

		public delegate char OnValidateInput(string text, int charIndex, char addedChar);

		public OnChangeEvent onValueChanged = new OnChangeEvent();
		public SubmitEvent onEndEdit = new SubmitEvent();
		public OnValidateInput onValidateInput;

		[SerializeField]
		string m_Text = "";

		public string text
		{
			get { return m_Text; }
			set
			{
				string v = value ?? "";
				if (m_Text == v)
					return;
				// Stores the text as given; Unity's InputField passes each character through
				// onValidateInput or its character validation and applies the character limit.
				m_Text = v;
				onValueChanged.Invoke(m_Text);
			}
		}

		public void ActivateInputField()
		{
			// Only selects the object; Unity activates the field on its next update and selects
			// its text.
			Select();
		}
	}
}
