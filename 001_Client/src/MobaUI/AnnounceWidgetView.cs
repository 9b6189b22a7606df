/*
 * Displays one announcement at a time. ShowMessage writes the upper-cased text and the two
 * portraits into serialized child views, returns the MessageData to its pool and activates the
 * widget. MessageData is the pooled carrier that the controller fills and this view consumes.
 */
using System;
using Client;
using I2.Loc;
using Shared;
using Shared.Pool;
using UISystem;
using UnityEngine;
using UnityEngine.UI;

namespace MobaUI
{
    public class AnnounceWidgetView : View
    {
        [SerializeField]
        private Text _textMessage;

        [SerializeField]
        private AnnouncePortraitView mLeftPortraitView;

        [SerializeField]
        private AnnouncePortraitView mRightPortraitView;


        /// <summary>
        /// Only logs missing serialized references. The Setup methods below skip any reference that
        /// is null, so a missing child leaves that part blank instead of throwing.
        /// </summary>
        void Awake()
        {
            if (_textMessage == null)
            {
                Log.e("AnnounceWidgetPresenter.Awake: _textMessage is null");
            }
            if (mLeftPortraitView == null)
            {
                Log.e("AnnounceWidgetPresenter.Awake: mLeftPortraitView is null");
            }
            if (mRightPortraitView == null)
            {
                Log.e("AnnounceWidgetPresenter.Awake: mRightPortraitView is null");
            }
        }

        public void ShowMessage(MessageData messageData)
        {
            // A null message is logged and the widget is not activated.
            if (messageData == null)
            {
                Log.e("AnnounceWidgetPresenter.ShowMessage: message is null ");
                return;
            }
            // Every field is read before the Free call below; the object must not be used once it
            // is back in the pool.
            SetupText(messageData.TextMessage.ToUpper());
            SetupLeft(messageData.LeftSprite);
            SetupRight(messageData.RightSprite);

            ObjectPool<MessageData>.Free(ref messageData);

            gameObject.SetActive(true);
        }

        public void SetupLeft(Sprite portrait)
        {
            if (mLeftPortraitView != null)
            {
                mLeftPortraitView.Setup(portrait, false);
            }
        }

        public void SetupRight(Sprite portrait)
        {
            if (mRightPortraitView != null)
            {
                // The left side always passes false; here the flag is true only when a sprite is
                // given.
                mRightPortraitView.Setup(portrait, portrait != null);
            }
        }

        public void SetupText(string text)
        {
            if (_textMessage != null)
            {
                _textMessage.text = text;
            }
        }
    }

    public class MessageData : ICollectable
    {
        public string TextMessage;
        public Sprite LeftSprite;
        public Sprite RightSprite;

        public MessageData(string message)
        {
            TextMessage = message;
        }
        public MessageData(string textMessage, Sprite leftSprite, Sprite rightSprite)
        {
            TextMessage = textMessage;
            LeftSprite = leftSprite;
            RightSprite = rightSprite;
        }
        public MessageData() { }

        #region ICollectable implementation

        public void Initialize(IObjectPool owner)
        {

        }

        /// <summary>
        /// Clears both sprite references but keeps TextMessage, which every allocation in the
        /// controller assigns anew.
        /// </summary>
        public void Collect()
        {
            LeftSprite = null;
            RightSprite = null;
        }

        public void Restore()
        {

        }

        #endregion
    }

}
