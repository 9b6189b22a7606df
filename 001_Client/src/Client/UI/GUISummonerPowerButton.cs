/*
 * Draws one summoner power slot: its icon, a lock overlay with the unlock level, and a selected
 * state shown by scale and a frame. UpdateInfo copies new data and redraws everything, while
 * ChangeSelectedState redraws only the selection.
 */
using I2.Loc;
using TMPro;
using UISystem;
using UnityEngine;
using UnityEngine.UI;

namespace Client.UI
{
    public class GUISummonerPowerButton : UIButtonView
    {
        [SerializeField]
        [Header("Main")]
        Image _imgPowerIcon;
        [SerializeField]
        Image _imgSelectionFrame;

        [SerializeField]
        [Header("Locked")]
        GameObject _objLocked;
        [SerializeField]
        TextMeshProUGUI _lblUnlockLvl;

        [SerializeField]
        [Header("Scales")]
        float _normalScale = 1f;
        [SerializeField]
        float _selectedScale = 1.15f;

        bool _isSelected;
        SummonerPowerInfo _info;

        public SummonerPowerInfo Info
        {
            get { return _info; }
        }

        public void UpdateInfo(SummonerPowerInfo info)
        {
            // Copies every field into the button's own struct; Info then returns a copy of it.
            _info.Clone(info);
            UpdateVisual();
            UpdateSelection();
        }

        public void ChangeSelectedState(bool isSelected)
        {
            _isSelected = isSelected;
            UpdateSelection();
        }

        void UpdateVisual()
        {
            // Falls back to defaultIcon when iconPath is empty or the asset fails to load.
            Sprite icon = _info.defaultIcon;
            if (!string.IsNullOrEmpty(_info.iconPath))
            {
                icon = Client.ResourceSystem.Instance.LoadAsset<Sprite>(_info.iconPath);
                if (icon == null)
                {
                    icon = _info.defaultIcon;
                }
            }
            _imgPowerIcon.sprite = icon;

            // The overlay is shown while locked; SetActive is called only when its current state
            // differs.
            if (_objLocked.activeSelf == _info.isUnlocked)
            {
                _objLocked.SetActive(!_info.isUnlocked);
            }

            if (!_info.isUnlocked)
            {
                // The unlock label is refreshed only for locked powers.
                _lblUnlockLvl.text = string.Format(ScriptLocalization.Get("summoner_power/power_unlock_title"), _info.unlockLevel);
            }
        }

        void UpdateSelection()
        {
            // Only x and y change; z keeps its current value.
            Vector3 scale = transform.localScale;
            if (_isSelected)
            {
                scale.x = _selectedScale;
                scale.y = _selectedScale;
            }
            else
            {
                scale.x = _normalScale;
                scale.y = _normalScale;
            }

            transform.localScale = scale;

            // The frame is touched only when its enabled state differs from the selection.
            if (_imgSelectionFrame.enabled != _isSelected)
            {
                _imgSelectionFrame.enabled = _isSelected;
            }
        }
    }
}
