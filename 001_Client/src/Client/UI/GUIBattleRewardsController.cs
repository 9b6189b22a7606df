/*
 * Turns a rewards response into the two lists the battle rewards view shows: resource rewards and
 * hero experience rewards. Setting RewardsResponse rebuilds both lists and pushes them to the view
 * at once, so the view must already be attached by then. Base rewards are sorted by type, then win
 * rewards are merged into them by subtype. Last, each experience entry is matched to a rewarded
 * hero to attach that hero and an icon. The proceed button raises OnProceed while the window is
 * shown.
 */
using static Shared.Battle.Common;
using Client.UI.Quests;
using UISystem;
using Client;
using System.Collections.Generic;
using Shared.Protocol.Rewards;
using Shared.Protocol.PlayerContext;

namespace Client.UI {
	public class GUIBattleRewardsController : BaseWindowController {
		#region implemented abstract members of BaseWindowController

		public System.Action OnProceed;

		public GUIBattleRewardsController(Descriptions descriptions) : base(null, global::UISystem.Constants.WindowType.BattleRewards) {
			heroDescriptions = descriptions;
		}

		public RewardsResponse RewardsResponse {
			set {
				rewardsResponse = value;
				// The lists are rebuilt on every assignment, and there is no getter, so the
				// response is only read back through the private field.
				reloadData();
			}
		}

		GUIBattleRewardsView BattleRewardsView {
			get { return View as GUIBattleRewardsView; }
		}

		public override void OnWindowWillShow ()
		{
			BattleRewardsView.ProceedButton.onClick.AddListener(onProceedButtonClicked);
		}

		public override void OnWindowWillHide ()
		{
			BattleRewardsView.ProceedButton.onClick.RemoveListener(onProceedButtonClicked);
		}

		private void reloadData() {
			processResponse();

			BattleRewardsView.SetRewards(currencyRewards, experienceRewards);
		}

		private void processResponse() {

			// These two loops only log hero experience subtypes and change no state.
			for (int i = 0, count = rewardsResponse.BaseRewards.Length; i < count; i++) {
				if(rewardsResponse.BaseRewards[i].Type == RewardType.HeroExperience){
					Log.d ("HERO REWARD {0}", rewardsResponse.BaseRewards[i].Subtype);
				}
			}
			if (rewardsResponse.WinRewards != null)
			{
                for (int i = 0, count = rewardsResponse.WinRewards.Length; i < count; i ++)
                {
                    if (rewardsResponse.WinRewards[i].Type == RewardType.HeroExperience)
                    {
                        Log.d("HERO WIN REWARD {0}", rewardsResponse.WinRewards[i].Subtype);
                    }
                }
			}
			


			// Clearing first makes each reload start from scratch instead of appending to the
			// previous lists.
			currencyRewards.Clear();
			experienceRewards.Clear();

			// Base rewards are appended as they come, without merging, and any type other than the
			// two handled ones is logged and dropped.
			foreach (var reward in rewardsResponse.BaseRewards){

				switch (reward.Type) {
				case RewardType.HeroExperience:
					experienceRewards.Add(new HeroRewardInfo() {Reward = reward});
					break;
				case RewardType.Resources:
					currencyRewards.Add(reward);
					break;
				default:
					Log.e("Unsupported reward type {0}", reward.Type);
					break;
				}
			}

			if (rewardsResponse.WinRewards != null) {
				foreach (var reward in rewardsResponse.WinRewards) {

					bool found = false;

					switch (reward.Type) {
					case RewardType.HeroExperience:
						// A win reward whose subtype matches an existing entry adds its Value to
						// that entry. For example, a base 100 xp and a win 50 xp for one hero give
						// a single 150 xp entry, while a win reward for a new subtype becomes a
						// new entry.
						for (int j = 0, count = experienceRewards.Count; j < count; j++) {
							if (experienceRewards[j].Reward.Subtype == reward.Subtype) {
								experienceRewards[j].Reward.Value += reward.Value;
								found = true;
								break;
							}
						}
						if (!found) {
							experienceRewards.Add(new HeroRewardInfo() {Reward = reward});
						}
						break;
					case RewardType.Resources:
						for (int j = 0, count = currencyRewards.Count; j < count; j++) {
							if (currencyRewards[j].Subtype == reward.Subtype) {
								currencyRewards[j].Value += reward.Value;
								found = true;
								break;
							}
						}
						if (!found) {
							currencyRewards.Add(reward);
						}
						break;
					default:
						Log.e("Unsupported reward type {0}", reward.Type);
						break;
					}
				}
			}

			// RewardedHeroes is read without a null check, so the response must carry it.
			int heroCount = rewardsResponse.RewardedHeroes.Length;
			for (int i = 0, count = experienceRewards.Count; i < count; i++) {

				var heroReward = experienceRewards[i];
				short subtype = heroReward.Reward.Subtype;

				for (int n = 0; n < heroCount; ++n) {

					if (rewardsResponse.RewardedHeroes[n].Id == subtype) {
						string path = heroDescriptions.GetUnitDescription(subtype).GetSkinData(
							UnitSkinDataKind.Icon64x64, 0);
						
						// The entry is replaced rather than edited, keeping the merged Reward and
						// adding the matching hero and its 64x64 icon. Entries with no matching
						// hero keep Hero and Icon unset.
						experienceRewards[i] = new HeroRewardInfo() {
							Reward = experienceRewards[i].Reward,
							Hero = rewardsResponse.RewardedHeroes [n],
							Icon = ResourceSystem.Instance.LoadAsset<UnityEngine.Sprite> (path)
						};
						// Only the first hero with a matching Id is used.
						break;
					}
				}
			}

		}

		#endregion

		#region Logic

		/// <summary>
		/// OnProceed is a plain delegate, so the null check skips the call when nobody subscribed.
		/// </summary>
		private void onProceedButtonClicked() {
			if (OnProceed != null) {
				OnProceed();
			}
		}

		#endregion

		private RewardsResponse rewardsResponse;
		private Descriptions heroDescriptions;

		/// <summary>
		/// Filled by processResponse and handed to the view on every reload.
		/// </summary>
		private List<RewardInfo> currencyRewards = new List<RewardInfo>();
		private List<HeroRewardInfo> experienceRewards = new List<HeroRewardInfo>();

	}
}
