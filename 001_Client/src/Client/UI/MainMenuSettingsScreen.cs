/*
 * Modal settings screen. Init gathers the battle server address, build version, bundle version and
 * resource hash into UIData for GUISettingsScreenController. The screen also serves as its hero
 * icon provider. Show hooks the back button and Hide unhooks it, and a back click asks the screen
 * holder to hide this screen type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static Shared.Battle.Common;

namespace Client.UI
{
	public class MainMenuSettingsScreen : MainMenuBaseScreen, IHeroIconProvider
	{
		private GUISettingsScreenController _screenController;


		public MainMenuSettingsScreen(IScreenHolder screenHolder, IContextHolder contextHolder) : base(screenHolder, contextHolder)
		{
			_type = ScreenType.Settings;
			_isModal = true;
		}

		/// <summary>
		/// Uses skin data of kind Icon64x64 at index 0 from the hero's unit description and loads
		/// it as a Sprite through ResourceSystem.
		/// </summary>
		Sprite IHeroIconProvider.IconForHero(short heroID)
		{
			var unitDescription = _contextHolder.heroInfoProvider.HeroDescription.GetUnitDescription(heroID);

			var resource = unitDescription.GetSkinData(UnitSkinDataKind.Icon64x64, 0);
			var sprite = ResourceSystem.Instance.LoadAsset<Sprite>(resource);

			return sprite;
		}

		protected override UISystem.BaseWindowController screenController
		{
			get { return _screenController; }
		}

		public override void Init()
		{
			base.Init();

			var data = new UISystem.UIData(new Dictionary<string, object>
				{
					{ "serverAddress", _contextHolder.playerData.BattleServerInfo.Get().ServerAddress},
					{ "applicationVersion", MonoSingleton<Director>.Instance.GameConfig.BuildVersion.Get() },
					{ "bundlesVersion", ResourceSystem.Instance.Version },
					{ "importantResourceHash", ResourceSystem.Instance.ImportantResourceHash },
				});

			_screenController = new GUISettingsScreenController(data, _contextHolder.playerData, _contextHolder.network, _contextHolder.statistics.PromoCodeActivation, this);
		}

		/// <summary>
		/// The back handler is attached before the window is shown at Default priority, and Hide
		/// detaches it again before the controller is dropped.
		/// </summary>
		public override void Show()
		{
			_screenController.OnBtnBackClick += HandleBtnBackClicked;
			MonoSingleton<UISystem.WindowsPool>.Instance.ShowWindow(_screenController, UISystem.Constants.WindowsPriority.Default);
		}

		public override void Hide()
		{
			_screenController.OnBtnBackClick -= HandleBtnBackClicked;
			base.Hide();
			_screenController = null;
		}

		private void HandleBtnBackClicked()
		{
			_screenHolder.HideScreen(_type);
		}
	}
}
