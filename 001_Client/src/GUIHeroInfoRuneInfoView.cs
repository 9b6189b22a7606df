/*
 * Fills a rune detail panel from a RuneInfoViewData and sends its button taps to an
 * IRuneInfoViewDelegate. SetupRuneInfoView stores the delegate, then UpdateRuneInfoData copies the
 * ids, texts, sprite and color, sizes the background through SetupPanelBG, tints the divider
 * through SetupDivider, and picks the cost panel, lock text and action button from the rune state.
 * The top border pieces are laid out again one frame later by the UpdateTopBorders coroutine,
 * which is started from OnEnable and from setup when the view is active. The stored rune and set
 * ids are what the tap handlers pass back.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class GUIHeroInfoRuneInfoView : UISystem.View
{
	#region Const and readonly

	/// <summary>
	/// Base left gap between the top left border and the name label, used by UpdateTopBorders.
	/// </summary>
	private const float topLeftBorderInitialPositionX = 16f;
	private const float topRightBorderInitialPositionX = 16f;
	/// <summary>
	/// Full width of the top right border before the label's half width and offset are subtracted.
	/// </summary>
	private const float topRightBorderInitialWidth = 407.8f;
	/// <summary>
	/// Bottom anchor of the main background when the action button slot is shown below it.
	/// </summary>
	private const float anchorMinYForPanelWithButton = 0.073f;
	/// <summary>
	/// Height the cost panel is raised to when the buy button sits under it.
	/// </summary>
	private const float priceYPosition = 45f;

	#endregion

	#region Editor interface

	[SerializeField]
	private UISystem.UIButtonView _btnHideView;

	[Header("Rune cost panel")]

	[SerializeField]
	private RectTransform _runeCostInfoPanel;

	[SerializeField]
	private TMPro.TextMeshProUGUI _lblRareRuneCost;

	[SerializeField]
	private TMPro.TextMeshProUGUI _lblUncomRuneCost;
	[SerializeField]
	private GameObject _objUncomPrice;

	[SerializeField]
	private GameObject _objRarePrice;

	[Header("Main section")]

	[SerializeField]
	private TMPro.TextMeshProUGUI _lblRuneName;

	[SerializeField]
	private UISystem.UIButtonView _btnRuneAction;

	[SerializeField]
	private TMPro.TextMeshProUGUI _lblRuneAction;

	[SerializeField]
	private TMPro.TextMeshProUGUI _lblRuneDescription;

	[SerializeField]
	private Image _imgRuneImage;

	[SerializeField]
	private Image _imgRuneHighlight;

	[Header("Divider")]

	[SerializeField]
	private Image[] _imgDividers;

	[SerializeField]
	private Image _imgDividerSymbol;

	[SerializeField]
	private Sprite _dividerCheckSymbol;

	[SerializeField]
	private Sprite _dividerLockSymbol;

	[SerializeField]
	private Color _clrDividerLock;

	[SerializeField]
	private Color _clrDividerCheck;

	[SerializeField]
	private TMPro.TextMeshProUGUI _lblLockReason;

	[Header("Background")]

	[SerializeField]
	private Image _imgMainBG;

	[SerializeField]
	private GameObject _objButtonSlotBG;

	[SerializeField]
	private GameObject _objButtonSlotBottomBorders;

	[SerializeField]
	private GameObject _objBottomBorders;

	[SerializeField]
	private Image _imgTopLeftBorder;

	[SerializeField]
	private Image _imgTopRightBorder;

	#endregion

	#region Private variables

	/// <summary>
	/// Delegate that processes the UI element interactions.
	/// </summary>
	private IRuneInfoViewDelegate _delegate;

	/// <summary>
	/// Current rune's identifier.
	/// </summary>
	private short _runeID;

	/// <summary>
	/// Current run's set identifier.
	/// </summary>
	private short _runeSetID;

	#endregion

	#region Public interface

	/// <summary>
	/// Setups the UI according to the given data.
	/// </summary>
	/// <param name="data">Set of data that represents a current rune.</param>
	/// <param name="del">Delegate that processes the UI element interactions.</param>
	public void SetupRuneInfoView(RuneInfoViewData data, IRuneInfoViewDelegate del)
	{
		_delegate = del;
		UpdateRuneInfoData(data);

		// Unity cannot start a coroutine on an inactive object; if the view is inactive, OnEnable
		// starts the layout once it is activated.
		if (isActiveAndEnabled)
		{
			StartCoroutine(UpdateTopBorders());
		}
	}

	/// <summary>
	/// Hides the rune info view.
	/// </summary>
	public override void Hide()
	{
		// Stops any pending UpdateTopBorders so it does not change the layout after the view is
		// hidden.
		StopAllCoroutines();

		base.Hide();
	}

	#endregion

	#region Behaviour

	/// <summary>
	/// Calls from UnityEngine.MonoBehaviour when a script enabled.
	/// </summary>
	private void OnEnable()
	{
		StartCoroutine(UpdateTopBorders());
	}

	/// <summary>
	/// Updates the Top Left and Top Right borders positions and widths.
	/// Must recalculate width and position of both borders because of different rune name length.
	/// </summary>
	/// <returns>A coroutine.</returns>
	private IEnumerator UpdateTopBorders()
	{
		// Waiting until the end of the frame lets the name label's bounds reflect text set earlier
		// in the same frame.
		yield return new WaitForEndOfFrame();

		Bounds bound = _lblRuneName.bounds;
		// Example: a label 200 wide at local x 10 gives delta 100, so the left border's right
		// offset is -(16+100-10) = -106, the right border sits at 16+100+10 = 126 and is
		// 407.8-100-10 = 297.8 wide.
		float delta = bound.size.x / 2f;
		float posX = _lblRuneName.transform.localPosition.x;

		Vector2 temp = _imgTopLeftBorder.rectTransform.offsetMax;
		temp.x = -(topLeftBorderInitialPositionX + delta - posX);
		_imgTopLeftBorder.rectTransform.offsetMax = temp;

		temp = _imgTopRightBorder.rectTransform.anchoredPosition;
		temp.x = topRightBorderInitialPositionX + delta + posX;
		_imgTopRightBorder.rectTransform.anchoredPosition = temp;

		temp = _imgTopRightBorder.rectTransform.sizeDelta;
		temp.x = topRightBorderInitialWidth - delta - posX;
		_imgTopRightBorder.rectTransform.sizeDelta = temp;
	}

	/// <summary> 
	/// Updates the UI panels content according to the rune's state.
	/// </summary>
	private void UpdateRuneInfoData(RuneInfoViewData data)
	{
		_runeID = data.runeID;
		_runeSetID = data.runeSetID;

		_lblRuneName.text = data.runeName;
		_lblRuneDescription.text = data.runeDescription;
		_imgRuneImage.sprite = Client.ResourceSystem.Instance.LoadAsset<Sprite>(data.runeImagePath);
		_imgRuneImage.color = data.runeColor;
		_imgRuneHighlight.color = data.runeColor;

		SetupPanelBG(data.isHeroBought, data.runeState, data.isRuneLocked);

		// The action button starts hidden and disabled, and only the Enabled case and the bought
		// branch of Disabled make it visible again.
		_btnRuneAction.gameObject.SetActive(false);
		_btnRuneAction.Enable = false;

		SetupDivider(data.runeState);

		// clear button listeners first
		_btnRuneAction.Command.Clicked -= OnEquipButtonTap;
		// Both handlers are removed before one is added by state, so repeated setups never stack
		// handlers; removing a handler that is not attached has no effect.
		_btnRuneAction.Command.Clicked -= OnBuyButtonTap;

		_btnHideView.Command.Clicked -= OnHideButtonTap;
		// Removing and then adding keeps exactly one hide handler however often setup runs.
		_btnHideView.Command.Clicked += OnHideButtonTap;

		switch (data.runeState)
		{
			// A locked rune shows its cost at y 0 with the locked text, and has no action button.
			case RuneState.Locked:
				_runeCostInfoPanel.gameObject.SetActive(true);
				Vector2 temp = _runeCostInfoPanel.anchoredPosition;
				temp.y = 0f;
				_runeCostInfoPanel.anchoredPosition = temp;

				_lblLockReason.text = I2.Loc.ScriptLocalization.Get("hero_info_screen/runeset/rune_is_locked");

				SetupPriceLabel(data.prices);

				break;
			case RuneState.Disabled:
				// Disabled has three outcomes: the rune is locked, the hero is bought (buy
				// button), or the hero is not bought.
				if (data.isRuneLocked)
				{
					_runeCostInfoPanel.gameObject.SetActive(true);
					temp = _runeCostInfoPanel.anchoredPosition;
					temp.y = 0f;
					_runeCostInfoPanel.anchoredPosition = temp;

					_lblLockReason.text = I2.Loc.ScriptLocalization.Get("hero_info_screen/runeset/rune_is_locked");

					SetupPriceLabel(data.prices);
				}
				else if (data.isHeroBought)
				{
					_runeCostInfoPanel.gameObject.SetActive(true);
					temp = _runeCostInfoPanel.anchoredPosition;
					temp.y = priceYPosition;
					_runeCostInfoPanel.anchoredPosition = temp;

					_lblRuneAction.text = I2.Loc.ScriptLocalization.Get("hero_info_screen/runeset/buy_rune_action");

					// set possibility to subscribe on this event
					_btnRuneAction.Command.Clicked += OnBuyButtonTap;

					// The buy button is enabled only when there is no unlock condition; otherwise
					// the condition text is shown and the button stays visible but disabled.
					if (string.IsNullOrEmpty(data.runeUnlockCondition))
					{
						_lblLockReason.text = I2.Loc.ScriptLocalization.Get("hero_info_screen/runeset/rune_not_purchase_lock_reason");
						_btnRuneAction.Enable = true;
					}
					else
					{
						_lblLockReason.text = data.runeUnlockCondition;
					}

					SetupPriceLabel(data.prices);

					_btnRuneAction.gameObject.SetActive(true);
				}
				else
				{
					_runeCostInfoPanel.gameObject.SetActive(true);
					temp = _runeCostInfoPanel.anchoredPosition;
					temp.y = 0f;
					_runeCostInfoPanel.anchoredPosition = temp;

					_lblLockReason.text = I2.Loc.ScriptLocalization.Get("hero_info_screen/runeset/hero_not_purchase_lock_reason");

					SetupPriceLabel(data.prices);
				}
				break;
			case RuneState.Enabled:
				_runeCostInfoPanel.gameObject.SetActive(false);

				_lblRuneAction.text = I2.Loc.ScriptLocalization.Get("hero_info_screen/runeset/equip_rune_action");

				_lblLockReason.text = string.Empty;

				// set possibility to subscribe on this event
				_btnRuneAction.Command.Clicked += OnEquipButtonTap;

				_btnRuneAction.Enable = true;
				_btnRuneAction.gameObject.SetActive(true);
				break;
			// An equipped rune hides the cost panel, and the action button stays hidden and
			// disabled from the earlier reset.
			case RuneState.Equiped:
				_runeCostInfoPanel.gameObject.SetActive(false);

				_lblRuneAction.text = I2.Loc.ScriptLocalization.Get("hero_info_screen/runeset/equip_rune_action");

				_lblLockReason.text = string.Empty;
				break;
		}
	}

	/// <summary> 
	/// Setups the UI panels according to the given parameters.
	/// </summary>
	private void SetupPanelBG(bool isHeroBought, RuneState runeState, bool isRuneLocked)
	{
		// The button slot layout is used only for a bought hero whose rune is neither equipped nor
		// locked; every other case uses the plain bottom borders and a full-height background.
		if (isHeroBought && runeState != RuneState.Equiped && !isRuneLocked)
		{
			_objButtonSlotBG.SetActive(true);
			_objButtonSlotBottomBorders.SetActive(true);
			_objBottomBorders.SetActive(false);

			Vector2 tempMin = _imgMainBG.rectTransform.anchorMin;
			tempMin.y = anchorMinYForPanelWithButton;
			_imgMainBG.rectTransform.anchorMin = tempMin;
		}
		else
		{
			_objButtonSlotBG.SetActive(false);
			_objButtonSlotBottomBorders.SetActive(false);
			_objBottomBorders.SetActive(true);

			Vector2 tempMin = _imgMainBG.rectTransform.anchorMin;
			tempMin.y = 0f;
			_imgMainBG.rectTransform.anchorMin = tempMin;
		}
	}

	/// <summary>
	/// Calculates visible cost panel according to the given price.
	/// </summary>
	private void SetupPriceLabel(Shared.Meta.Purchases.Price[] prices)
	{
		// Only the first price is read; a null or empty array shows " -- " on the rare cost label
		// alone.
		Shared.Meta.Purchases.Price runePrice = (prices != null && prices.Length > 0) ? prices[0] : null;
		_objUncomPrice.SetActive(false);
		_objRarePrice.SetActive(false);

		if (runePrice == null)
		{
			_objRarePrice.SetActive(true);
			_lblRareRuneCost.text = " -- ";

			return;
		}

		// Both currencies can show at once, and a zero value keeps its label hidden, so a price of
		// 0/0 shows neither.
		if (runePrice.UncomValue != 0)
		{
			_objUncomPrice.SetActive(true);
			_lblUncomRuneCost.text = runePrice.UncomValue.ToString();
		}

		if (runePrice.RareValue != 0)
		{
			_objRarePrice.SetActive(true);
			_lblRareRuneCost.text = runePrice.RareValue.ToString();
		}
	}

	/// <summary>
	/// Setups the divider's color according to the rune's state.
	/// </summary>
	private void SetupDivider(RuneState state)
	{
		// Locked and Disabled get the lock sprite and color, while Enabled and Equiped get the
		// check ones; any other state leaves the divider as it was.
		switch (state)
		{
			case RuneState.Locked:
			case RuneState.Disabled:
				for (int i = 0; i < _imgDividers.Length; ++i)
				{
					_imgDividers[i].color = _clrDividerLock;
				}

				_imgDividerSymbol.sprite = _dividerLockSymbol;
				_imgDividerSymbol.color = _clrDividerLock;
				break;
			case RuneState.Enabled:
			case RuneState.Equiped:
				for (int i = 0; i < _imgDividers.Length; ++i)
				{
					_imgDividers[i].color = _clrDividerCheck;
				}

				_imgDividerSymbol.sprite = _dividerCheckSymbol;
				_imgDividerSymbol.color = _clrDividerCheck;
				break;
		}
	}

	/// <summary>
	/// Processes the rune equip button tap.
	/// </summary>
	private void OnEquipButtonTap(UISystem.View button)
	{
		// With no delegate the tap is ignored.
		if (_delegate != null)
		{
			_delegate.OnEquipRune(_runeID, _runeSetID);
		}
	}

	/// <summary>
	/// Processes the rune buy button tap.
	/// </summary>
	private void OnBuyButtonTap(UISystem.View button)
	{
		// prevent double click
		_btnRuneAction.Command.Clicked -= OnBuyButtonTap;
		// The first tap detaches the buy handler and disables the button, so later taps do nothing
		// until UpdateRuneInfoData attaches it again.
		_btnRuneAction.Enable = false;

		if (_delegate != null)
		{
			_delegate.OnBuyRune(_runeID);
		}
	}

	/// <summary>
	/// Processes the rune hide button tap.
	/// </summary>
	private void OnHideButtonTap(UISystem.View button)
	{
		if (_delegate != null)
		{
			_delegate.OnHide();
		}
	}

	#endregion
}
