/*
 * Drives the full-screen hero info window. The Update methods push in the latest hero, rune,
 * rune-set and purchase data; from these it builds a HeroPanelData for the selected hero and
 * passes it to the view, and it sends purchase and rune-set queries through the meta network.
 * Rune-set edits are made locally and tracked as dirty entries, each holding a snapshot of the set
 * from before the edit, and they reach the server only through SaveAllDirtyRuneSets. Every action
 * that leaves the current context (tab change, back, next or previous hero, switching rune set)
 * first stores its work in _dirtyRuneSetCallback. It then either saves pending edits or runs that
 * work at once, so the work runs after all saves succeed, after a discard, or not at all on
 * cancel. The order used by next and previous comes from _indexMap, which lists bought heroes
 * before the rest.
 */
namespace Client.UI
{
    using Common.MetaGame;
    using I2.Loc;
    using Network;
    using Network.Client;
    using Shared.Battle;
    using static Shared.Battle.Common;
    using static Shared.Meta.Purchases;
    using Shared.Protocol;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using UISystem;
    using UnityEngine.Events;
    using Object = UnityEngine.Object;

    /// <summary>
    /// Serves as the delegate for every sub-panel of the view, so summary, runes panel, rune info
    /// and confirm dialog callbacks all land on this one object and share its selected hero,
    /// selected rune set, dirty list and pending callback.
    /// </summary>
    public class GUIHeroInfoScreenController : BaseWindowController, INetworkResponseListener, ITabViewDelegate, IHeroInfoPanelDelegate, IRuneInfoViewDelegate, IRuneSetConfirmDelegate, IRuneLevelDelegate, IRunesPanelDelegate, ISummaryPanelDelegate
    {
        /// <summary>
        /// Backing field for localView; filled on first access rather than in the constructor.
        /// </summary>
        private GUIHeroInfoScreenView _localView;
        private CommonData _commonData;
        /// <summary>
        /// Passed to the panel data unchanged whenever the Runes section is rebuilt.
        /// </summary>
        private short[] _requiredHeroLevelPerRuneLevel;

        /// <summary>
        /// Latest server data, replaced whole by the matching Update method. Any of these may still
        /// be null before its first update arrives.
        /// </summary>
        private HeroData[] _boughtHeroData;
        private ActiveRuneData[] _activeRuneData;
        private HeroRuneSetsData[] _runeSetsData;
        private Box[] _purchasesData;

        /// <summary>
        /// Hero IDs in next and previous order, rebuilt by UpdateIndexMap.
        /// </summary>
        private List<short> _indexMap;
        private short _selectedHeroID;
        /// <summary>
        /// Single instance reused by GetHeroPanelDataForSelectedHero, so sections not rebuilt in a
        /// call keep their earlier values.
        /// </summary>
        private HeroPanelData _panelData;
        /// <summary>
        /// One entry per rune set edited but not yet saved, found by runeSetID.
        /// ChangeRunesInActiveRuneset adds entries; successful saves and DiscardAllDirtyRuneSets
        /// remove them.
        /// </summary>
        private List<DirtyRuneSetInfo> _dirtyRuneSets;
        /// <summary>
        /// Continuation for the action that asked to leave the current state. It gets None when
        /// nothing is dirty, Save once the dirty list empties after saving, and Discard or Cancel
        /// from the confirm dialog. Handlers replace it to a no-op once they act, so their action
        /// runs once.
        /// </summary>
        private Action<RuneSetUpdateResult> _dirtyRuneSetCallback;
        /// <summary>
        /// Set by the runes panel; used when renaming a set and as the target set when a bought
        /// rune is auto-equipped.
        /// </summary>
        private short _selectedRuneSetID;

        /// <summary>
        /// Default to empty lambdas so the screen can invoke them without a null check.
        /// </summary>
        public Action OnBtnBackClicked = () => { };
        public Action OnBtnToStoreClicked = () => { };

        private readonly IMetaNetwork _metaNetwork;
        private readonly IHeroDescriptionProvider _heroInfoProvider;
        
        /// <summary>
        /// Casts View once and caches the result; if the cast yields null, it is tried again on the
        /// next access.
        /// </summary>
        private GUIHeroInfoScreenView localView
        {
            get
            {
                if (_localView == null)
                {
                    _localView = View as GUIHeroInfoScreenView;
                }
                return _localView;
            }
        }

        /// <summary>
        /// Builds the index map at once. No hero data has arrived yet, so the map holds every
        /// hero-class unit ID until UpdateHeroData rebuilds it with bought heroes first.
        /// </summary>
        public GUIHeroInfoScreenController(IHeroDescriptionProvider heroInfoProvider, IMetaNetwork network) : base(null, UISystem.Constants.WindowType.GUI_2_15_heroinfo_screen)
        {
            IsFullScreen = true;
            _heroInfoProvider = heroInfoProvider;
            _metaNetwork = network;
            _dirtyRuneSets = new List<DirtyRuneSetInfo>();
            _dirtyRuneSetCallback = (result) => { };
            UpdateIndexMap();
        }

        #region WindowController Impl

        /// <summary>
        /// Prefab asset path the base controller loads for this window.
        /// </summary>
        public override string GetPathToView()
        {
            return "Assets/_DATA/GUI/windows/2_15_heroinfo_screen/GUI_2_15_heroinfo_screen.prefab";
        }

        public override void ShowWindow(int priority)
        {
            base.ShowWindow(priority);

            // Removing the handlers before adding them keeps one subscription each when ShowWindow
            // runs again without HideWindow in between.
            localView.BtnNextHero.Command.Clicked -= OnClickBtnNextHero;
            localView.BtnPrevHero.Command.Clicked -= OnClickBtnPrevHero;
            localView.BtnHeroInfo.Command.Clicked -= OnClickBtnHeroInfo;

            localView.BtnNextHero.Command.Clicked += OnClickBtnNextHero;
            localView.BtnPrevHero.Command.Clicked += OnClickBtnPrevHero;
            localView.BtnHeroInfo.Command.Clicked += OnClickBtnHeroInfo;

            localView.headerView.SetupStoreButtonListener(OnClickBtnToStore);
            localView.headerView.SetupBackButtonListener(OnClickBtnReturn);

            // Resets to the first tab with no info panel open, then does a hard refresh. That
            // refresh also loads the description of whatever hero SetupHeroID last stored.
            localView.HideAllInfoPanels();
            localView.InitTabPanel(this);
            localView.SetActiveTab(0);

            UpdateCurrencyPanel();
            RefreshHeroInfo(HeroPanelData.Section.All, true);
        }

        public override void HideWindow()
        {
            // Mirrors the subscriptions made in ShowWindow so a hidden window no longer reacts to
            // its buttons.
            localView.BtnNextHero.Command.Clicked -= OnClickBtnNextHero;
            localView.BtnPrevHero.Command.Clicked -= OnClickBtnPrevHero;
            localView.BtnHeroInfo.Command.Clicked -= OnClickBtnHeroInfo;

            localView.headerView.RemoveStoreButtonListener(OnClickBtnToStore);
            localView.headerView.RemoveBackButtonListener(OnClickBtnReturn);

            // Handler removal runs only when NetworkLayer.Exists reports an instance.
            if (NetworkLayer.Exists)
            {
                NetworkLayer.Instance.MetaNetwork.CommandHandler.RemoveLocalCommandHandlers(this,
                    MetaCommand.HeroStorage, 0);
            }
            base.HideWindow();
        }
        
        #endregion

        /// <summary>
        /// Only stores the ID; the view picks it up on the next ShowWindow or hard refresh.
        /// </summary>
        public void SetupHeroID(short heroID)
        {
            _selectedHeroID = heroID;
        }

        public void UpdateCommonData(CommonData data)
        {
            // UpdateCurrencyPanel reads both balances from this object, so it must be stored
            // first.
            _commonData = data;
            UpdateCurrencyPanel();
        }

        public void UpdateRequiredHeroLevelPerRuneLevel(short[] data)
        {
            _requiredHeroLevelPerRuneLevel = data;

            // Each Update method replaces its data and, only while the window is active, closes
            // any info panel and rebuilds all sections. The refresh is not hard because the
            // selected hero has not changed.
            if (IsActive())
            {
                localView.HideAllInfoPanels();
                RefreshHeroInfo(HeroPanelData.Section.All, false);
            }
        }

        public void UpdateHeroData(HeroData[] data)
        {
            _boughtHeroData = data;
            // Rebuilt so that a newly bought hero moves into the bought group at the front of the
            // next and previous order.
            UpdateIndexMap();

            if (IsActive())
            {
                localView.HideAllInfoPanels();
                RefreshHeroInfo(HeroPanelData.Section.All, false);
            }
        }

        public void UpdateActiveRuneData(ActiveRuneData[] data)
        {
            _activeRuneData = data;

            if (IsActive())
            {
                localView.HideAllInfoPanels();
                RefreshHeroInfo(HeroPanelData.Section.All, false);
            }
        }

        public void UpdateRuneSetsData(HeroRuneSetsData[] data)
        {
            _runeSetsData = data;

            if (IsActive())
            {
                localView.HideAllInfoPanels();
                // Puts unsaved local rune edits back onto the fresh server sets before the
                // refresh, so those edits stay on screen; set names are taken from the server
                // data.
                ApplyDirtyRuneSetsData();
                RefreshHeroInfo(HeroPanelData.Section.All, false);
            }
        }

        public void UpdatePurchasesData(Box[] data)
        {
            _purchasesData = data;

            if (IsActive())
            {
                localView.HideAllInfoPanels();
                RefreshHeroInfo(HeroPanelData.Section.All, false);
            }
        }

        void ITabViewDelegate.OnContentChanged(int tabNumber)
        {
            // Defers the tab switch until pending rune-set edits are resolved. On Cancel the
            // callback returns without clearing itself, so a later Save or Discard result still
            // completes the switch.
            _dirtyRuneSetCallback =
                (result) =>
                    {
                        if (result == RuneSetUpdateResult.Cancel)
                        {
                            return;
                        }

                        _dirtyRuneSetCallback = (res) => { };
                        // Builds data for all sections, because the new tab may show any of them.
                        localView.SwitchToPanel(tabNumber, GetHeroPanelDataForSelectedHero(), this);
                    };

            // With nothing dirty, the switch runs synchronously; otherwise it waits until every
            // dirty set has been saved.
            if (_dirtyRuneSets.Count > 0)
            {
                SaveAllDirtyRuneSets();
            }
            else
            {
                _dirtyRuneSetCallback(RuneSetUpdateResult.None);
            }
        }

        /// <summary>
        /// Disables the button while the purchase query is in flight and enables it again on both
        /// outcomes. Success does a hard refresh; failure logs the message and shows an alert
        /// naming the hero.
        /// </summary>
        private void BuyHeroWithPrice(long boxID, long priceID, UIButtonView button)
        {
            button.Enable = false;

            PlayerPurchaseRequest message = new PlayerPurchaseRequest(boxID, priceID);

            _metaNetwork.SendQuery(MetaCommand.Purchases, 17, message, this)
                .ResponseHandler(response =>
                {
                    if (response.ResponseState != Error.ok)
                    {
                        UnitDescription heroDescription = _heroInfoProvider.HeroDescription.GetUnitDescription(_selectedHeroID);
                        string errorMessage = string.Format(ScriptLocalization.warnings.hero_resourses_deficit_text, heroDescription.DisplayName);

                        Log.e(errorMessage);
                        ShowFailAlert(errorMessage, ScriptLocalization.warnings.not_enough_resourses_for_rune_title);
                    }
                    else
                    {
                        RefreshHeroInfo(HeroPanelData.Section.All, true);
                    }
                    button.Enable = true;
                });
        }
        
        /// <summary>
        /// Finds the first PurchaseHero box whose HeroID parameter is the selected hero and buys it
        /// with the first price that has a nonzero RareValue. Only that first matching box is
        /// tried: if none of its prices has a rare value, nothing is sent. Example: prices [Uncom
        /// 500 / Rare 0, Uncom 0 / Rare 50] use the second price.
        /// </summary>
        void ISummaryPanelDelegate.OnBtnBuyHeroRareCurrency(View button)
        {
            Box box = null;
            for (int i = 0; i < _purchasesData.Length; ++i)
            {
                box = _purchasesData[i];
                if (box.Item.ItemType != Shared.Meta.Purchases.Item.Type.PurchaseHero)
                {
                    continue;
                }

                short heroID = box.Item.ParamAs<short>("HeroID");
                if (heroID != _selectedHeroID)
                {
                    continue;
                }

                for (short j = 0; j < box.Prices.Length; ++j)
                {
                    if (box.Prices[j].RareValue == 0) continue;
                    
                    BuyHeroWithPrice(box.Id, box.Prices[j].Id, button as UIButtonView);
                    break;
                }
                break;
            }
        }

        /// <summary>
        /// Same search as the rare-currency handler, but it picks the first price with a nonzero
        /// UncomValue. Example: prices [Uncom 0 / Rare 50, Uncom 500 / Rare 0] use the second
        /// price.
        /// </summary>
        void ISummaryPanelDelegate.OnBtnBuyHeroUncomCurrency(View button)
        {
            Box box = null;
            for (int i = 0; i < _purchasesData.Length; ++i)
            {
                box = _purchasesData[i];
                if (box.Item.ItemType != Shared.Meta.Purchases.Item.Type.PurchaseHero)
                {
                    continue;
                }

                short heroID = box.Item.ParamAs<short>("HeroID");
                if (heroID != _selectedHeroID)
                {
                    continue;
                }

                for (short j = 0; j < box.Prices.Length; ++j)
                {
                    if (box.Prices[j].UncomValue == 0) continue;

                    BuyHeroWithPrice(box.Id, box.Prices[j].Id, button as UIButtonView);
                    break;
                }
                break;
            }
        }

        void ISummaryPanelDelegate.OnBtnRuneInBuildClicked(View button)
        {
            // Copies the slot info of the tapped rune button into the rune info view data, adds
            // its prices and whether the hero is bought, then opens the info panel with this
            // object as delegate.
            var runeButton = button as GUIHeroInfoRuneButtonView;

            RuneInfoViewData data = new RuneInfoViewData();
            data.runeID = runeButton.RuneSlotInfo.runeID;
            data.runeSetID = runeButton.RuneSlotInfo.runeSetID;
            data.runeName = runeButton.RuneSlotInfo.name;
            data.runeDescription = runeButton.RuneSlotInfo.description;
            data.runeImagePath = runeButton.RuneSlotInfo.runeIconPath;
            data.runeColor = runeButton.RuneSlotInfo.runeColor;
            data.runeState = runeButton.RuneSlotInfo.runeState;
            data.runeUnlockCondition = runeButton.RuneSlotInfo.runeUnlockCondition;
            data.isRuneLocked = runeButton.RuneSlotInfo.isRuneLocked;

            // Null when no matching rune box exists or purchases are not loaded yet; the panel
            // receives that null as is.
            Price[] prices = GetRunePrices(data.runeID);
            data.prices = prices;

            // A hero counts as bought when its ID appears in _boughtHeroData; with no hero data
            // yet it counts as not bought.
            bool heroIsBought = false;
            if (_boughtHeroData != null)
            {
                for (int i = 0; i < _boughtHeroData.Length; ++i)
                {
                    if (_boughtHeroData[i].ID == _selectedHeroID)
                    {
                        heroIsBought = true;
                        break;
                    }
                }
            }
            data.isHeroBought = heroIsBought;

            localView.ShowRuneInfoPanel(data, this);
        }

        void ISummaryPanelDelegate.OnBtnEditBuildClicked(View button)
        {
            localView.SetActiveTab(2);
        }

        void IRunesPanelDelegate.OnRuneSetChanged(Action onApplyOrDiscardChanges, Action onCancelChanges)
        {
            // Lets the runes panel defer switching sets. Cancel runs onCancelChanges; None, Save
            // and Discard run onApplyOrDiscardChanges. This callback clears itself before
            // branching, so unlike the navigation handlers it runs at most once, even on Cancel.
            _dirtyRuneSetCallback =
                (result) =>
                    {
                        _dirtyRuneSetCallback = (res) => { };
                        if (result == RuneSetUpdateResult.Cancel)
                        {
                            onCancelChanges();
                        }
                        else
                        {
                            onApplyOrDiscardChanges();
                        }
                    };

            if (_dirtyRuneSets.Count > 0)
            {
                SaveAllDirtyRuneSets();
            }
            else
            {
                _dirtyRuneSetCallback(RuneSetUpdateResult.None);
            }
        }

        /// <summary>
        /// Picks the set by its position in the selected hero's RuneSets array, not by RuneSetID.
        /// If the hero has no entry, it returns a placeholder with RuneSetID -1, an empty name and
        /// no runes.
        /// </summary>
        RuneSetData IRunesPanelDelegate.GetRuneSetForIndex(int index)
        {
            RuneSetData runeSet = new RuneSetData {IsDefault = false, Name = string.Empty, RuneSetID = -1, Runes = new RuneData[0]};            
            for (int i = 0; i < _runeSetsData.Length; ++i)
            {
                if (_runeSetsData[i].HeroID == _selectedHeroID)
                {
                    runeSet = _runeSetsData[i].RuneSets[index];
                    break;
                }
            }
            return runeSet;
        }

        void IRunesPanelDelegate.SetSelectedRuneSetID(short runeSetID)
        {
            _selectedRuneSetID = runeSetID;
            // Closes any open info panel, since it may describe a rune of the previous set.
            localView.HideAllInfoPanels();
        }

        /// <summary>
        /// Treats runeID as a position in the hero's rune list. Example: runeID 3 copies
        /// Runes[3].Level and Runes[3].OrderInLevel. When runeID lies outside the list, both ref
        /// values keep what the caller passed in.
        /// </summary>
        void IRunesPanelDelegate.ConvertRuneIDToLevelAndOrderInLevel(int runeID, ref int level, ref int orderInLevel)
        {
            UnitDescription unitDescription = _heroInfoProvider.HeroDescription.GetUnitDescription(_selectedHeroID);
            for (int i = 0; i < unitDescription.UnitRunes.Runes.Count; ++i)
            {
                if (i == runeID)
                {
                    level = unitDescription.UnitRunes.Runes[i].Level;
                    orderInLevel = unitDescription.UnitRunes.Runes[i].OrderInLevel;
                }
            }
        }

        void IRunesPanelDelegate.OnBtnSaveBuildClicked(View button)
        {
            // The callback here only clears itself, so a save started from this button triggers no
            // navigation. With nothing dirty, SaveAllDirtyRuneSets sends no query and the callback
            // is never called.
            _dirtyRuneSetCallback = (result) =>
            {
                if (result == RuneSetUpdateResult.Cancel)
                {
                    return;
                }

                _dirtyRuneSetCallback = (res) => { };
            };

            SaveAllDirtyRuneSets();
        }

        void IRunesPanelDelegate.OnBtnEditBuildNameClicked(View button)
        {
            // Prefills the input with the selected set's current name; this default remains only
            // when _selectedRuneSetID is not among the selected hero's sets.
            string runeSetName = "Rune page #1";
            for (byte i = 0; i < _runeSetsData.Length; ++i)
            {
                if (_runeSetsData[i].HeroID == _selectedHeroID)
                {
                    RuneSetData[] runeSetData = _runeSetsData[i].RuneSets;
                    for (byte j = 0; j < runeSetData.Length; ++j )
                    {
                        if (runeSetData[j].RuneSetID == _selectedRuneSetID)
                        {
                            runeSetName = runeSetData[j].Name;
                            break;
                        }
                    }
                }
            }

            // The entered text goes to OnRuneSetNameChanged, which sends it to the server.
            localView.ShowInputPopup(ScriptLocalization.Get("hero_info_screen/runeset/enter_runeset_name_title"), ScriptLocalization.Get("hero_info_screen/runeset/enter_runeset_name_text"), runeSetName, OnRuneSetNameChanged);
        }

        void IRunesPanelDelegate.OnBtnViewBuildSummaryClicked(View button)
        {
        }

        /// <summary>
        /// Returns this object, so rune level buttons report taps to OnRuneButtonTapped.
        /// </summary>
        IRuneLevelDelegate IRunesPanelDelegate.GetRuneLevelDelegate()
        {
            return this;
        }

        void IRuneLevelDelegate.OnRuneButtonTapped(View button)
        {
            // Same data gathering as the summary panel's rune button, for taps inside the rune
            // levels of the runes panel.
            var runeButton = button as GUIHeroInfoRuneButtonView;

            RuneInfoViewData data = new RuneInfoViewData();
            data.runeID = runeButton.RuneSlotInfo.runeID;
            data.runeSetID = runeButton.RuneSlotInfo.runeSetID;
            data.runeName = runeButton.RuneSlotInfo.name;
            data.runeDescription = runeButton.RuneSlotInfo.description;
            data.runeImagePath = runeButton.RuneSlotInfo.runeIconPath;
            data.runeColor = runeButton.RuneSlotInfo.runeColor;
            data.runeState = runeButton.RuneSlotInfo.runeState;
            data.runeUnlockCondition = runeButton.RuneSlotInfo.runeUnlockCondition;
            data.isRuneLocked = runeButton.RuneSlotInfo.isRuneLocked;

            Price[] prices = GetRunePrices(data.runeID);
            data.prices = prices;

            bool heroIsBought = false;
            if (_boughtHeroData != null)
            {
                for (int i = 0; i < _boughtHeroData.Length; ++i)
                {
                    if (_boughtHeroData[i].ID == _selectedHeroID)
                    {
                        heroIsBought = true;
                        break;
                    }
                }
            }
            data.isHeroBought = heroIsBought;

            localView.ShowRuneInfoPanel(data, this);
        }

        #region IRuneInfoViewDelegate

        void IRuneInfoViewDelegate.OnEquipRune(short runeID, short runeSetID)
        {
            // Equipping only changes the local set and marks it dirty; nothing is sent until a
            // save. Only the RuneSets section is rebuilt afterwards.
            ChangeRunesInActiveRuneset(runeID, runeSetID);
            localView.HideAllInfoPanels();
            RefreshHeroInfo(HeroPanelData.Section.RuneSets);
        }
        
        void IRuneInfoViewDelegate.OnBuyRune(short runeID)
        {
            // Sends the purchase query and closes the panel at once, without waiting for the
            // response.
            EnableBoughtRune(runeID);
            localView.HideAllInfoPanels();
        }

        void IRuneInfoViewDelegate.OnHide()
        {
            localView.HideAllInfoPanels();
        }

        #endregion

        #region IRuneSetConfirmDelegate

        void IRuneSetConfirmDelegate.OnClickBtnSave(View button)
        {
            // Save path of the confirm dialog; the pending callback receives Save only after every
            // dirty set has been saved.
            SaveAllDirtyRuneSets();
        }

        void IRuneSetConfirmDelegate.OnClickBtnDiscard(View button)
        {
            // Local sets are reverted and the dirty list emptied before the pending action runs
            // with Discard.
            DiscardAllDirtyRuneSets();            
            _dirtyRuneSetCallback(RuneSetUpdateResult.Discard);
        }
        
        void IRuneSetConfirmDelegate.OnClickBtnCancel(View button)
        {
            // Dirty sets are left untouched; the pending action decides what Cancel means.
            _dirtyRuneSetCallback(RuneSetUpdateResult.Cancel);
        }

        #endregion

        /// <summary>
        /// Order: bought heroes in _boughtHeroData order, then the remaining hero-class units in
        /// the order UnitDescriptions enumerates them. Example: if heroes 1, 2 and 3 enumerate in
        /// that order and only 3 is bought, the map is [3, 1, 2].
        /// </summary>
        private void UpdateIndexMap()
        {
            if (_indexMap == null)
            {
                _indexMap = new List<short>();
            }
            _indexMap.Clear();

            List<short> realHeroIDs = new List<short>();
            foreach (KeyValuePair<short, UnitDescription> pair in _heroInfoProvider.HeroDescription.UnitDescriptions)
            {
                if (pair.Value.ClassType == UnitClassType.Hero)
                {
                    realHeroIDs.Add(pair.Key);
                }
            }

            if (_boughtHeroData != null)
            {
                for (byte i = 0; i < _boughtHeroData.Length; ++i)
                {
                    _indexMap.Add(_boughtHeroData[i].ID);
                    // Removing each bought ID from the candidate list keeps it from appearing a
                    // second time in the unbought group.
                    realHeroIDs.Remove(_boughtHeroData[i].ID);
                }
            }

            for (byte i = 0; i < realHeroIDs.Count; ++i)
            {
                _indexMap.Add(realHeroIDs[i]);
            }
        }

        /// <summary>
        /// hardUpdate reloads the hero description into the view, which a change of selected hero
        /// needs. After that, only the requested sections are rebuilt and pushed to the active
        /// panel.
        /// </summary>
        private void RefreshHeroInfo(HeroPanelData.Section sections = HeroPanelData.Section.All, bool hardUpdate = false)
        {
            if (hardUpdate)
            {
                UnitDescription description = _heroInfoProvider.HeroDescription.GetUnitDescription(_selectedHeroID);
                localView.UpdateHeroData(description);
            }
            localView.UpdateActivePanelData(GetHeroPanelDataForSelectedHero(sections));
        }

        private void UpdateCurrencyPanel()
        {
            // Skipped when no view exists yet; the balances come from _commonData, set by
            // UpdateCommonData.
            if (localView != null)
            {
                localView.UpdateCurrencyInfo(_commonData.UncomBalance, _commonData.RareBalance);
            }
        }

        private void OnClickBtnReturn()
        {
            // Leaving the screen fires OnBtnBackClicked only after dirty sets are saved or
            // discarded; a Cancel result keeps the screen open and leaves this callback pending.
            _dirtyRuneSetCallback =
                (result) =>
                    {
                        if (result == RuneSetUpdateResult.Cancel)
                        {
                            return;
                        }

                        _dirtyRuneSetCallback = (res) => { };
                        OnBtnBackClicked();
                    };

            if (_dirtyRuneSets.Count > 0)
            {
                SaveAllDirtyRuneSets();
            }
            else
            {
                _dirtyRuneSetCallback(RuneSetUpdateResult.None);
            }
        }

        private void OnClickBtnToStore()
        {
            OnBtnToStoreClicked();
        }

        /// <summary>
        /// Moves to the next hero in _indexMap, wrapping past the end. Example: map [3, 1, 2] with
        /// hero 2 selected: IndexOf gives 2, which becomes 3 and equals Count, so index 0 is used
        /// and hero 3 is selected. A hero missing from the map gives IndexOf -1, so index 0 is
        /// chosen.
        /// </summary>
        private void OnClickBtnNextHero(View button)
        {
            _dirtyRuneSetCallback =
                (result) =>
                    {
                        if (result == RuneSetUpdateResult.Cancel)
                        {
                            return;
                        }

                        _dirtyRuneSetCallback = (res) => { };

                        int index = _indexMap.IndexOf(_selectedHeroID);
                        index++;
                        if (index == _indexMap.Count)
                        {
                            index = 0;
                        }

                        _selectedHeroID = _indexMap[index];

                        // A hard refresh is needed because the hero description changes along with
                        // the hero.
                        RefreshHeroInfo(HeroPanelData.Section.All, true);
                    };

            if (_dirtyRuneSets.Count > 0)
            {
                SaveAllDirtyRuneSets();
            }
            else
            {
                _dirtyRuneSetCallback(RuneSetUpdateResult.None);
            }
        }

        /// <summary>
        /// Moves to the previous hero, wrapping before the start. Example: map [3, 1, 2] with hero
        /// 3 selected: IndexOf gives 0, which becomes -1, so the last index 2 is used and hero 2 is
        /// selected.
        /// </summary>
        private void OnClickBtnPrevHero(View button)
        {
            _dirtyRuneSetCallback =
                (result) =>
                    {
                        if (result == RuneSetUpdateResult.Cancel)
                        {
                            return;
                        }

                        _dirtyRuneSetCallback = (res) => { };

                        int index = _indexMap.IndexOf(_selectedHeroID);
                        index--;
                        if (index == -1)
                        {
                            index = _indexMap.Count - 1;
                        }

                        _selectedHeroID = _indexMap[index];

                        RefreshHeroInfo(HeroPanelData.Section.All, true);
                    };

            if (_dirtyRuneSets.Count > 0)
            {
                SaveAllDirtyRuneSets();
            }
            else
            {
                _dirtyRuneSetCallback(RuneSetUpdateResult.None);
            }
        }

        /// <summary>
        /// Starts a save of any dirty sets with whatever callback is pending at that moment, then
        /// shows a locked-section warning as a blocker popup.
        /// </summary>
        private void OnClickBtnHeroInfo(View button)
        {
            SaveAllDirtyRuneSets();
            GUIAlertController popup = GUIAlertController.CreateWarningAlert(ScriptLocalization.warnings.section_locked_title,
                ScriptLocalization.warnings.section_locked_text, ScriptLocalization.common.ok_button_text);
            MonoSingleton<WindowsPool>.Instance.ShowWindow(popup, UISystem.Constants.WindowsPriority.Blocker);
        }

        /// <summary>
        /// Sections are bit flags tested with &amp;, so Hero | Runes rebuilds both, and
        /// updatedSections tells the view which parts are new. Each lookup takes the first entry
        /// whose HeroID matches the selected hero.
        /// </summary>
        private HeroPanelData GetHeroPanelDataForSelectedHero(HeroPanelData.Section sections = HeroPanelData.Section.All)
        {
            if (_panelData == null)
            {
                _panelData = new HeroPanelData();
            }

            _panelData.updatedSections = sections;

            if ((sections & HeroPanelData.Section.Description) != 0)
            {
                _panelData.description = _heroInfoProvider.HeroDescription.GetUnitDescription(_selectedHeroID);
            }

            if ((sections & HeroPanelData.Section.Runes) != 0)
            {
                // Stays null when no active-rune entry exists for the hero.
                _panelData.activeRunes = null;
                if (_activeRuneData != null)
                {
                    for (int i = 0; i < _activeRuneData.Length; ++i)
                    {
                        if (_activeRuneData[i].HeroID == _selectedHeroID)
                        {
                            _panelData.activeRunes = _activeRuneData[i].Runes;
                            break;
                        }
                    }
                }

                _panelData.requiredHeroLevelPerRuneLevel = _requiredHeroLevelPerRuneLevel;
            }

            if ((sections & HeroPanelData.Section.RuneSets) != 0)
            {
                // Stays null when the hero has no rune-set entry.
                _panelData.runeSets = null;
                if (_runeSetsData != null)
                {
                    for (int i = 0; i < _runeSetsData.Length; ++i)
                    {
                        if (_runeSetsData[i].HeroID == _selectedHeroID)
                        {
                            _panelData.runeSets = _runeSetsData[i].RuneSets;
                            break;
                        }
                    }
                }
            }

            if ((sections & HeroPanelData.Section.Hero) != 0)
            {
                // Defaults shown for a hero that is not bought: level 1, rune level 0, an empty
                // experience bar.
                _panelData.isHeroBought = false;
                _panelData.heroLevel = 1;
                _panelData.heroRuneLevel = 0;
                _panelData.heroExpProgress = 0.0f;

                if (_boughtHeroData != null)
                {
                    for (int i = 0; i < _boughtHeroData.Length; ++i)
                    {
                        if (_boughtHeroData[i].ID == _selectedHeroID)
                        {
                            _panelData.isHeroBought = true;
                            _panelData.heroLevel = _boughtHeroData[i].Level;
                            _panelData.heroRuneLevel = _boughtHeroData[i].RunesLevel;

                            // Progress is the share of the current level's experience range
                            // already earned. Example: start 100, end 300 and experience 150 give
                            // (150 - 100) / 200 = 0.25.
                            int heroExpCost = (_boughtHeroData[i].experienceEndLevel - _boughtHeroData[i].experienceStartLevel);
                            // A zero-width range shows a full bar, which also avoids dividing by
                            // zero.
                            if (heroExpCost == 0)
                            {
                                _panelData.heroExpProgress = 1.0f;
                            }
                            else
                            {
                                _panelData.heroExpProgress = (_boughtHeroData[i].experience - (float)_boughtHeroData[i].experienceStartLevel) / heroExpCost;
                            }

                            break;
                        }
                    }
                }
            }

            if ((sections & HeroPanelData.Section.Purchases) != 0)
            {
                // Prices of the first PurchaseHero box for the selected hero; null when no such
                // box exists.
                _panelData.prices = null;
                if (_purchasesData != null)
                {
                    Box box = null;
                    for (int i = 0; i < _purchasesData.Length; ++i)
                    {
                        box = _purchasesData[i];
                        if (box.Item.ItemType != Shared.Meta.Purchases.Item.Type.PurchaseHero)
                        {
                            continue;
                        }

                        short heroID = box.Item.ParamAs<short>("HeroID");
                        if (heroID != _selectedHeroID)
                        {
                            continue;
                        }

                        _panelData.prices = box.Prices;
                        break;
                    }
                }
            }

            return _panelData;
        }

        /// <summary>
        /// Sends one update query per dirty rune set and returns at once; nothing is removed from
        /// the dirty list here. Entries are removed one by one as each success arrives in
        /// OnRuneSetSuccessSavedCallback, unless the set was edited again after its request went
        /// out, and the pending callback fires with Save only once the
        /// list is empty. A failed save leaves its entry in the list, so the callback never fires
        /// and the pending navigation does not happen.
        /// </summary>
        private void SaveAllDirtyRuneSets()
        {
            // Every request carries _selectedHeroID as its heroId, together with the set's name,
            // ID, default flag and rune IDs.
            for (short i = 0; i < _dirtyRuneSets.Count; ++i)
            {
                RuneSetData runeSet = _dirtyRuneSets[i].modifiedRuneSet;

                // Rune IDs are narrowed to byte for the request; RunesMatch compares using the
                // same cast.
                var runes = new byte[runeSet.Runes.Length];
                for (byte j = 0; j < runeSet.Runes.Length; ++j)
                {
                    runes[j] = (byte)runeSet.Runes[j].RuneID;
                }

                var request = new UpdateRuneSetRequest
                {
                    name = runeSet.Name,
                    heroId = _selectedHeroID,
                    runeSetId = runeSet.RuneSetID,
                    isDefault = runeSet.IsDefault,
                    runes = runes
                };

                _metaNetwork.SendQuery(MetaCommand.HeroInfo, 1, request, this)
                    .ResponseHandler(msg =>
                    {
                        // The handler reads the sent request back from the response to find out
                        // which set this answer belongs to.
                        UpdateRuneSetRequest sendRequest = msg.RequestData as UpdateRuneSetRequest;
                        Log.i("SetOrUpdateRuneSet for hero {0} template {1} status {2}", sendRequest.heroId, sendRequest.runeSetId, msg.ResponseState);
                        // On failure the set's name is looked up only for the alert text; its
                        // dirty entry stays in the list.
                        if (msg.ResponseState != Error.ok)
                        {
                            UnitDescription heroDescription = _heroInfoProvider.HeroDescription.GetUnitDescription(_selectedHeroID);

                            string runeSetName = string.Empty;
                            for (short j = 0; j < _runeSetsData.Length; ++j)
                            {
                                if (_runeSetsData[j].HeroID != _selectedHeroID)
                                {
                                    continue;
                                }

                                for (short k = 0; k < _runeSetsData[j].RuneSets.Length; ++k)
                                {
                                    if (_runeSetsData[j].RuneSets[k].RuneSetID == sendRequest.runeSetId)
                                    {
                                        runeSetName = _runeSetsData[j].RuneSets[k].Name;
                                        break;
                                    }
                                }
                            }

                            string message = string.Format(ScriptLocalization.warnings.runset_save_failed_text, runeSetName, heroDescription.DisplayName);
                            ShowFailAlert(message, ScriptLocalization.warnings.runset_save_failed_title);
                        }
                        else
                        {
                            // A set edited again after its request went out is still unsaved. Its
                            // entry stays, and its snapshot takes the runes the server now holds,
                            // so a later discard reverts to the saved state. Example: [4, 9] is
                            // sent, then 9 is replaced by 11 locally; the entry stays with initial
                            // [4, 9] and modified [4, 11].
                            DirtyRuneSetInfo pending = _dirtyRuneSets.Find(x => x.runeSetID == sendRequest.runeSetId);
                            // A missing entry counts as saved, so the empty-list check in
                            // OnRuneSetSuccessSavedCallback still runs.
                            if (pending == null || RunesMatch(pending.modifiedRuneSet, sendRequest.runes))
                            {
                                OnRuneSetSuccessSavedCallback(sendRequest.runeSetId);
                            }
                            else
                            {
                                var savedRunes = new RuneData[sendRequest.runes.Length];
                                for (int n = 0; n < sendRequest.runes.Length; ++n)
                                {
                                    RuneData savedRune = new RuneData();
                                    savedRune.RuneID = sendRequest.runes[n];
                                    savedRunes[n] = savedRune;
                                }
                                pending.initialRuneSet.Runes = savedRunes;
                            }
                        }
                    });
            }
        }

        /// <summary>
        /// Puts each dirty set's pre-edit snapshot back into the selected hero's array, matched by
        /// RuneSetID, then empties the list. A set not found in the array is skipped but still
        /// leaves the list.
        /// </summary>
        private void DiscardAllDirtyRuneSets()
        {
            RuneSetData[] runeSets = null;
            for (byte i = 0; i < _runeSetsData.Length; ++i)
            {
                if (_runeSetsData[i].HeroID == _selectedHeroID)
                {
                    runeSets = _runeSetsData[i].RuneSets;
                    break;
                }
            }

            DirtyRuneSetInfo sourceRuneSet = null;
            for (short j = 0; j < _dirtyRuneSets.Count; ++j)
            {
                sourceRuneSet = _dirtyRuneSets[j];
                for (short i = 0; i < runeSets.Length; ++i)
                {
                    if (runeSets[i].RuneSetID == sourceRuneSet.runeSetID)
                    {
                        runeSets[i] = sourceRuneSet.initialRuneSet;
                        break;
                    }
                }
            }

            _dirtyRuneSets.Clear();
        }

        /// <summary>
        /// Each success response runs this check. With two dirty sets, the first success removes
        /// one entry and the second success empties the list and reports Save.
        /// </summary>
        private void OnRuneSetSuccessSavedCallback(short runeSetID)
        {
            DirtyRuneSetInfo dirty = _dirtyRuneSets.Find(x => x.runeSetID == runeSetID);
            if (dirty != null)
            {
                _dirtyRuneSets.Remove(dirty);
            }

            if (_dirtyRuneSets.Count == 0)
            {
                _dirtyRuneSetCallback(RuneSetUpdateResult.Save);
            }
        }

        /// <summary>
        /// Compares length first, then rune IDs position by position, so order matters: [4, 9] and
        /// [9, 4] do not match.
        /// </summary>
        private static bool RunesMatch(RuneSetData runeSet, byte[] runes)
        {
            if (runeSet.Runes.Length != runes.Length)
            {
                return false;
            }
            for (int i = 0; i < runes.Length; ++i)
            {
                if ((byte)runeSet.Runes[i].RuneID != runes[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the prices of the first PurchaseRune box whose HeroID and RuneID parameters
        /// match the selected hero and the given rune. Returns null when purchases are not loaded
        /// or no box matches.
        /// </summary>
        private Price[] GetRunePrices(short selectedRuneID)
        {
            Price[] prices = null;
            Box box = null;
            if (_purchasesData != null)
            {
                for (int i = 0; i < _purchasesData.Length; ++i)
                {
                    box = _purchasesData[i];
                    if (box.Item.ItemType != Shared.Meta.Purchases.Item.Type.PurchaseRune)
                    {
                        continue;
                    }

                    short heroID = box.Item.ParamAs<short>("HeroID");
                    if (heroID != _selectedHeroID)
                    {
                        continue;
                    }

                    byte runeID = box.Item.ParamAs<byte>("RuneID");
                    if (runeID != selectedRuneID)
                    {
                        continue;
                    }

                    prices = box.Prices;
                    break;
                }
            }
            return prices;
        }

        /// <summary>
        /// Buys the matching rune box with its first price and sends at most one request. On
        /// success the rune is auto-equipped into the selected set through
        /// CheckForRuneEquipOnPurchase, and the Hero, Runes and RuneSets sections are rebuilt.
        /// </summary>
        private void EnableBoughtRune(short boughtRuneID)
        {
            Box box = null;
            for (int i = 0; i < _purchasesData.Length; ++i)
            {
                box = _purchasesData[i];
                if (box.Item.ItemType != Shared.Meta.Purchases.Item.Type.PurchaseRune)
                {
                    continue;
                }

                short heroID = box.Item.ParamAs<short>("HeroID");
                if (heroID != _selectedHeroID)
                {
                    continue;
                }

                byte runeID = box.Item.ParamAs<byte>("RuneID");
                if (runeID != boughtRuneID)
                {
                    continue;
                }

                var buyRequest = new PlayerPurchaseRequest(box.Id, box.Prices[0].Id);
                _metaNetwork.SendQuery(MetaCommand.Purchases, 17, buyRequest, this)
                    .ResponseHandler(response =>
                    {
                        if (response.ResponseState != Error.ok)
                        {
                            UnitDescription heroDescription = _heroInfoProvider.HeroDescription.GetUnitDescription(_selectedHeroID);
                            // The rune name comes from using the rune ID as a position in the
                            // hero's rune list, the same way rune IDs index that list elsewhere
                            // here.
                            string runeName = heroDescription.UnitRunes.Runes[boughtRuneID].Name;
                            string message = string.Format(ScriptLocalization.warnings.rune_resourses_deficit_text, runeName, response.ResponseState.ToString());
                            ShowFailAlert(message, ScriptLocalization.warnings.not_enough_resourses_for_rune_title);
                        }
                        else
                        {
                            CheckForRuneEquipOnPurchase(boughtRuneID, _selectedRuneSetID);
                            RefreshHeroInfo(HeroPanelData.Section.Hero | HeroPanelData.Section.Runes | HeroPanelData.Section.RuneSets);
                        }
                    });
                break;
            }
        }


        private void ShowFailAlert(string message, string title, Action callback = null)
        {
            // Gives the alert a no-op callback when the caller passes none, so the alert always
            // receives a callback.
            if (callback == null)
            {
                callback = () => { };
            }
            GUIAlertController popup = GUIAlertController.CreateWarningAlert(title, message, ScriptLocalization.common.ok_button_text, callback);
            // Blocker priority shows the alert above the current window.
            MonoSingleton<WindowsPool>.Instance.ShowWindow(popup, UISystem.Constants.WindowsPriority.Blocker);
        }

        /// <summary>
        /// Equips a just-bought rune only when the target set has no rune at the same level, so a
        /// purchase never replaces a chosen rune. Example: a bought level-2 rune is added if the
        /// set holds levels 1 and 3 only, and left out if a level-2 rune is present.
        /// </summary>
        private void CheckForRuneEquipOnPurchase(short boughtRuneID, short runeSetID)
        {
            RuneSetData[] runeSets = null;
            byte runeSetIndex = 0;
            int lenuntil = _runeSetsData.Length;
            for (byte i = 0; i < lenuntil; i++)
            {
                if (_runeSetsData[i].HeroID == _selectedHeroID)
                {
                    runeSets = _runeSetsData[i].RuneSets;
                    break;
                }
            }

            // If runeSetID is not among the hero's sets, runeSetIndex stays 0 and the first set is
            // checked.
            lenuntil = runeSets.Length;
            for (byte i = 0; i < lenuntil; ++i)
            {
                if (runeSets[i].RuneSetID == runeSetID)
                {
                    runeSetIndex = i;
                    break;
                }
            }

            RuneSetData selectedRuneSet = runeSets[runeSetIndex];

            UnitDescription heroDescription = _heroInfoProvider.HeroDescription.GetUnitDescription(_selectedHeroID);
            ReadOnlyCollection<IUnitRuneItem> allRunes = heroDescription.UnitRunes.Runes;

            IUnitRuneItem rune1 = allRunes[boughtRuneID];
            IUnitRuneItem rune2;

            bool shouldEquipRune = true;
            lenuntil = selectedRuneSet.Runes.Length;
            for (byte j = 0; j < lenuntil; ++j)
            {
                rune2 = allRunes[selectedRuneSet.Runes[j].RuneID];
                if (rune2.Level == rune1.Level)
                {
                    shouldEquipRune = false;
                    break;
                }
            }

            if (shouldEquipRune)
            {
                ChangeRunesInActiveRuneset(boughtRuneID, runeSetID);
            }
        }

        /// <summary>
        /// Replaces the first rune in the set that shares the equipped rune's level, or appends the
        /// rune when no level matches. Example: set [2 (level 1), 7 (level 2)] with rune 5 at level
        /// 2 becomes [2, 5]; rune 9 at level 3 gives [2, 7, 9].
        /// </summary>
        private void ChangeRunesInActiveRuneset(short equipedRuneID, short runeSetID)
        {
            RuneSetData[] runeSets = null;
            byte runeSetIndex = 0;
            for (byte i = 0; i < _runeSetsData.Length; ++i)
            {
                if (_runeSetsData[i].HeroID == _selectedHeroID)
                {
                    runeSets = _runeSetsData[i].RuneSets;
                    break;
                }
            }

            for (byte i = 0; i < runeSets.Length; ++i)
            {
                if (runeSets[i].RuneSetID == runeSetID)
                {
                    runeSetIndex = i;
                    break;
                }
            }

            // Falls back to the first set when runeSetID does not match, as runeSetIndex starts at
            // 0.
            RuneSetData selectedRuneSet = runeSets[runeSetIndex];

            // A snapshot is taken only on the first edit of a set, so later edits keep the state
            // from before any change. Rune IDs are copied into new RuneData objects in a new
            // array, so in-place edits of the live set do not reach the snapshot.
            DirtyRuneSetInfo dirty = _dirtyRuneSets.Find(x => x.runeSetID == runeSetID);
            if (dirty == null)
            {
                dirty = new DirtyRuneSetInfo();
                dirty.runeSetID = runeSetID;

                RuneSetData tempSet = new RuneSetData();
                tempSet.RuneSetID = selectedRuneSet.RuneSetID;
                tempSet.Name = selectedRuneSet.Name;
                tempSet.IsDefault = selectedRuneSet.IsDefault;

                var tempSetRunes = new RuneData[selectedRuneSet.Runes.Length];
                for (int i = 0; i < selectedRuneSet.Runes.Length; ++i)
                {
                    RuneData tempSetRune = new RuneData();
                    tempSetRune.RuneID = selectedRuneSet.Runes[i].RuneID;
                    tempSetRunes[i] = tempSetRune;
                }
                tempSet.Runes = tempSetRunes;

                dirty.initialRuneSet = tempSet;
                _dirtyRuneSets.Add(dirty);
            }

            UnitDescription heroDescription = _heroInfoProvider.HeroDescription.GetUnitDescription(_selectedHeroID);
            ReadOnlyCollection<IUnitRuneItem> allRunes = heroDescription.UnitRunes.Runes;

            IUnitRuneItem equipedRune = allRunes[equipedRuneID];
            IUnitRuneItem existingEquipedRune;
            bool found = false;
            for (byte i = 0; i < selectedRuneSet.Runes.Length; ++i)
            {
                existingEquipedRune = allRunes[selectedRuneSet.Runes[i].RuneID];
                if (existingEquipedRune.Level == equipedRune.Level)
                {
                    selectedRuneSet.Runes[i].RuneID = equipedRuneID;
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                RuneData newRune = new RuneData();
                newRune.RuneID = equipedRuneID;
                // Appending builds an array one longer, keeps the existing runes in order and puts
                // the new rune last.
                var newRunes = new RuneData[selectedRuneSet.Runes.Length + 1];
                for (byte j = 0; j < selectedRuneSet.Runes.Length; ++j)
                {
                    newRunes[j] = selectedRuneSet.Runes[j];
                }

                newRunes[selectedRuneSet.Runes.Length] = newRune;
                selectedRuneSet.Runes = newRunes;
            }

            // The entry points at the edited set, which SaveAllDirtyRuneSets sends; the set is
            // also stored back into the hero's array.
            dirty.modifiedRuneSet = selectedRuneSet;
            runeSets[runeSetIndex] = selectedRuneSet;
        }

        /// <summary>
        /// Sends a rename that keeps the runes as last saved. For a dirty set, the runes and
        /// default flag come from its pre-edit snapshot, so renaming does not commit unsaved rune
        /// edits. A set that is not dirty sends its current runes.
        /// </summary>
        private void OnRuneSetNameChanged(string value)
        {
            RuneSetData[] runeSets = null;
            byte runeSetIndex = 0;
            for (byte i = 0; i < _runeSetsData.Length; ++i)
            {
                if (_runeSetsData[i].HeroID == _selectedHeroID)
                {
                    runeSets = _runeSetsData[i].RuneSets;
                    break;
                }
            }

            // As in ChangeRunesInActiveRuneset, an unmatched _selectedRuneSetID falls back to the
            // first set.
            for (byte i = 0; i < runeSets.Length; ++i)
            {
                if (runeSets[i].RuneSetID == _selectedRuneSetID)
                {
                    runeSetIndex = i;
                    break;
                }
            }

            RuneSetData selectedRuneSet = runeSets[runeSetIndex];
            byte[] runes = null;
            for (byte i = 0; i < _dirtyRuneSets.Count; ++i)
            {
                if (_dirtyRuneSets[i].runeSetID == _selectedRuneSetID)
                {
                    selectedRuneSet = _dirtyRuneSets[i].initialRuneSet;
                    runes = new byte[selectedRuneSet.Runes.Length];
                    for (byte j = 0; j < selectedRuneSet.Runes.Length; ++j)
                    {
                        runes[j] = (byte)selectedRuneSet.Runes[j].RuneID;
                    }
                    break;
                }
            }

            if (runes == null)
            {
                runes = new byte[selectedRuneSet.Runes.Length];
                for (byte i = 0; i < selectedRuneSet.Runes.Length; ++i)
                {
                    runes[i] = (byte)selectedRuneSet.Runes[i].RuneID;
                }
            }

            var request = new UpdateRuneSetRequest
            {
                name = value,
                heroId = _selectedHeroID,
                runeSetId = _selectedRuneSetID,
                isDefault = selectedRuneSet.IsDefault,
                runes = runes
            };

            // On success OnRuneSetNameChangedCallback rebuilds the rune sets; on failure the error
            // is logged with the set and hero names and an alert is shown.
            _metaNetwork.SendQuery(MetaCommand.HeroInfo, 1, request, this)
                .ResponseHandler(msg =>
                {
                    UpdateRuneSetRequest sendRequest = msg.RequestData as UpdateRuneSetRequest;
                    Log.i("SetOrUpdateRuneSet for hero {0} template {1} status {2}", sendRequest.heroId, sendRequest.runeSetId, msg.ResponseState);

                    if (msg.ResponseState != Error.ok)
                    {
                        UnitDescription heroDescription = _heroInfoProvider.HeroDescription.GetUnitDescription(_selectedHeroID);

                        string runeSetName = string.Empty;
                        for (short j = 0; j < _runeSetsData.Length; ++j)
                        {
                            if (_runeSetsData[j].HeroID != _selectedHeroID)
                            {
                                continue;
                            }

                            for (short k = 0; k < _runeSetsData[j].RuneSets.Length; ++k)
                            {
                                if (_runeSetsData[j].RuneSets[k].RuneSetID == sendRequest.runeSetId)
                                {
                                    runeSetName = _runeSetsData[j].RuneSets[k].Name;
                                    break;
                                }
                            }
                        }

                        Log.e(string.Format("Cannot save rune set {0} for hero {1}. Error - {2}", runeSetName, heroDescription.DisplayName, msg.ResponseState.ToString()));
                        ShowFailAlert(ScriptLocalization.warnings.runset_name_failed_text, ScriptLocalization.warnings.runset_name_failed_title);
                    }
                    else
                    {
                        OnRuneSetNameChangedCallback(sendRequest.runeSetId);
                    }
                });
        }

        /// <summary>
        /// Reapplies dirty rune edits onto the stored sets, then rebuilds only the RuneSets
        /// section.
        /// </summary>
        private void OnRuneSetNameChangedCallback(short runeSetID)
        {
            ApplyDirtyRuneSetsData();
            RefreshHeroInfo(HeroPanelData.Section.RuneSets);
        }

        /// <summary>
        /// Matches each dirty entry to the selected hero's sets by RuneSetID. It copies the set's
        /// current name into both the snapshot and the modified copy, then puts the modified runes
        /// onto the set. Example: set 5 arrives named "A" with runes [1, 2] while entry 5 holds
        /// modified [1, 3]; both copies are named "A" and set 5 shows [1, 3].
        /// </summary>
        private void ApplyDirtyRuneSetsData()
        {
            RuneSetData[] runeSets = null;
            for (byte i = 0; i < _runeSetsData.Length; ++i)
            {
                if (_runeSetsData[i].HeroID == _selectedHeroID)
                {
                    runeSets = _runeSetsData[i].RuneSets;
                    break;
                }
            }

            for (byte i = 0; i < _dirtyRuneSets.Count; ++i)
            {
                for (byte j = 0; j < runeSets.Length; ++j)
                {
                    if (_dirtyRuneSets[i].runeSetID == runeSets[j].RuneSetID)
                    {
                        _dirtyRuneSets[i].initialRuneSet.Name = runeSets[j].Name;
                        _dirtyRuneSets[i].modifiedRuneSet.Name = runeSets[j].Name;
                        runeSets[j].Runes = _dirtyRuneSets[i].modifiedRuneSet.Runes;
                    }
                }
            }
        }
    }
}
