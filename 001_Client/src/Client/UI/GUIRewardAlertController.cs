/*
 * Shows a reward popup built on the alert controller, whose GUIRewardAlertView fills a panel with
 * reward slots. CreateReward sets the title, a fixed title highlight color, the rewards and a
 * single cancel button that hides the window before running the optional callback.
 * ConvertItemsToRewards turns purchased items into the RewardInfo array those slots are built
 * from.
 */
using UnityEngine;

using System;
using System.Linq;
using System.Collections.Generic;

using UISystem;

namespace Client.UI
{
	using RewardResourcesSubtype = Shared.Protocol.Rewards.RewardResourcesSubtype;
	using RewardInfo = Shared.Protocol.Rewards.RewardInfo;
	using RewardType = Shared.Protocol.Rewards.RewardType;
	
	public class GUIRewardAlertController : GUIAlertController
    {
        private GUIRewardAlertView _localView;

        private static readonly Color REWARD_HIGHLIGHT_COLOR = new Color(53.0f/255.0f, 163.0f/255.0f, 1.0f);


		/// <summary>
		/// Maps resource parameter names to reward subtypes; a resource parameter whose name is not
		/// listed here makes the lookup below throw KeyNotFoundException.
		/// </summary>
		private static Dictionary<string, RewardResourcesSubtype> resourceMap = new Dictionary<string, RewardResourcesSubtype>() {
			{ "Coins",	RewardResourcesSubtype.Soft },
			{ "Gems", 	RewardResourcesSubtype.Hard },
			{ "Rare", 	RewardResourcesSubtype.Rare },
			{ "Uncom",	RewardResourcesSubtype.Uncom }
		};

		public GUIRewardAlertController(UIData data, UISystem.Constants.WindowType type)
			: base(data, type)
		{
		}

        /// <summary>
        /// Kept apart from the base class's cached view because SetRewards needs the
        /// GUIRewardAlertView type.
        /// </summary>
        private GUIRewardAlertView localView
        {
            get
            {
                if (_localView == null)
                {
                    _localView = View as GUIRewardAlertView;
                }
                return _localView;
            }
        }

		public static GUIRewardAlertController CreateReward(string title, RewardInfo[] rewards, IHeroIconProvider iconProvider, string buttonText = "Collect", System.Action callback = null)
		{
			GUIRewardAlertController ctrl = new GUIRewardAlertController(null, UISystem.Constants.WindowType.GUI_RewardAlert);
			// Setup without an icon hides the alert icon, leaving the reward slots as the content.
			ctrl.Setup(title);
			ctrl.SetTitleHighlightColor(REWARD_HIGHLIGHT_COLOR);
			ctrl.SetRewards(rewards, iconProvider);
			ctrl.SetupCancelButton(buttonText, delegate()
			{
				ctrl.HideWindow();
				if (callback != null)
				{
					callback();
				}
			});
			
			return ctrl;
		}

		public static RewardInfo[] ConvertItemsToRewards(Shared.Meta.Purchases.Item[] items)
		{
			List<RewardInfo> rewards = new List<RewardInfo>();
			foreach(var item in items)
			{
				switch(item.ItemType)
				{
				case Shared.Meta.Purchases.Item.Type.PurchaseResources:
				{
					for(int i=0; i<item.ItemParams.Length; i++)
					{
						// Zero amounts produce no reward: a Coins parameter of 100 and a Gems
						// parameter of 0 give a single Soft reward of 100.
						if(item.ItemParams[i].LongValue == 0)
							continue;
						RewardInfo info = new RewardInfo();
						info.Type = RewardType.Resources;
						info.Value = (int)item.ItemParams[i].LongValue;
						info.Subtype = (short)resourceMap[item.ItemParams[i].Name];
						rewards.Add(info);
					}
					break;
				}
				case Shared.Meta.Purchases.Item.Type.PurchaseHero:
				{
					for(int i=0; i<item.ItemParams.Length; i++)
					{
						RewardInfo info = new RewardInfo();
						info.Type = RewardType.Hero;
						// Hero cards carry no quantity; the hero id is stored in Subtype, cast
						// down to short.
						info.Value = -1;
						info.Subtype = (short)item.ItemParams[i].LongValue;
						rewards.Add(info);
					}
					break;
				}
				// Item types other than resources and heroes add no rewards.
				default:
					break;
				}
			}

			return rewards.ToArray();
		}

		public void SetRewards(RewardInfo[] rewards, IHeroIconProvider iconProvider)
		{
			localView.SetRewards(rewards, iconProvider);
		}

		public override string GetPathToView()
	    {
		    return "Assets/_DATA/GUI/windows/Popup/Reward/GUI_RewardAlert.prefab";
		}

	    public override string ToString()
	    {
		    if (localView == null)
			    return base.ToString();
			return localView.ToString();
		}
	}
}
