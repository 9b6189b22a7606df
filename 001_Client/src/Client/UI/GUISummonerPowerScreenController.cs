/*
 * Builds display data for every enabled summoner power from the description service and the
 * player's level, then passes the list to the screen view and selects a power. It runs each time
 * the window is about to show, so unlock state follows the current player level.
 */
using I2.Loc;
using static Shared.Battle.Common;
using System.Collections.Generic;
using UISystem;

namespace Client.UI
{
    public class GUISummonerPowerScreenController : BaseWindowController
    {
        GUISummonerPowerScreenView _localView;

        readonly IPlayerData _playerData;
        readonly ISummonersPowerDescriptions _powerDescription;

        public GUISummonerPowerScreenController(
            IPlayerData playerData,
            ISummonersPowerDescriptions powerDesc)
            : base(null, UISystem.Constants.WindowType.GUI_2_20_summonerspower_screen)
        {
            _playerData = playerData;
            _powerDescription = powerDesc;
        }

        GUISummonerPowerScreenView localView
        {
            get
            {
                if (_localView == null)
                {
                    _localView = View as GUISummonerPowerScreenView;
                }
                return _localView;
            }
        }

        public override string GetPathToView()
        {
            return "Assets/_DATA/GUI/windows/2_20_summonerspower_screen/GUI_2_20_summonerspower_screen.prefab";
        }

        public override void OnWindowWillShow()
        {
            base.OnWindowWillShow();
            UpdateSummonerPowerInfo();
        }

        public void UpdateSummonerPowerInfo()
        {
            // Stays -1 when no power is enabled; the grid then treats it as "select the first".
            short selectedPowerID = -1;
            
            List<SummonerPowerInfo> powersInfoList = new List<SummonerPowerInfo>();
            foreach (ISummonersPower desc in _powerDescription.Descriptions)
            {
                if (!desc.Enabled)
                {
                    continue;
                }
                SummonerPowerInfo info = new SummonerPowerInfo();
                info.name = desc.Name;
                info.id = desc.Id;
                info.description = desc.Description;
                info.unlockLevel = desc.AccountLevel;
                // Unlocked once the player level reaches the required level: level 5 against a
                // requirement of 5 is unlocked, level 4 is not.
                info.isUnlocked = _playerData.CommonData.Get().PlayerLevel >= desc.AccountLevel;

                var abilityData = _powerDescription.GetAbilityData(desc);
                if (abilityData != null)
                {
                    info.cooldownTime = abilityData.Cooldown.Seconds;
                    info.castType = abilityData.TargetSelectorData.UnitData.Side.ToString();
                }
                else
                {
                    info.cooldownTime = 0;
                    info.castType = "none";
                }
                
                info.iconPath = _powerDescription.GetIconPath(desc.Id);
                info.smallTutorialPath = _powerDescription.GetTutorialPath(desc.Id);

                // Takes the first enabled power's id; a negative id would be replaced by the next
                // power's id.
                if (selectedPowerID < 0)
                {
                    selectedPowerID = info.id;
                }

                powersInfoList.Add(info);
            }

            // Powers must be pushed to the view before the selection, because SelectPower searches
            // the buttons those powers fill.
            localView.UpdateSummonerPowersInfo(powersInfoList.ToArray());
            localView.SelectPower(selectedPowerID);
        }
    }
}
