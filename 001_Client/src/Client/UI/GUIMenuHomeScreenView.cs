/*
 * Main menu view holding inspector-assigned button references that its controller subscribes to.
 * Each Show restarts the entry tweens of the three mode cards and resets their visuals. Hide turns
 * off the tutorial overlay, so the overlay has to be re-enabled through SetTutorialMode after the
 * next show.
 */
using TMPro;
using UISystem;
using UnityEngine;
using DG.Tweening;
using Shared.Meta;

namespace Client.UI
{
    public class GUIMenuHomeScreenView : View
    {
        [Header("Top controls")]
        public UIButtonView btnLogInFacebook;
        public UISupportButtonView btnOpenSupportChat;

        [Header("Main controls")]
        [SerializeField]
        public UIButtonView BtnMainmenuToSyncSolo;
        public UIButtonView BtnMainmenuToSyncParty;
        public UIButtonView BtnMainmenuToASync;
        public UIButtonView BtnMainmenuToCampaign;

        [Header("Debug controls")]
        public UIButtonView BtnShowDebugPanel;
        public UIButtonView BtnDebugPanel;
        public UIButtonView BtnMainmenuToPolygon;
        public UIButtonView BtnMainmenuToDesignerPolygon;
        [Header("Tutorial")]
        [SerializeField] private GameObject tutorial;

        #region //----Publics----
        public override void Show(int priority)
        {
            base.Show(priority);
            RunMainButtonAnimation();
        }

        public override void Hide()
        {
            // Cleared before base.Hide so the tutorial overlay does not stay active for the next
            // showing.
            tutorial.SetActive(false);
            base.Hide();
        }

        public void SetTutorialMode(bool v)
        {
            tutorial.SetActive(v);
        }
   
        #endregion

        #region //----Privates----
        private void RunMainButtonAnimation()
        {
            // The sync party button's tween and card component are looked up from it upward
            // through its parents, while the other two buttons carry them on their own object.
            // Because ResetCard is virtual, a sync card found here also collapses its inner
            // content.
            BtnMainmenuToSyncParty.GetComponentInParent<DOTweenAnimation>().DORestart(false);
            BtnMainmenuToSyncParty.GetComponentInParent<GUIMainMenuCardButtonView>().ResetCard();
            BtnMainmenuToASync.GetComponent<DOTweenAnimation>().DORestart(false);
            BtnMainmenuToASync.GetComponent<GUIMainMenuCardButtonView>().ResetCard();
            BtnMainmenuToCampaign.GetComponent<DOTweenAnimation>().DORestart(false);
            BtnMainmenuToCampaign.GetComponent<GUIMainMenuCardButtonView>().ResetCard();
        }

        #endregion
    }
}
