/*
 * Runs the main menu window: on show it subscribes handlers to the view's mode buttons, and on
 * hide it removes them, turning clicks into outward delegates. Sync solo, async and campaign
 * clicks raise SceneSelectedDelegate with a battle type and scene name. Sync party, support chat
 * and Facebook login each have their own delegate. Developer builds also wire a debug panel toggle
 * and two test scene buttons; other builds hide the debug panel button. The view is reached
 * through a lazily cast localView, so it must be loaded before any public method here is called.
 */
using System;
using DG.Tweening;
using Shared.Meta;
using UISystem;
using static UISystem.Constants;

namespace Client.UI
{
    public class GUIMenuHomeScreenController : BaseWindowController
    {
        #region //----Options----
        /// <summary>
        /// Cast from the base View on first access and cached; it is null if the view is of another
        /// type.
        /// </summary>
        private GUIMenuHomeScreenView localView
        {
            get
            {
                if (_localView == null)
                {
                    _localView = View as GUIMenuHomeScreenView;
                }
                return _localView;
            }
        }
        #endregion

        #region //----Externals----
        /// <summary>
        /// Starts as an empty delegate so the click handlers can invoke it without null checks,
        /// unless a caller assigns null.
        /// </summary>
        public Action<BattleType, string> SceneSelectedDelegate = delegate { };
        public Action OnBtnOpenSupportChatClicked = delegate { };
        public Action OnBtnFbLoginClicked = delegate { };
        public Action OnBtnSyncPartyClicked = delegate { };
        #endregion

        #region //----Private variables----
        
        private GUIMenuHomeScreenView _localView;

        #endregion


        public GUIMenuHomeScreenController()
            : base(null, WindowType.GUI_2_0_mainmenu_screen)
        {
        }

        public override void ShowWindow(int priority)
        {
            // Attach runs after base.ShowWindow so the view exists; HideWindow detaches before the
            // base hides it.
            base.ShowWindow(priority);
            Attach();
        }

        public override void HideWindow()
        {
            Detach();
            base.HideWindow();
        }

        public override string GetPathToView()
        {
            return "Assets/_DATA/GUI/windows/2_0_mainmenu/GUI_2_0_mainmenu_screen.prefab";
        }

        public void SetTutorialMode(bool v)
        {
            localView.SetTutorialMode(v);
        }
         
        public void OnNewMessagesInSupportService(int count)
        {
            // The count goes to the support button, which restarts its new-message badge
            // animation.
            localView.btnOpenSupportChat.OnNewMessagesRecieved(count);
        }

        public void UpdateFBLogInButtonState(bool needToLogIn)
        {
            // True shows the Facebook login button; false hides it.
            localView.btnLogInFacebook.gameObject.SetActive(needToLogIn);
        }

        #region //----Privates----
        private void Attach()
        {
            localView.BtnMainmenuToSyncSolo.Command.Clicked += OnClickSyncSolo;
            localView.BtnMainmenuToSyncParty.Command.Clicked += OnClickSyncParty;
            localView.BtnMainmenuToASync.Command.Clicked += OnClickASync;
            localView.BtnMainmenuToCampaign.Command.Clicked += OnClickCampaign;
            localView.btnOpenSupportChat.Command.Clicked += OnClickToOpenSupportChat;
            localView.btnLogInFacebook.Command.Clicked += OnClickToLogInFacebook;

            // The debug handlers are subscribed only in developer builds, but Detach removes them
            // unconditionally. Removing a handler that was never added is a no-op for C# events.
            if (!Director.Instance.GameConfig.DevelopersBuild.Get())
            {
                localView.BtnShowDebugPanel.gameObject.SetActive(false);
            }
            else
            {
                localView.BtnShowDebugPanel.Command.Clicked += HandleBtnShowDebugPanelClick;
                localView.BtnDebugPanel.Command.Clicked += HandleBtnDebugPanelClick;

                localView.BtnMainmenuToPolygon.Command.Clicked += OnClickToPolygon;
                localView.BtnMainmenuToDesignerPolygon.Command.Clicked += OnClickToDesignerPolygon;
            }
        }

        private void Detach()
        {
            localView.BtnMainmenuToSyncSolo.Command.Clicked -= OnClickSyncSolo;
            localView.BtnMainmenuToSyncParty.Command.Clicked -= OnClickSyncParty;
            localView.BtnMainmenuToASync.Command.Clicked -= OnClickASync;
            localView.BtnMainmenuToCampaign.Command.Clicked -= OnClickCampaign;
            localView.BtnShowDebugPanel.Command.Clicked -= HandleBtnShowDebugPanelClick;
            localView.BtnDebugPanel.Command.Clicked -= HandleBtnDebugPanelClick;
            localView.BtnMainmenuToPolygon.Command.Clicked -= OnClickToPolygon;
            localView.BtnMainmenuToDesignerPolygon.Command.Clicked -= OnClickToDesignerPolygon;
            localView.btnOpenSupportChat.Command.Clicked -= OnClickToOpenSupportChat;
            localView.btnLogInFacebook.Command.Clicked -= OnClickToLogInFacebook;
        }

        private void OnClickSyncSolo(View button)
        {
            // Sync solo and async both load the same 3x3 battle scene and differ only in battle
            // type.
            SceneSelectedDelegate(BattleType.SYNC_1x1, "BattleScene_3x3");
        }

        private void OnClickSyncParty(View button)
        {
            OnBtnSyncPartyClicked();
        }

        private void OnClickCampaign(View button)
        {
            SceneSelectedDelegate(Shared.Meta.BattleType.CAMPAIGN, "BattleScene_a1e4_S1_SpaceBase_D");
        }

        private void OnClickASync(View button)
        {
            SceneSelectedDelegate(BattleType.ASYNC_PVP, "BattleScene_3x3");
        }

        private void OnClickToOpenSupportChat(View button)
        {
            OnBtnOpenSupportChatClicked();
        }

        private void OnClickToLogInFacebook(View button)
        {
            OnBtnFbLoginClicked();
        }
       
        private void HandleBtnShowDebugPanelClick(View button)
        {
            // The show button opens the panel, and the panel itself acts as its own close button.
            localView.BtnDebugPanel.gameObject.SetActive(true);
        }

        private void HandleBtnDebugPanelClick(View button)
        {
            localView.BtnDebugPanel.gameObject.SetActive(false);
        }

        private void OnClickToPolygon(View button)
        {
            // The test scenes reuse existing battle types, so they go through the same scene
            // selection path as real modes.
            SceneSelectedDelegate(BattleType.ASYNC_PVP, "Polygon");
        }

        private void OnClickToDesignerPolygon(View button)
        {
            SceneSelectedDelegate(BattleType.CAMPAIGN, "BattleScene_BalancePolygon");
        }
        #endregion
    }
}
