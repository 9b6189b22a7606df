/*
 * Builds the hero roster list by merging owned heroes from HeroData, every hero-class unit from
 * the description provider and hero purchase boxes into slot infos, filtered by the role of the
 * active tab. UpdateHeroData, UpdatePurhcaseData and tab changes all call ReloadScroll, which
 * rebuilds _slotsInfo and _indexMap and resets the scroll view once ShowWindow has set the view.
 * The scroll view then pulls cells through GetCellsCount and UpdateCellAtIndex, and each slot
 * click reaches OnHeroCardClicked. Owned heroes come first and unowned ones after.
 */
using System;
using static Shared.Battle.Common;
using Shared.Battle;
using static Shared.Meta.Purchases;
using UISystem;
using UnityEngine;
using System.Collections.Generic;

namespace Client.UI
{
	public class GUIHeroRosterScreenController : BaseWindowController, IScrollViewDataSource, IDynamicScrollViewDataSource, IScrollViewDelegate, ITabViewDelegate
	{
		private GUIHeroRosterScreenView _screenView = null;
		private short[] _boughtHeroesID = null;
		/// <summary>
		/// Hero IDs in display order; cell index i shows the slot whose ID is _indexMap[i].
		/// </summary>
		private short[] _indexMap = null;
		/// <summary>
		/// Rebuilt from scratch on every UpdateScrollData; heroPrice 0 marks an owned hero and -1
		/// an unowned hero with no price found.
		/// </summary>
		private List<HeroRosterSlotInfo> _slotsInfo = null;
		private HeroData[] _heroData = null;
		private Box[] _purchasesData = null;
		private CharacterRole _filterRole = CharacterRole.Undefined;
		private readonly IHeroDescriptionProvider _heroDescriptionProvider;

		/// <summary>
		/// Starts as an empty lambda so it can be invoked with no subscriber attached.
		/// </summary>
		public Action<short> OnHeroCardClicked = (short a) => {
		};

		public GUIHeroRosterScreenController(IHeroDescriptionProvider heroDescriptionProvider)
			: base(null, UISystem.Constants.WindowType.GUI_2_14_heroroster_screen)
		{
			this._heroDescriptionProvider = heroDescriptionProvider;
		}

		void ITabViewDelegate.OnContentChanged(int tabNumber)
		{
			// Tab 0 shows all roles and tabs 1 to 3 pick one role; any other number keeps the
			// current filter but still reloads the list.
			switch (tabNumber)
			{
				case 0:
					this._filterRole = CharacterRole.Undefined;
					break;
				case 1:
					this._filterRole = CharacterRole.Assasin;
					break;
				case 2:
					this._filterRole = CharacterRole.Warrior;
					break;
				case 3:
					this._filterRole = CharacterRole.Specialist;
					break;

			}
			this.ReloadScroll();
		}

		void IScrollViewDelegate.CellWillDraw(UIScrollViewCell cell)
		{
		}

		void IScrollViewDelegate.CellWillHide(UIScrollViewCell cell)
		{
		}

		void IScrollViewDelegate.TableReloaded()
		{
		}

		string IDynamicScrollViewDataSource.GetCellTypeKeyForIndex(int index)
		{
			return "slot";
		}

		int IScrollViewDataSource.GetCellsCount()
		{
			return _indexMap.Length;
		}

		/// <summary>
		/// Finds the slot info by ID with a linear search of _slotsInfo; if an ID appears twice,
		/// the first match wins.
		/// </summary>
		void IScrollViewDataSource.UpdateCellAtIndex(UIScrollViewCell cell, int index)
		{
			((HeroRosterSlot)cell).UpdateCellData(_slotsInfo.Find(x => { return x.ID == _indexMap [index]; }));
		}

		public override string GetPathToView()
		{
			return "Assets/_DATA/GUI/windows/2_14_heroroster_screen/GUI_2_14_heroroster_screen.prefab";
		}

		public void UpdateHeroData(HeroData[] data)
		{
			_heroData = data;
			ReloadScroll();
		}

		public void UpdatePurhcaseData(Box[] data)
		{
			_purchasesData = data;
			ReloadScroll();
		}

		public override void ShowWindow(int priority)
		{
			base.ShowWindow(priority);
			// Each opening resets the filter to all roles and selects tab 0; this controller
			// serves as scroll data source, scroll delegate and tab delegate.
			_filterRole = CharacterRole.Undefined;
			_screenView = (View as GUIHeroRosterScreenView);
			_screenView.heroScrollView.Setup(this, this);
			_screenView.Show(_screenView.transform.GetSiblingIndex());
			_screenView.InitTabView(this);
			_screenView.SetActiveTab(0);
		}

		public override void HideWindow()
		{
			_screenView.Hide();
			base.HideWindow();
		}

		void OnClickBtnHeroInfo(short heroID)
		{
			OnHeroCardClicked(heroID);
		}

		private void ReloadScroll()
		{
			UpdateScrollData();
			// Data that arrives before ShowWindow only rebuilds the cached lists; the scroll view
			// is reset once a view exists.
			if (_screenView != null)
			{
				_screenView.heroScrollView.Reset();
			}
		}

		private void UpdateScrollData()
		{

			List<short> indexes = new List<short>();

			_boughtHeroesID = new short[_heroData == null ? 0 : _heroData.Length];			
			List<short> slotsWithoutHeroes = new List<short>();

			// With no provider this returns before _slotsInfo and _indexMap are rebuilt, so they
			// keep their previous contents.
			if (_heroDescriptionProvider == null)
			{
				return;

			}
			// Starts with every hero-class unit that passes the role filter; owned heroes are
			// removed from this list below, leaving only unowned ones.
			foreach (var keyValue in _heroDescriptionProvider.HeroDescription.UnitDescriptions)
			{
				if (keyValue.Value.ClassType == UnitClassType.Hero)
				{					
					if (_filterRole == CharacterRole.Undefined || _filterRole == keyValue.Value.CharacterRole)
					{						
						slotsWithoutHeroes.Add(keyValue.Key);					
					}
				}
			}

			if (_slotsInfo == null)
			{
				_slotsInfo = new List<HeroRosterSlotInfo>();			
			}
			_slotsInfo.Clear();

			if (_heroData != null)
			{
				// Owned heroes are added in the order of _heroData, so they lead _indexMap.
				for (int i = 0; i < _heroData.Length; i++)
				{					
					UnitDescription unitDescription = _heroDescriptionProvider.HeroDescription.GetUnitDescription(_heroData[i].ID);				

					if (_filterRole != CharacterRole.Undefined && _filterRole != unitDescription.CharacterRole)
					{						
						continue; 
					}					
					indexes.Add(_heroData[i].ID);
					_boughtHeroesID[i] = _heroData[i].ID;
					slotsWithoutHeroes.Remove(_heroData[i].ID);

					HeroRosterSlotInfo info = new HeroRosterSlotInfo();
					info.ID = _heroData[i].ID;
					info.heroLevel = _heroData[i].Level;
					info.heroPower = 42;
					info.heroName = unitDescription.DisplayName;
					info.heroPortraitPath = unitDescription.GetSkinData(UnitSkinDataKind.IconFullPortrait, 0);
					info.heroRoleIconPath = unitDescription.GetIconRolePath();
					info.backgroundColor = unitDescription.BackgroundColor;
					info.foregroundColor = unitDescription.ForegroundColor;
					info.onHeroSlotClick = OnClickBtnHeroInfo;
					info.heroPrice = 0;
					_slotsInfo.Add(info);
				}
			}

			for (int i = 0; i < slotsWithoutHeroes.Count; i++)
			{
				UnitDescription unitDescription = _heroDescriptionProvider.HeroDescription.GetUnitDescription(slotsWithoutHeroes[i]);

				if (_filterRole != CharacterRole.Undefined && _filterRole != unitDescription.CharacterRole)
				{					
					continue; 
				}				
				indexes.Add(slotsWithoutHeroes[i]);
				HeroRosterSlotInfo info = new HeroRosterSlotInfo();
				info.ID = slotsWithoutHeroes[i];
				info.heroLevel = 0;
				info.heroPower = 42;
				info.heroName = unitDescription.DisplayName;
				info.heroPortraitPath = unitDescription.GetSkinData(UnitSkinDataKind.IconFullPortrait, 0);
				info.heroRoleIconPath = unitDescription.GetIconRolePath();
				info.backgroundColor = unitDescription.BackgroundColor;
				info.foregroundColor = unitDescription.ForegroundColor;
				info.onHeroSlotClick = OnClickBtnHeroInfo;
				// Stays -1 unless a matching purchase box supplies a price; the slot then shows a
				// placeholder instead of a number.
				info.heroPrice = -1;
				Box boxForHero = null;

				if (_purchasesData != null)
				{
					// Takes the first PurchaseHero box whose HeroID parameter matches this hero,
					// then its first non-zero UncomValue. Example: prices with UncomValue 0 then
					// 250 give heroPrice 250; if every value is 0 the price stays -1.
					for (int p = 0; p < _purchasesData.Length; p++)
					{
						boxForHero = _purchasesData[p];
						if (boxForHero.Item.ItemType != Shared.Meta.Purchases.Item.Type.PurchaseHero)
						{							
							continue;
						}
						short heroID = boxForHero.Item.ParamAs<short>("HeroID");
						if (heroID == slotsWithoutHeroes[i])
						{							
							for (int j = 0; j < boxForHero.Prices.Length; j++)
							{
								if (boxForHero.Prices[j].UncomValue != 0)
								{
									info.heroPrice = boxForHero.Prices[j].UncomValue;
									break;
								}
							}
							break;
						} 
					}					
				}

				_slotsInfo.Add(info);
			}

			_indexMap = indexes.ToArray();
		}
	}
}
