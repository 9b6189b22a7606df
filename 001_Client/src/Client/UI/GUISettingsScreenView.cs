/*
 * Holds the settings window's inspector-assigned widgets, which GUISettingsScreenController reads
 * and subscribes to; it has no behaviour of its own. The battle-stat labels sit under
 * ObjBattleStats, which the controller hides outside developer builds.
 */
using Client.Battle;
using Client.UI;
using TMPro;
using UISystem;
using UnityEngine;
using UnityEngine.UI;

namespace Client.UI
{
    public class GUISettingsScreenView : View {
        public UIButtonView BtnReturn;

        [Header("Settings")]
        public Toggle TogleSwitchAudio;
        public Toggle TogleVibrateMatcmaking;
        public Toggle ToggleShowBroadcastOption;

        /// <summary>
        /// The promo input field is formatted by the controller's validate and change handlers.
        /// </summary>
        [Header("Promo")] 
        public InputField promoInputField;
        public UIButtonView btnRedeemPromoCode;
        public TextMeshProUGUI lblPromoStatus;

        [Header("Player info")]
        public TextMeshProUGUI LblApplicationVersion;
        public TextMeshProUGUI LblAssetBundleVersion;
        public TextMeshProUGUI LblToken;
        public TextMeshProUGUI LblPlayerId;

        /// <summary>
        /// The cheat button is hidden outside developer builds, and CheatsPanel's OnCheat drives
        /// the cheat query.
        /// </summary>
        [Header("Debug")]
        public UIButtonView BtnShowCheatPanel;
        public MetaCheatsView CheatsPanel;

        public GameObject ObjBattleStats;
        public TextMeshProUGUI LblSyncPVPWins;
        public TextMeshProUGUI LblSyncPVPDefeats;
        public TextMeshProUGUI LblSyncPVPLeaves;
        public TextMeshProUGUI LblAsyncPVPWins;
        public TextMeshProUGUI LblAsyncPVPDefeats;
    }
}
