/*
 * Small reward icon with a quantity label, filled by GUIQuestSlot.SetRewards; a static helper maps
 * currency subtypes to icon sprites.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using UISystem;
using Shared.Protocol.Rewards;

namespace Client.UI
{
    public class SmallRewardSlot : View
    {
        [SerializeField]
        private Image image;

        [SerializeField]
        private TextMeshProUGUI quantityLabel;

        public Sprite Image
        {
            set
            {
                image.sprite = value;
            }
        }

        public int Quantity
        {
            set
            {
                // Zero still shows "0"; only negative values blank the label.
                if (value >= 0)
                {
                    quantityLabel.text = value.ToString();
                }
                else
                {
                    quantityLabel.text = string.Empty;
                }
            }
        }

        public static Sprite ImageForCurrency(RewardResourcesSubtype subType)
        {
            string bundle = null;

            switch (subType)
            {
                case RewardResourcesSubtype.Soft:
                    bundle = "Assets/_DATA/GUI/icons/currencies/gui_currency_soft_150.png";
                    break;

                case RewardResourcesSubtype.Hard:
                    bundle = "Assets/_DATA/GUI/icons/currencies/gui_currency_hard_150.png";
                    break;

                case RewardResourcesSubtype.Rare:
                    bundle = "Assets/_DATA/GUI/icons/currencies/gui_currency_rare_150.png";
                    break;

                case RewardResourcesSubtype.Uncom:
                    bundle = "Assets/_DATA/GUI/icons/currencies/gui_currency_uncommon_150.png";
                    break;
            }

            // A subtype with no mapped path returns null without loading anything, and the caller
            // assigns that null sprite.
            if (bundle != null)
                return ResourceSystem.Instance.LoadAsset<Sprite>(bundle);

            return null;
        }
    }
}
