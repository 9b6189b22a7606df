/*
 * Shows a unit's floating health bar, name label and in-bush indicator. Init sets the name and
 * picks a style: small and hidden at full health for minions, full size for heroes. SetupUnitRole
 * colours the bar by side, and SetHpProgress feeds it values. The name label is visible only while
 * debug ids are on. The bush indicator shows only when Visible and the last
 * SetInBushIndicatorVisible value are both true.
 */
using System;
using Client;
using Shared.Battle;
using UnityEngine;
using UnityEngine.UI;
using UISystem;
using Constants = Client.Constants;

namespace Visual
{
    public class UnitUIView : View, ISetVisibility
    {
        [SerializeField] private HealthBar healthBar;
        [SerializeField] private Material HeroHealthBarMaterial;
        [SerializeField] private Material MinionHealthBarMaterial;

        [SerializeField] private Text _textName;
        [SerializeField] private HorizontalLayoutGroup iconsLayout;
        [SerializeField] private Image inBushIndicatorImage;

        private bool _shouldShowInBushIndicator;

        string _name;
        string _unitIdString;
        private bool hideIfFullHP;
        private bool _isShowDebugId;
        private bool _visible = true;

        public void Init(UnitClassValue unitClassType, string heroName, string unitIdString)
        {
            _name = heroName;
            _textName.text = heroName;
            _unitIdString = unitIdString;
            // Reapplies the current debug-id setting, so a ShowID(true) made before Init still
            // shows the label with the new id.
            setNameVisible(_isShowDebugId);
            if (_isShowDebugId)
            {
                _textName.text = $"{_name} id: {_unitIdString}";
            }
            else
            {
                _textName.text = _name;
            }

            // Units whose class matches Minion get a half-size bar that hides at full health; all
            // others get a full-size bar that always shows.
            if (unitClassType.Matches(UnitClassType.Minion))
            {
                hideIfFullHP = true;
                healthBar.transform.localScale = Vector3.one * 0.5f;
                healthBar.material = MinionHealthBarMaterial;
                healthBar.SetMaterialDirty();
            }
            else
            {
                hideIfFullHP = false;
                healthBar.transform.localScale = Vector3.one;
                healthBar.material = HeroHealthBarMaterial;
                healthBar.SetMaterialDirty();
            }
        }

        public void SetupUnitRole(UnitRole unitRole)
        {
            switch (unitRole)
            {
                case UnitRole.Enemy:
                    healthBar.color = Constants.GUI_HEALTHBAR_ENEMY_COLOR;
                    break;
                case UnitRole.Ally:
                    healthBar.color = Constants.GUI_HEALTHBAR_ALLY_COLOR;
                    break;
                case UnitRole.Player:
                    healthBar.color = Constants.GUI_HEALTHBAR_HERO_COLOR;
                    break;
                default:
                    // Any role other than the three listed throws, so a new role needs a colour
                    // here.
                    throw new ArgumentOutOfRangeException("unitRole", unitRole, null);
            }
        }

        public void SetHpProgress(int currentHp, int maxHp)
        {
            healthBar.Health = currentHp;
            healthBar.MaxHealth = maxHp;
            if (hideIfFullHP)
            {
                // For example, 50 of 100 shows the bar and 100 of 100 hides it; the ints are
                // compared as floats.
                healthBar.enabled = !Mathf.Approximately(maxHp, currentHp);
            }
            else
            {
                healthBar.enabled = true;
            }

            // Marks the vertices for rebuild so the new health values are redrawn.
            healthBar.SetVerticesDirty();
        }

        private void setNameVisible(bool isShow)
        {
            _textName.gameObject.SetActive(isShow);
        }

        private void setInBushIndicatorVisible(bool isShow)
        {
            inBushIndicatorImage.gameObject.SetActive(isShow);
        }

        public bool Visible
        {
            get { return _visible; }
            set
            {
                _visible = value;
                gameObject.SetActive(_visible);
                // The indicator follows the combined state, so hiding the view also hides it, and
                // showing the view restores the stored bush flag.
                setInBushIndicatorVisible(_visible && _shouldShowInBushIndicator);
            }
        }

        public void SetInBushIndicatorVisible(bool v)
        {
            // Stores the request so the Visible setter can reapply it later.
            _shouldShowInBushIndicator = v;
            setInBushIndicatorVisible(_visible && _shouldShowInBushIndicator);
        }

        public void ShowID(bool isShow)
        {
            // Repeated calls with the same value change nothing; the label shows only while ids are on.
            if (_isShowDebugId == isShow) return;
            _isShowDebugId = isShow;
            setNameVisible(isShow);
            if (isShow)
            {
                _textName.text = $"{_name} id: {_unitIdString}";
            }
            else
            {
                _textName.text = _name;
            }
        }
    }
}
