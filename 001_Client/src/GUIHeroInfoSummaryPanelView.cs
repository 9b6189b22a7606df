/*
 * Shows a hero summary: level and progress bar, four ability tabs, one rune button per rune level
 * taken from the default build, and either buy buttons or an edit-build button depending on
 * ownership. The delegate's handlers are wired in SetPanelDelegate and removed in Hide. Show adds
 * this panel's own rune click handler, which keeps a single rune button selected. UpdateHeroData
 * rebuilds each part only when its section flag is set in updatedSections, but the button block at
 * its end runs on every call.
 */
using System;
using System.Collections.ObjectModel;
using UnityEngine;
using UISystem;
using TMPro;

using Client;
using Shared;
using static Shared.Battle.Common;
using UnityEngine.UI;
using Shared.Meta;

public class GUIHeroInfoSummaryPanelView : GUIHeroInfoPanelView, ITabViewDelegate
{
	[SerializeField]
	private GUIHeroInfoContentPanel _panel = null;
	
	[SerializeField]
	[Header("Level")]
	private TextMeshProUGUI _lblHeroLevel = null;
	
	[SerializeField]
	private UIProgressBarSlicedView _ctrlProgressBar = null;
	
	[Header("Abilities")]
	[SerializeField]
	private TextMeshProUGUI _lblAbilitySectionTitle = null;
	
	[SerializeField]
	private TabPanelView _abilitiesPanel = null;

	[SerializeField]
	private Image[] _imgAbilities = null;
	
	[SerializeField]
	private TextMeshProUGUI _lblAbilityDescription = null;
	
	[SerializeField]
	[Header("Runes")]
	private GUIHeroInfoRuneButtonView[] _runeButtons = null;
		
	[SerializeField]
	[Header("Controls")]
	private UIButtonView _btnEditBuild = null;
	
	[SerializeField]
	private UIButtonView _btnBuyHeroUncommonCurrency = null;
	
	[SerializeField]
	private TextMeshProUGUI _lblUncommonPrice = null;	

	[SerializeField]
	private UIButtonView _btnBuyHeroGemCurrency = null;
	
	[SerializeField]
	private TextMeshProUGUI _lblGemPrice = null;
	
	private ISummaryPanelDelegate _delegate;
	/// <summary>
	/// Tab texts indexed by tab number 0–3, rebuilt on each description update. Both arrays are
	/// null before the first one.
	/// </summary>
	private string[] _abilitiesDescription;
	private string[] _abilitiesName;
	
	public GUIHeroInfoSummaryPanelView()
	{
	}
	
	/// <summary>
	/// tabNumber indexes both arrays directly, so it must be between 0 and 3.
	/// </summary>
	void ITabViewDelegate.OnContentChanged(Int32 tabNumber)
	{
		_lblAbilityDescription.text = _abilitiesDescription[tabNumber];
		_lblAbilitySectionTitle.text = _abilitiesName[tabNumber];
	}
	
	public override void Show(int priority)
	{
		base.Show(priority);
		
		_abilitiesPanel.Init(this);
		_abilitiesPanel.SetActiveTab(0);
		_abilitiesPanel.Show(priority);
		
		// Show adds this handler, and Hide and Reset remove it.
		for (int i = 0; i < _runeButtons.Length; i++)
		{
			_runeButtons[i].Command.Clicked += OnBtnRuneClicked;
		}
	}

	public override void Hide()
	{
		// Show does not re-add the delegate's handlers, so after Hide they stay off until
		// SetPanelDelegate runs again.
		if (_delegate != null)
		{
			_btnBuyHeroGemCurrency.Command.Clicked -= _delegate.OnBtnBuyHeroRareCurrency;		
			_btnBuyHeroUncommonCurrency.Command.Clicked -= _delegate.OnBtnBuyHeroUncomCurrency;
			_btnEditBuild.Command.Clicked -= _delegate.OnBtnEditBuildClicked;
			
			for (int i = 0; i < _runeButtons.Length; i++)
			{
				_runeButtons[i].Command.Clicked -= _delegate.OnBtnRuneInBuildClicked;
			}
		}
		
		for (int i = 0; i < _runeButtons.Length; i++)
		{
			_runeButtons[i].Command.Clicked -= OnBtnRuneClicked;
		}
		
		_abilitiesPanel.Hide();
		
		base.Hide();
	}

	public override void SetPanelDelegate(IHeroInfoPanelDelegate del)
	{
		if (_delegate != null)
		{
			_btnBuyHeroGemCurrency.Command.Clicked -= _delegate.OnBtnBuyHeroRareCurrency;		
			_btnBuyHeroUncommonCurrency.Command.Clicked -= _delegate.OnBtnBuyHeroUncomCurrency;
			_btnEditBuild.Command.Clicked -= _delegate.OnBtnEditBuildClicked;
			
			for (int i = 0; i < _runeButtons.Length; i++)
			{
				_runeButtons[i].Command.Clicked -= _delegate.OnBtnRuneInBuildClicked;
			}
		}
		
		// The cast throws if del is not an ISummaryPanelDelegate; a null del leaves no delegate
		// wired.
		_delegate = (ISummaryPanelDelegate)del;
		
		if (_delegate != null)
		{
			_btnBuyHeroGemCurrency.Command.Clicked += _delegate.OnBtnBuyHeroRareCurrency;		
			_btnBuyHeroUncommonCurrency.Command.Clicked += _delegate.OnBtnBuyHeroUncomCurrency;
			_btnEditBuild.Command.Clicked += _delegate.OnBtnEditBuildClicked;
			
			for (int i = 0; i < _runeButtons.Length; i++)
			{
				_runeButtons[i].Command.Clicked += _delegate.OnBtnRuneInBuildClicked;
			}
		}
	}

	public override void UpdateHeroData(HeroPanelData heroData)
	{
		if((heroData.updatedSections & HeroPanelData.Section.Description) != 0)
		{
			_lblHeroLevel.text = heroData.heroLevel.ToString();
			_ctrlProgressBar.SetProgress(heroData.heroExpProgress);
			
			AbilitySetData abilities = (AbilitySetData)heroData.description.Abilities;
			
			// Needs at least four slots. The next loop overwrites entries 0–2 with slots 1–3, so
			// in the end entries 0–2 hold slots 1–3 and entry 3 keeps slot 3 unless a matching
			// Special slot replaces it.
			_abilitiesDescription = new string[4];
			_abilitiesName = new string[4];
			for (byte k = 0; k < _abilitiesDescription.Length; k++)
			{
				_abilitiesDescription[k] = abilities.Slots[k].Overview;
			}
			
			AbilitySlotData abilityData = null;
			string iconPath = string.Empty;
			// Ability 1 & 2 & 3
			for (byte i = 1; i < 4; i++)
			{
				// Tabs 0–2 show slots 1–3. Slot 0 appears only if it is the Special slot chosen
				// below.
				abilityData = abilities.Slots[i];
				
				_abilitiesDescription[i-1] = abilityData.Overview;
				_abilitiesName[i-1] = abilityData.OverviewHeader;
				
				iconPath = heroData.description.GetAbilityIcon(abilityData.SlotTypeId);
				_imgAbilities[i-1].sprite = ResourceSystem.Instance.LoadAsset<Sprite>(iconPath);
			}
			
			for (byte i = 0; i < abilities.Slots.Length; i++)
			{
				abilityData = abilities.Slots[i];
	
				// Tab 3 shows the first rally point (Special) slot with SlotTypeId 0. If there is none, the
				// tab keeps its earlier text and icon, and its name stays null.
				if(abilityData.SlotType == AbilitySlotType.Special && abilityData.SlotTypeId == 0)
				{
					_abilitiesDescription[3] = abilityData.Overview;
					_abilitiesName[3] = abilityData.OverviewHeader;
					
					iconPath = heroData.description.GetAbilityIcon(abilityData.SlotTypeId);
					_imgAbilities[3].sprite = ResourceSystem.Instance.LoadAsset<Sprite>(iconPath);
					break;
				}
			}
			
			// Returns to the first tab after the texts change.
			_abilitiesPanel.SetActiveTab(0);
		}
		
		// The rune buttons are rebuilt when any of the Runes, RuneSets or Hero sections changed.
		if((heroData.updatedSections & HeroPanelData.Section.Runes) != 0 || (heroData.updatedSections & HeroPanelData.Section.RuneSets) != 0 || (heroData.updatedSections & HeroPanelData.Section.Hero) != 0)
		{
			RuneSlotInfo runeSlotInfo = null;
			// Example: heroRuneLevel 2 gives 1, so buttons at index 2 and up are marked
			// level-locked.
			int heroRuneLevelDiff = heroData.heroRuneLevel - 1;
			
			int runeSlotsCount = _runeButtons.Length;
			for (int i = 0; i < runeSlotsCount; i++)
			{
				// Every button first becomes an empty, disabled placeholder with ids of -1.
				// Buttons with no rune in the build stay that way.
				_runeButtons[i].ResetButton();
				_runeButtons[i].Enable = false;
				
				runeSlotInfo = new RuneSlotInfo();
				runeSlotInfo.runeID = -1;
				runeSlotInfo.runeSetID = -1;
				runeSlotInfo.name = string.Empty;
				runeSlotInfo.description = string.Empty;
				runeSlotInfo.level = -1;
				runeSlotInfo.orderInLevel = -1;
				runeSlotInfo.runeIconPath = string.Empty;
				runeSlotInfo.runeColor = Color.white;
				runeSlotInfo.isRuneLevelLocked = i > heroRuneLevelDiff;
				runeSlotInfo.runeUnlockCondition = string.Empty;
				runeSlotInfo.runeState = RuneState.Disabled;
				
				_runeButtons[i].UpdateRuneSlotInfo(runeSlotInfo);
			}
			
			if(heroData.runeSets != null)
			{
				// The build shown is the first one marked IsDefault, or index 0 if none is, so
				// runeSets must not be empty.
				int defaultIndex = 0;
				for (byte i = 0; i < heroData.runeSets.Length; i++)
				{
					if(heroData.runeSets[i].IsDefault)
					{
						defaultIndex = i;
						break;
					}
				}
				
				RuneSetData activeRuneSet = heroData.runeSets[defaultIndex];
				ReadOnlyCollection<IUnitRuneItem> runesData = heroData.description.UnitRunes.Runes;				
				short selectedRuneSetID = (heroData.runeSets == null) ? (short)0 : heroData.runeSets[defaultIndex].RuneSetID;
				
				// Each rune fills the button at index level-1, and that button is enabled. If two
				// runes share a level, the later one overwrites the earlier. runeID is used as the
				// index into runesData.
				for (byte i = 0; i < activeRuneSet.Runes.Length; i++)
				{
					runeSlotInfo = new RuneSlotInfo();
					runeSlotInfo.runeID = activeRuneSet.Runes[i].RuneID;
					runeSlotInfo.runeSetID = selectedRuneSetID;
					runeSlotInfo.name = runesData[runeSlotInfo.runeID].Name;
					runeSlotInfo.description = runesData[runeSlotInfo.runeID].Description;
					runeSlotInfo.level = runesData[runeSlotInfo.runeID].Level;
					runeSlotInfo.orderInLevel = runesData[runeSlotInfo.runeID].OrderInLevel;
					runeSlotInfo.runeIconPath = heroData.description.GetRuneIcon100(runeSlotInfo.level, runeSlotInfo.orderInLevel);
					UnityEngine.Color32 cg = runesData[runeSlotInfo.runeID].RuneColor;
					runeSlotInfo.runeColor = new Color(cg.r / 255f, cg.g / 255f, cg.b / 255f, cg.a / 255f);
					runeSlotInfo.isRuneLevelLocked = false;
					runeSlotInfo.runeUnlockCondition = string.Empty;
					runeSlotInfo.runeState = RuneState.Equiped;
					
					_runeButtons[runeSlotInfo.level - 1].UpdateRuneSlotInfo(runeSlotInfo);
					_runeButtons[runeSlotInfo.level - 1].Enable = true;
				}
			}
		}
		
		// Both buy buttons are hidden on every call and shown again only by an update that has the
		// Purchases section set and non-zero prices. Any other update for a hero that is not owned
		// leaves them hidden.
		_panel.HideButtonsSlot();
		if(_btnBuyHeroUncommonCurrency.gameObject.activeSelf)
		{
			_btnBuyHeroUncommonCurrency.gameObject.SetActive(false);
		}
		
		if(_btnBuyHeroGemCurrency.gameObject.activeSelf)
		{
			_btnBuyHeroGemCurrency.gameObject.SetActive(false);
		}
		
		if(! heroData.isHeroBought)
		{
			if(_btnEditBuild.gameObject.activeSelf)
			{
				_btnEditBuild.gameObject.SetActive(false);
			}
			
			if((heroData.updatedSections & HeroPanelData.Section.Purchases) != 0)
			{
				if(heroData.prices != null)
				{
					// Each non-zero value shows its button, and a later entry overwrites the
					// label. Example: [{Gems 0, Uncom 500}, {Gems 50, Uncom 0}] shows 500 uncommon
					// and 50 gems.
					for (short i = 0; i < heroData.prices.Length; i++)
					{
						if(heroData.prices[i].GemsValue != 0)
						{
							_lblGemPrice.text = string.Format("{0}", heroData.prices[i].GemsValue);
							
							if(! _btnBuyHeroGemCurrency.gameObject.activeSelf)
							{
								_btnBuyHeroGemCurrency.gameObject.SetActive(true);
							}
						}
						
						if(heroData.prices[i].UncomValue != 0)
						{
							_lblUncommonPrice.text = string.Format("{0}", heroData.prices[i].UncomValue);
							
							if(! _btnBuyHeroUncommonCurrency.gameObject.activeSelf)
							{
								_btnBuyHeroUncommonCurrency.gameObject.SetActive(true);
							}
						}
					}
				}
			}
		}
		else
		{
			if(! _btnEditBuild.gameObject.activeSelf)
			{
				_btnEditBuild.gameObject.SetActive(true);
			}
		}
	}
	
	public override void OnInfoPanelHide()
	{
		// Clears the selection on every rune button.
		base.OnInfoPanelHide();
		
		for (int i = 0; i < _runeButtons.Length; i++)
		{
			_runeButtons[i].ChangeRuneSlotSelection(false);
		}
	}
	
	public override void Reset()
	{
		base.Reset();
		
		// Only this panel's own click handler is removed; the delegate's handlers stay attached.
		for (int i = 0; i < _runeButtons.Length; i++)
		{
			_runeButtons[i].Command.Clicked -= OnBtnRuneClicked;
		}
	}
	
	/// <summary>
	/// Compares each button by reference, so exactly the clicked button ends up selected and all
	/// the others are cleared.
	/// </summary>
	void OnBtnRuneClicked(View button)
	{
		GUIHeroInfoRuneButtonView runeButtonView = button.GetComponent<GUIHeroInfoRuneButtonView>();
		
		for (int i = 0; i < _runeButtons.Length; i++)
		{
			if(_runeButtons[i] == runeButtonView)
			{
				_runeButtons[i].ChangeRuneSlotSelection(true);
			}
			else
			{
				_runeButtons[i].ChangeRuneSlotSelection(false);
			}
		}
	}
}
