/*
 * Scroll-view cell showing one quest; the controller pushes title, description, progress,
 * completion state and rewards into its labels, bar and reward slots through write-only
 * properties. Pressing the complete button reports SlotID through OnComplete, and Hide clears that
 * handler so a reused cell carries no subscriber from earlier use.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using Shared.Protocol.Rewards;
using static Shared.Meta.Quests.Client;

namespace Client.UI.Quests
{
    public class GUIQuestSlot : UISystem.UIScrollViewCell
    {
        public int SlotID;

        [SerializeField]
        private Image Background;

        [SerializeField]
        private TextMeshProUGUI titleLabel;

        [SerializeField]
        private TextMeshProUGUI descriptionLabel;

        [SerializeField]
        private Image image;

        [SerializeField]
        private UISystem.UIProgressBarSlicedView progressBar;

        [SerializeField]
        private TextMeshProUGUI progressBarLabel;

        [SerializeField]
        private SmallRewardSlot[] rewardSlots;

        [SerializeField]
        private Button completeButton;

        public Action<int> OnComplete;

        private void Awake()
        {
            completeButton.onClick.AddListener(completeButtonClicked);
        }

        public string Title
        {
            set
            {
                titleLabel.text = value;
            }
        }

        public string Description
        {
            set
            {
                descriptionLabel.text = value;
            }
        }

        public Sprite Image
        {
            set
            {
                image.sprite = value;
            }
        }

        public string ProgressStatus
        {
            set
            {
                progressBarLabel.text = value;
            }
        }

        public float Progress
        {
            set
            {
                progressBar.SetProgress(value);
            }
        }

        public bool Complete
        {
            set
            {
                // Disabling the Button component makes it ignore clicks until the quest is
                // complete; the background switches to the highlighted color at the same time.
                completeButton.enabled = value;
                Background.color = (value == false ? Constants.NORMAL_QUESTSLOT_BACKGROUND_COLOR : Constants.HIGHLIGHTED_QUESTSLOT_BACKGROUND_COLOR);
            }
        }


        public override void Hide()
        {
            OnComplete = null;

            base.Hide();
        }

        public void SetRewards(RewardInfo[] rewards, IHeroIconProvider iconProvider)
        {
            // Fills as many reward slots as both arrays allow and hides the rest; for example, 2
            // rewards with 3 slots fill slots 0 and 1, and slot 2 is hidden with quantity 0.
            var count = Math.Min(rewards.Length, rewardSlots.Length);
            for (var i = 0; i < count; ++i)
            {
                rewardSlots[i].gameObject.SetActive(true);

                switch (rewards[i].Type)
                {
                    case RewardType.Resources:
                        // Resource rewards treat Subtype as a currency enum; hero rewards use it
                        // as the hero id.
                        rewardSlots[i].Image = SmallRewardSlot.ImageForCurrency((RewardResourcesSubtype) rewards[i].Subtype);
                        break;

                    case RewardType.Hero:
                        rewardSlots[i].Image = iconProvider.IconForHero(rewards[i].Subtype);
                        break;

                    default:
                        // An unknown type leaves the slot's previous image, though its quantity is
                        // still set below.
                        Log.e("new reward type");
                        break;
                }

                rewardSlots[i].Quantity = rewards[i].Value;
            }

            for (var i = rewardSlots.Length - 1; i >= count; --i)
            {
                rewardSlots[i].gameObject.SetActive(false);
                rewardSlots[i].Quantity = 0;
            }
        }

        private void completeButtonClicked()
        {
            if (OnComplete != null)
                OnComplete(SlotID);
        }
    }
}
