/*
 * Lists rewards in the alert popup as pooled SmallRewardSlot cells under a panel. SetRewards
 * spawns one slot per reward from the pool of the scene holding the UI root, chooses a currency or
 * hero image and sets the quantity. Hide returns every slot to the pool before hiding the alert.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

namespace Client.UI
{
	using RewardInfo = Shared.Protocol.Rewards.RewardInfo;
	using RewardType = Shared.Protocol.Rewards.RewardType;
	using RewardResourcesSubtype = Shared.Protocol.Rewards.RewardResourcesSubtype;

	public class GUIRewardAlertView : GUIAlertView
	{
		[SerializeField] [Header("Rewards")] Transform _trRewardPanel;
		[SerializeField] string _rewardSlotPath;
		private List<SmallRewardSlot> _rewardSlots = new List<SmallRewardSlot>();

		public override void Hide()
		{
			// The count is taken once and index 0 is removed on each pass, so the loop empties the
			// list even as it shrinks.
			for (int i = _rewardSlots.Count, j = 0; j < i; ++j)
			{
				GameObjectsPool.SafeDespawn(_rewardSlots[0].gameObject);
				_rewardSlots.RemoveAt(0);
			}

			base.Hide();
		}

		public void SetRewards(RewardInfo[] rewards, IHeroIconProvider iconProvider)
		{
			int count = rewards.Length;
			SmallRewardSlot slot = null;

			GameObjectsPool pool = GameObjectsPool.InstanceForScene(MonoSingleton<UISystem.WindowsPool>.Instance.RootUIPanel.gameObject.scene);
			for (int i = 0; i < count; ++i)
			{
				slot = pool.SpawnAndReturnComponent<SmallRewardSlot>(this._rewardSlotPath);
				switch (rewards[i].Type)
				{
				case RewardType.Resources:
					slot.Image = SmallRewardSlot.ImageForCurrency((RewardResourcesSubtype)rewards[i].Subtype);
				break;
				case RewardType.Hero:
					// Heroes, also those of purchased hero cards, use the hero icon, looked up by Subtype.
					slot.Image = iconProvider.IconForHero(rewards[i].Subtype);
					break;
				default:
					// An unknown type is logged and the slot is still added with its quantity, but
					// its image is not set here.
					Log.e("new reward type");
					break;
				}
				// For hero cards this sets a quantity of -1, as built by ConvertItemsToRewards.
				slot.Quantity = rewards[i].Value;
				slot.transform.SetParent(this._trRewardPanel, false);
				_rewardSlots.Add(slot);
			}
		}

		public override string ToString()
		{
			return base.ToString();
		}
	}
}
