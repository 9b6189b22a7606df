/*
 * Support button with a new-message badge that stays invisible at zero scale until
 * OnNewMessagesRecieved pops it in with an elastic tween. The badge is switched off when the
 * button is clicked.
 */
using UnityEngine;
using UnityEngine.UI;
using DG;
using DG.Tweening;

namespace UISystem
{
    [RequireComponent(typeof(UnityEngine.UI.Button))]
    public class UISupportButtonView : UIButtonView
    {
        [SerializeField]
        private Image mNewMessages;

        [SerializeField]
        private Image mGlowBackGround;

        private static float IMAGE_TWEEN_DURATION = 0.7F;

        protected override void Awake()
        {
            base.Awake();

            SetLocalScaleToZero();
        }

        protected override void OnClicked()
        {
            base.OnClicked();

            mNewMessages.enabled = false;
        }

        private void SetLocalScaleToZero()
        {
            mNewMessages.rectTransform.localScale = Vector3.zero;
        }

        public void OnNewMessagesRecieved(int count)
        {
            mNewMessages.enabled = true;

            // Resetting to zero first lets the 0.7-second pop replay each time, since a click only
            // disables the badge and leaves its scale at one.
            SetLocalScaleToZero();
            mNewMessages.rectTransform.DOScale(Vector3.one, IMAGE_TWEEN_DURATION).SetEase(Ease.OutElastic);
        } 
    }
}
