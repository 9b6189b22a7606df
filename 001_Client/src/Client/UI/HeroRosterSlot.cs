/*
 * Scroll cell for one hero card, filled from a HeroRosterSlotInfo; a click on its select button
 * calls the info's callback with the stored hero ID.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using UISystem;
using Color = UnityEngine.Color;

namespace Client.UI
{
	public class HeroRosterSlot : UIScrollViewCell
	{
		[Header("Common section")]
		[SerializeField] protected Image _imgHeroPortrait;
		[SerializeField] protected TextMeshProUGUI _lblHeroName;
		[SerializeField] private Image _imgHeroCardSeparator;
		[SerializeField] protected Image _imgHeroRole;
		[SerializeField] private UIButtonView _btnSelectHero;


		[Header("Owned hero section")]		
		[SerializeField] private GameObject _objOwnedHeroPanel;
		[SerializeField] protected TextMeshProUGUI _lblHeroLevel;

		[Header("Not owned hero section")]
		[SerializeField] private Color _clrNotOwnedHero;
		[SerializeField] private GameObject _objNotOwnedHeroPanel;
		[SerializeField] private TextMeshProUGUI _lblHeroPrice;
		[SerializeField] private Image _imgHeroCardLock;

		private Action<short> _onBtnClick = null;
		private short _heroID;

		public override void Show(int priority)
		{
			base.Show(priority);
			// Removing before adding keeps a single subscription even if Show is called twice.
			_btnSelectHero.Command.Clicked -= OnButtonSelectHeroClick;
			_btnSelectHero.Command.Clicked += OnButtonSelectHeroClick;
		}

		public override void Hide()
		{
			_btnSelectHero.Command.Clicked -= OnButtonSelectHeroClick;
			base.Hide();
		}

		public void UpdateCellData(HeroRosterSlotInfo data)
		{			
			UpdateSlotWithInfo(data);
		}

		void UpdateSlotWithInfo(HeroRosterSlotInfo info)
		{
			_heroID = info.ID;
			_lblHeroName.text = info.heroName;
			_imgHeroPortrait.sprite = ResourceSystem.Instance.LoadAsset<Sprite>(info.heroPortraitPath);
			// Reset to white because cells are reused; the not-owned branch tints it again.
			_imgHeroPortrait.color = Color.white;
			_imgHeroRole.sprite = ResourceSystem.Instance.LoadAsset<Sprite>(info.heroRoleIconPath);			
			_imgHeroCardSeparator.color = ColorFromSharedColor(info.foregroundColor);

			// heroPrice 0 means owned and shows the level; any other value shows the lock and
			// price panel.
			if (info.heroPrice == 0)
			{
				_objOwnedHeroPanel.SetActive(true);
				_objNotOwnedHeroPanel.SetActive(false);
				_imgHeroCardLock.enabled = false;
				_lblHeroLevel.text = string.Format(I2.Loc.ScriptLocalization.Get("hero_roster_screen/level_label_format"), info.heroLevel);
			}
			else
			{
				_imgHeroPortrait.color = _clrNotOwnedHero;
				_objOwnedHeroPanel.SetActive(false);
				_objNotOwnedHeroPanel.SetActive(true);
				_imgHeroCardLock.enabled = true;
				string priceString = " -- ";
				// A negative price, which the roster controller sets when no price was found,
				// shows the placeholder text instead.
				if (info.heroPrice > 0)
				{
					priceString = string.Format("{0}", info.heroPrice);
				}
				_lblHeroPrice.text = priceString;
			}

			// Stored on each data update, so a reused cell calls the handler of its latest hero.
			_onBtnClick = info.onHeroSlotClick;
		}
		
		void OnButtonSelectHeroClick(View button)
		{
			if (_onBtnClick != null)
			{
				_onBtnClick(_heroID);
			}
		}

		/// <summary>
		/// Scales each byte channel to 0..1; for example 255 becomes 1 and 51 becomes 0.2.
		/// </summary>
		Color ColorFromSharedColor(UnityEngine.Color32 color)
		{
			return new Color
			{
				r = color.r / 255f,
				g = color.g / 255f,
				b = color.b / 255f,
				a = color.a / 255f
			};
		}
	}
}
