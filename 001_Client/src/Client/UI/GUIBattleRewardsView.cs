/*
 * Shows the reward lists in fixed arrays of serialized slots. Each list fills slots from the
 * start, and slots past the list's length are hidden. A list longer than its slot array is cut
 * off: five currency rewards with three slots show only the first three.
 */
using Client.UI.Quests;
using UISystem;
using Shared.Protocol.Rewards;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Shared.Protocol.PlayerContext;

namespace Client.UI {
	public class GUIBattleRewardsView : View {

		public Button ProceedButton;

		[SerializeField]
		private SmallRewardSlot[] currencyRewardSlots;
        [SerializeField]
		private ExperienceRewardSlot[] experienceRewardSlots;

		public void SetRewards(List<RewardInfo> currencyRewards, List<HeroRewardInfo> experienceRewards) {

			setCurrencyRewards(currencyRewards);
			setExperienceRewards(experienceRewards);
		}

		private void setCurrencyRewards(List<RewardInfo> currencyRewards) {
			int count = System.Math.Min(currencyRewards.Count, currencyRewardSlots.Length);

			for (int i = 0; i < count; i++) {
				currencyRewardSlots[i].gameObject.SetActive(true);

				// Only resource rewards get an image. The subtype is narrowed to byte before it is
				// cast to the currency subtype.
				if (currencyRewards [i].Type == RewardType.Resources) {
					currencyRewardSlots [i].Image = SmallRewardSlot.ImageForCurrency(
						(RewardResourcesSubtype)(byte)currencyRewards [i].Subtype);
				} else {
					Log.e("Impossible situation");
				}
				// The quantity is set even when the type check above fails.
				currencyRewardSlots[i].Quantity = currencyRewards[i].Value;
			}

			// Hides the leftover slots, so entries from an earlier, longer list don't stay
			// visible.
			for (int i = count, count2 = currencyRewardSlots.Length; i < count2; i++) {
				currencyRewardSlots[i].gameObject.SetActive(false);
			}
		}

		private void setExperienceRewards(List<HeroRewardInfo> heroRewards) {
            
			int count = System.Math.Min(heroRewards.Count, experienceRewardSlots.Length);

			for (int i = 0; i < count; i++) {
                
				experienceRewardSlots[i].gameObject.SetActive(true);

				experienceRewardSlots[i].Icon = heroRewards[i].Icon;
				experienceRewardSlots[i].Experience = heroRewards[i].Reward.Value;
				// Level and progress are shown only when the reward has a Hero set.
				if (heroRewards[i].Hero != null) {
					experienceRewardSlots[i].Level = heroRewards[i].Hero.Level;
					experienceRewardSlots[i].Progress = heroRewards[i].Hero.Progress;
				}

			}

			for (int i = count, count2 = experienceRewardSlots.Length; i < count2; i++) {
				experienceRewardSlots[i].gameObject.SetActive(false);
			}
		}
	}
}
