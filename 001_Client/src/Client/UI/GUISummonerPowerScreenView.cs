/*
 * Shows the detail panel for the selected summoner power next to a grid of power buttons. The
 * controller pushes powers in through UpdateSummonerPowersInfo and chooses one with SelectPower;
 * the grid reports each selection back through a callback that refills the icon, name, cooldown,
 * cast type, unlock text and tutorial image. The chosen id is stored so that Show can restore it.
 */
using Client;
using I2.Loc;
using TMPro;
using UISystem;
using UnityEngine;
using UnityEngine.UI;

namespace Client.UI
{
    public class GUISummonerPowerScreenView : View
    {
        #region VIEW

        [SerializeField]
        [Header("Info")]
        Image _imgPowerIcon;
        [SerializeField]
        TextMeshProUGUI _lblPowerName;
        [SerializeField]
        TextMeshProUGUI _lblCooldownTime;
        [SerializeField]
        TextMeshProUGUI _lblCastType;
        [SerializeField]
        TextMeshProUGUI _lblUnlockCondition;
        [SerializeField]
        TextMeshProUGUI _lblPowerDescription;
        [SerializeField]
        Image _imgPowerVisualTutorial;

        [SerializeField]
        [Header("Powers")]
        GUISummonerPowerGrid _buttonsGrid;

        [SerializeField]
        Sprite _defaultPowerSprite;

        #endregion VIEW

        /// <summary>
        /// Last id passed to SelectPower; reapplied to the grid on each Show.
        /// </summary>
        short _selectedPowerID;

        public override void Show(int priority)
        {
            base.Show(priority);

            // Init re-subscribes the buttons before the callback is hooked and the stored
            // selection is reapplied.
            _buttonsGrid.Init();
            _buttonsGrid.OnSummonerPowerSelect = OnSummonerPowerSelectCallback;
            _buttonsGrid.SelectPower(_selectedPowerID);
        }

        public override void Hide()
        {
            // Replaced with a no-op so selections made while hidden do not update the panel.
            _buttonsGrid.OnSummonerPowerSelect = delegate { };
            base.Hide();
        }

        public void UpdateSummonerPowersInfo(SummonerPowerInfo[] powers)
        {
            for (int i = 0; i < powers.Length; i++)
            {
                // Indexing the array changes each struct element in place; the buttons copy these
                // values, defaultIcon included.
                powers[i].defaultIcon = _defaultPowerSprite;
            }

            _buttonsGrid.UpdatePowers(powers);
        }

        public void SelectPower(short powerID)
        {
            _selectedPowerID = powerID;
            _buttonsGrid.SelectPower(powerID);
        }

        void OnSummonerPowerSelectCallback(SummonerPowerInfo info)
        {
            UpdateInfo(info);
        }

        void UpdateInfo(SummonerPowerInfo info)
        {
            // Falls back to the default sprite when the path is empty or the load returns null.
            Sprite icon = _defaultPowerSprite;
            if (!string.IsNullOrEmpty(info.iconPath))
            {
                icon = ResourceSystem.Instance.LoadAsset<Sprite>(info.iconPath);
                if (icon == null)
                {
                    icon = _defaultPowerSprite;
                }
            }
            _imgPowerIcon.sprite = icon;

            _lblPowerName.text = info.name;
            _lblPowerDescription.text = info.description;
            _lblCooldownTime.text = string.Format(ScriptLocalization.Get("summoner_power/cooldown_time_pattern"), info.cooldownTime);
            _lblCastType.text = info.castType;

            // The unlock condition label is enabled only for locked powers; enabled is changed
            // only when it differs.
            if (!info.isUnlocked)
            {
                _lblUnlockCondition.text = string.Format(ScriptLocalization.Get("summoner_power/unlock_condition_text"), info.unlockLevel);
                if (!_lblUnlockCondition.enabled)
                {
                    _lblUnlockCondition.enabled = true;
                }
            }
            else
            {
                if (_lblUnlockCondition.enabled)
                {
                    _lblUnlockCondition.enabled = false;
                }
            }

            // Reset so that a power without a tutorial path clears the previous image.
            icon = null;
            if (!string.IsNullOrEmpty(info.smallTutorialPath))
            {
                icon = ResourceSystem.Instance.LoadAsset<Sprite>(info.smallTutorialPath);
            }
            
            _imgPowerVisualTutorial.sprite = icon;
            // The tutorial image is hidden when there is no path or the sprite fails to load.
            bool activeTutorial = icon != null;
            if (_imgPowerVisualTutorial.enabled != activeTutorial)
            {
                _imgPowerVisualTutorial.enabled = activeTutorial;
            }
        }
    }
}
