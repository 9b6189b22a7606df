/*
 * Drives the accept-battle popup. Callers set the timer and player count before showing, and the
 * show step pushes both into the view and may vibrate the device. Accept clicks fan out to every
 * callback registered through SetupAcceptButton, and then the button is disabled. Hiding resets
 * the callback chain and the timer so a later showing starts clean.
 */
using Client;
using static UISystem.Constants;
using UnityEngine;

namespace Client.UI
{
    public class GUIAcceptBattleController : GUIAlertController
    {
        /// <summary>
        /// Starts as an empty lambda so it can be invoked without a null check; SetupAcceptButton
        /// appends to it.
        /// </summary>
        public System.Action OnAcceptClicked = () => { };

        private float _acceptTime;
        private int _playersInMatch;
        private int _acceptedCount;
        private GUIAcceptBattleView _localView;

        public GUIAcceptBattleController() : base(null, WindowType.GUI_accept_battle_screen) { }

        private GUIAcceptBattleView localView
        {
            get
            {
                // If View is not a GUIAcceptBattleView the cast gives null, and it is retried on
                // the next access.
                if (_localView == null) _localView = View as GUIAcceptBattleView;

                return _localView;
            }
        }

        #region Overrides

        public override string GetPathToView() { return "Assets/_DATA/GUI/windows/GUIMatchmaking/GUI_accept_battle_screen.prefab"; }

        public override void SetupAcceptButton(string acceptLabel = "", System.Action acceptCallback = null)
        {
            // The view always gets HandleAcceptClick, not the caller's callback, so the button is
            // disabled after one click; a null acceptCallback adds nothing to the chain.
            localView.SetupAcceptButton(acceptLabel, HandleAcceptClick);
            OnAcceptClicked += acceptCallback;
        }
        #endregion

        public void SetTime(float timer) { _acceptTime = timer; }
        public void SetPlayersCount(int playersInMatchCount) { _playersInMatch = playersInMatchCount; }

        public void UpdateAcceptedHeroes(int acceptedCount)
        {
            localView.UpdateAcceptedPlayersCount(acceptedCount);
            _acceptedCount = acceptedCount;
        }

        public void FinalUpdate(int acceptCount)
        {
            localView.UpdateAcceptedPlayersCount(acceptCount);
            localView.UpdateDiscardedCount(acceptCount);
        }

        public override void OnWindowWillShow()
        {
            base.OnWindowWillShow();
            localView.SetTimer(_acceptTime);
            localView.SetPlayersCount(_playersInMatch);

            if (MonoSingleton<Director>.Instance.GameConfig.GameSettings.MatchmakingVibrate.Get())
            {
                Handheld.Vibrate();
            }
        }

        public override void OnWindowWillHide()
        {
            base.OnWindowWillHide();
            OnAcceptClicked = () => { };
            localView.SetTimer(0f);
        }

        private void HandleAcceptClick()
        {
            OnAcceptClicked();
            localView.SetButtonEnable(false);
        }
    }
}
