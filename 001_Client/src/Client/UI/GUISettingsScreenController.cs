/*
 * Runs the settings window: it shows version and player labels, keeps the sound, vibration and
 * broadcast toggles in sync with the game settings, checks and sends promo codes, and in developer
 * builds wires the cheat panel and battle counters. ShowWindow attaches every listener and
 * HideWindow detaches them, so the two must be called in pairs. Promo input goes through
 * InputValidate per character and then OnInputChanged, which inserts hyphens and enables redeeming
 * only at full length. Redeeming sends a network query whose response handler shows rewards and
 * sets the status label through OnPromoCallback.
 */
namespace Client.UI {
    using Common.MetaGame;
    using I2.Loc;
    using MobaUI;
    using Network;
    using Network.Client;
    using Services.Statistic;
    using Shared.Battle;
    using Shared.Protocol;
    using Shared.Protocol.PromoCodes;
    using System;
    using UISystem;
    using UnityEngine;
    using UnityEngine.UI;

    public class GUISettingsScreenController : BaseWindowController, INetworkResponseListener {
        /// <summary>
        /// Full code length with hyphens: groups of 3, 4 and 4 characters separated by hyphens at
        /// indices 3 and 8 give 3 + 1 + 4 + 1 + 4 = 13.
        /// </summary>
        const int MAX_PROMO_LENGTH = 13;

        /// <summary>
        /// Starts as an empty delegate so OnClickBtnReturn can invoke it without a null check.
        /// </summary>
        public Action OnBtnBackClick = delegate {};

        GUISettingsScreenView _localView;
        /// <summary>
        /// Text length after the previous change; OnInputChanged compares against it to tell a
        /// deletion from an insertion.
        /// </summary>
        int _prevInputLength;
        /// <summary>
        /// May be null; every use below checks before calling it.
        /// </summary>
        readonly IPromoCodeActivation mStatistic;
        readonly IHeroIconProvider _heroIconProvider;
        readonly IMetaNetwork _network;
        readonly IPlayerData _playerData;
        
        public GUISettingsScreenController(
            UIData data,
            IPlayerData playerData,
            IMetaNetwork network,
            IPromoCodeActivation statistic,
            IHeroIconProvider heroIconProvider)
            : base(data, UISystem.Constants.WindowType.GUI_2_21_settings_screen) 
        {
            mStatistic = statistic;
            _heroIconProvider = heroIconProvider;
            _playerData = playerData;
            _network = network;
        }

        /// <summary>
        /// Casts View once and caches the result; yields null if View is not a
        /// GUISettingsScreenView.
        /// </summary>
        GUISettingsScreenView localView {
            get {
                if (_localView == null) {
                    _localView = View as GUISettingsScreenView;
                }
                return _localView;
            }
        }

        public override string GetPathToView() {
            return "Assets/_DATA/GUI/windows/2_21_settings_screen/GUI_2_21_settings_screen.prefab";
        }

        public override void ShowWindow(int priority) {
            base.ShowWindow(priority);

            // Cheats are reachable only in developer builds; elsewhere the button that opens the
            // panel is hidden.
            bool isDevBuild = Director.Instance.GameConfig.DevelopersBuild.Get();
            if (isDevBuild) {
                localView.CheatsPanel.OnCheat += onCheat;
            }
            else {
                localView.BtnShowCheatPanel.gameObject.SetActive(false);
            }

            // Stays off until OnInputChanged sees a full-length code.
            localView.btnRedeemPromoCode.Enable = false;

            localView.BtnReturn.Command.Clicked += OnClickBtnReturn;
            localView.btnRedeemPromoCode.Command.Clicked += OnClickBtnRedeemPromo;
            localView.BtnShowCheatPanel.Command.Clicked += HandleShowCheatPanel;

            // The field is cleared before the onValueChanged listener is attached, so this reset
            // does not run OnInputChanged or report a promo-entry start.
            localView.promoInputField.text = String.Empty;
            localView.lblPromoStatus.text = String.Empty;
            _prevInputLength = 0;

            localView.promoInputField.onValidateInput += InputValidate;
            localView.promoInputField.onValueChanged.AddListener(OnInputChanged);

            string appVersion = string.Format(
                ScriptLocalization.Get("settings_screen/application_version_format"),
                _data.GetDataForKey("applicationVersion"));
            localView.LblApplicationVersion.SetText(appVersion);

            string bundlesVersion = string.Format(
                ScriptLocalization.Get("settings_screen/asset_bundles_version_format"),
                _data.GetDataForKey("bundlesVersion"));
            localView.LblAssetBundleVersion.SetText(bundlesVersion);

            string playerId = string.Format(
                ScriptLocalization.Get("settings_screen/player_id_format"),
                PlayerPrefs.GetString("playerId"));
            localView.LblPlayerId.SetText(playerId);

            string token = string.Format(
                ScriptLocalization.Get("settings_screen/token_format"),
                PlayerPrefs.GetString("PlayerToken"));
            localView.LblToken.SetText(token);

            // Battle counters are bound to player data only in developer builds; HideWindow
            // detaches the same handler.
            bool developerBuild = Director.Instance.GameConfig.DevelopersBuild.Get();
            if (developerBuild) {
                _playerData.CommonData.Bind(HandleCommonDataUpdate);
            }
            else {
                localView.ObjBattleStats.gameObject.SetActive(false);
            }
            
            // isOn is set before the listener is attached, so loading the stored value does not
            // write it straight back through OnSwitchAudio.
            localView.TogleSwitchAudio.isOn = Director.Instance.GameConfig.GameSettings.SoundEnabled.Get();
            localView.TogleSwitchAudio.onValueChanged.AddListener(OnSwitchAudio);

            localView.TogleVibrateMatcmaking.isOn = Director.Instance.GameConfig.GameSettings.MatchmakingVibrate.Get();
            localView.TogleVibrateMatcmaking.onValueChanged.AddListener(OnSwitchVibrate);

            // The broadcast toggle exists only where broadcasting is available, and its listener
            // is attached only in that case.
            if (ReplayKit4U.IsBroadcastingAvailable) {
                localView.ToggleShowBroadcastOption.gameObject.SetActive(true);
                localView.ToggleShowBroadcastOption.isOn = Director.Instance.GameConfig.GameSettings.ShowBroadcastOption.Get();
                localView.ToggleShowBroadcastOption.onValueChanged.AddListener(onSwitchBroadcastOption);
            }
            else {
                localView.ToggleShowBroadcastOption.gameObject.SetActive(false);
            }
        }

        void OnSwitchVibrate(bool isVibrate) {
            Director.Instance.GameConfig.GameSettings.SetMatchmakingVibrateEnable(isVibrate);
        }

        void OnSwitchAudio(bool isSoundEnabled) {
            Director.Instance.GameConfig.GameSettings.SetSoundEnabled(isSoundEnabled);
        }

        void onSwitchBroadcastOption(bool value) {
            Director.Instance.GameConfig.GameSettings.SetShowBroadcastOption(value);
        }

        /// <summary>
        /// Reverses the subscriptions made in ShowWindow so a later show does not stack duplicate
        /// handlers.
        /// </summary>
        public override void HideWindow() {
            _playerData.CommonData.Detach(HandleCommonDataUpdate);
            localView.CheatsPanel.OnCheat -= onCheat;
            localView.BtnReturn.Command.Clicked -= OnClickBtnReturn;
            localView.btnRedeemPromoCode.Command.Clicked -= OnClickBtnRedeemPromo;
            localView.BtnShowCheatPanel.Command.Clicked -= HandleShowCheatPanel;

            // Detaches the handlers registered with this controller as listener by the SendQuery
            // calls below.
            _network.CommandHandler.RemoveLocalCommandHandlers(this);

            // RemoveAllListeners clears only listeners added at runtime, not those set in the
            // inspector.
            localView.TogleSwitchAudio.onValueChanged.RemoveAllListeners();
            localView.TogleVibrateMatcmaking.onValueChanged.RemoveAllListeners();
            localView.ToggleShowBroadcastOption.onValueChanged.RemoveAllListeners();

            localView.promoInputField.onValidateInput -= InputValidate;
            localView.promoInputField.onValueChanged.RemoveListener(OnInputChanged);

            base.HideWindow();
        }
        
        void HandleCommonDataUpdate(CommonData data) {
            localView.LblSyncPVPWins.SetText("SyncPVPWins:{0}", data.SyncPvpWins);
            localView.LblSyncPVPDefeats.SetText("SyncPVPDefeats:{0}", data.SyncPvpDefeats);
            localView.LblSyncPVPLeaves.SetText("SyncPVPLeaves:{0}", data.SyncPvpLeaves);

            localView.LblAsyncPVPWins.SetText("AsyncPVPWins:{0}", data.AsyncPvpWins);
            localView.LblAsyncPVPDefeats.SetText("AsyncPVPDefeats:{0}", data.AsyncPvpDefeats);
        }

        void HandleShowCheatPanel(View button) {
            localView.CheatsPanel.gameObject.SetActive(true);
        }

        /// <summary>
        /// Cancels the promo-entry statistic before leaving, then notifies whoever set
        /// OnBtnBackClick.
        /// </summary>
        void OnClickBtnReturn(View button) {
            if(mStatistic != null) {
                mStatistic.CancelPromocodeActivation();
            }
            
            OnBtnBackClick();
        }

//------------------------------- Promocode -------------------------

        char InputValidate(string input, int charIndex, char addedChar) {
            // Hyphens pass only at indices 3 and 8; any Unicode letter or digit is uppercased, and
            // every other character becomes '\0', which the input field drops. Example: typing 'a'
            // at index 0 yields 'A', '-' at index 5 is dropped.
            var is_hyphen = (charIndex == 3 || charIndex == 8) && addedChar.Equals('-');
            if(Char.IsLetterOrDigit(addedChar)) {
                addedChar = Char.ToUpper(addedChar);
            }
            else if(!is_hyphen) {
                addedChar = '\0'; // Not allowed
            }
            return addedChar;
        }

        /// <summary>
        /// Auto-formats the code. Typing the third character ("ABC", previously 2) gives "ABC-";
        /// deleting back to length 3 from "ABC-" gives "AB", so erasing a hyphen also erases the
        /// character before it. Other lengths are left alone.
        /// </summary>
        void OnInputChanged(string value) {
            var str = String.Empty;
            if(_prevInputLength > value.Length) {
                if(value.Length == 3 || value.Length == 8) {
                    str = value.Substring(0, value.Length - 1);
                }
            }
            else if(value.Length == 3 || value.Length == 8) {
                str = value + "-";
            }

            if(String.IsNullOrEmpty(str)) {
                _prevInputLength = value.Length;
            }
            else {
                // Recorded before the text is assigned, so if the assignment raises onValueChanged
                // again, the re-entered call sees equal lengths (4 and 4) and changes nothing.
                _prevInputLength = str.Length;
                localView.promoInputField.text = str;
            }
            // Redeeming is possible only at exactly 13 characters; any shorter text disables the
            // button again.
            if(localView.promoInputField.text.Length == MAX_PROMO_LENGTH) {
                localView.btnRedeemPromoCode.Enable = true;
            }
            else {
                localView.btnRedeemPromoCode.Enable = false;
            }

            // Called on every text change, not just the first one.
            if(mStatistic != null) {
                mStatistic.BeginEnterPromocodeActivation();
            }
        }

        void OnClickBtnRedeemPromo(View button) {
            // Disabled while the query is pending so the same code is not sent twice; the response
            // handler turns it back on.
            localView.btnRedeemPromoCode.Enable = false;

            var request = new ActivatePromoCodeRequest {
                Code = localView.promoInputField.text
            };

            _network.SendQuery(MetaCommand.ActivatePromoCode, 1, request, this)
                .ResponseHandler(response => {
                    // The reward alert appears only for an OK response that carries
                    // ActivatePromoCodeResponse data.
                    if(response.IsOk) {
                        var data = response.ResponseData as ActivatePromoCodeResponse;
                        if(data != null) {
                            Log.i("ActivatePromoCode Response: Items = {0}", data.Items.Length);
                            var alert = GUIRewardAlertController.CreateReward(
                                "Rewards",
                                GUIRewardAlertController.ConvertItemsToRewards(data.Items),
                                _heroIconProvider);
                            WindowsPool.Instance.ShowWindow(alert);
                        }
                        else {
                            Log.e("ActivatePromoCode Response empty!");
                        }
                    }

                    // Runs for every response state, so failures also update the status label.
                    OnPromoCallback(response.ResponseState);

                    // Re-enabled whatever the outcome, even if the text is no longer full length.
                    localView.btnRedeemPromoCode.Enable = true;
                });
        }

        void OnPromoCallback(Error error) {
            switch(error) {
                // Ok and NotAvailableItems both show the green success text; every unlisted state
                // falls to the default red message.
                case Error.Ok:
                case Error.NotAvailableItems: // OK
                    localView.lblPromoStatus.text = "Correct code!";
                    localView.lblPromoStatus.color = Color.green;
                    break;

                case Error.PromocodeAlreadyActivated:
                    localView.lblPromoStatus.text = "Code already activated!";
                    localView.lblPromoStatus.color = Color.red;
                    break;

                case Error.InvalidPromocode:
                    localView.lblPromoStatus.text = "Invalid code!";
                    localView.lblPromoStatus.color = Color.red;
                    break;

                case Error.InvalidPromocodeActivationTime:
                    localView.lblPromoStatus.text = "Invalid activation time!";
                    localView.lblPromoStatus.color = Color.red;
                    break;

                default:
                    localView.lblPromoStatus.text = "Unexpected error!";
                    localView.lblPromoStatus.color = Color.red;
                    break;
            }
        }

//------------------------------- Cheats -------------------------

        void onCheat(string cheat) {
            var query = new CheatData(cheat);

            // The status label below shows the raw response state name, green only for Error.Ok.
            _network.SendQuery(MetaCommand.Cheat, 1, query, this, false)
                .ResponseHandler(msg => {
                    localView.CheatsPanel.StatusLabel.text = msg.ResponseState.ToString();
                    localView.CheatsPanel.StatusLabel.color = msg.ResponseState != Error.Ok ? Color.red : Color.green;
                });
        }
    }
}
