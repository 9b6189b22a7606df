/*
 * Shows two consecutive dialog lines as speech bubbles in a left or right speaker slot, and
 * reports taps on its button through OnDialogClicked. SetItems hides both slots, draws the
 * previous item, then draws the current one. Each item picks its slot from ImageAlign, so when
 * both items share a side, the current item's portrait and bubble replace the previous one's.
 * Awake wires the button and starts with both slots hidden.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

namespace Client
{
	public class PVEDialogView : UISystem.View
	{
		public delegate void DialogClicked(PVEDialogView v);
		public DialogClicked OnDialogClicked;

		[SerializeField]
		private GameObject LeftHeroRoot;
		[SerializeField]
		private Image LeftHeroPortrait;
		[SerializeField]
		private GameObject LeftCurrentReply;
		[SerializeField]
		private TextMeshProUGUI LeftCurrentReplyText;
		[SerializeField]
		private GameObject LeftPreviousReply;
		[SerializeField]
		private TextMeshProUGUI LeftPreviousReplyText;

		[SerializeField]
		private GameObject RightHeroRoot;
		[SerializeField]
		private Image RightHeroPortrait;
		[SerializeField]
		private GameObject RightCurrentReply;
		[SerializeField]
		private TextMeshProUGUI RightCurrentReplyText;
		[SerializeField]
		private GameObject RightPreviousReply;
		[SerializeField]
		private TextMeshProUGUI RightPreviousReplyText;

		[SerializeField]
		private Button button;

		[SerializeField]
		private GameObject[] LeftBlobNormalEdges;
		[SerializeField]
		private GameObject[] LeftBlobTailEdges;
		[SerializeField]
		private GameObject[] RightBlobNormalEdges;
		[SerializeField]
		private GameObject[] RightBlobTailEdges;

		[SerializeField]
		private GameObject LeftPortraitRoot;
		[SerializeField]
		private GameObject RightPortraitRoot;

		/// <summary>
		/// Clear runs first because setItem only turns a slot on when its item has text, so a slot
		/// neither item uses would otherwise keep an older line. The current item is drawn last so
		/// it wins a shared slot.
		/// </summary>
		public void SetItems(Shared.Battle.PVEDialogItem prevItem, Shared.Battle.PVEDialogItem currentItem)
		{
			Clear();

			setItem(prevItem, false);
			setItem(currentItem, true);
		}

		public void Clear()
		{
			LeftHeroRoot.SetActive(false);
			RightHeroRoot.SetActive(false);
		}

		void Awake()
		{
			button.onClick.AddListener(buttonClicked);
			Clear();
		}

		/// <summary>
		/// Any ImageAlign other than Left goes to the right slot. Within the slot, the current or
		/// previous bubble is chosen by the current flag, and its counterpart is the one switched
		/// off.
		/// </summary>
		void setItem(Shared.Battle.PVEDialogItem item, bool current)
		{
			GameObject heroRoot;
			Image heroPortrait;
			GameObject replyRoot;
			GameObject otherReplyRoot;
			TextMeshProUGUI replyText;
			GameObject[] BlobNormalEdges, BlobTailEdges;
			GameObject PortraitRoot;

			if (item.ImageAlign == Shared.Battle.PVEImageAlign.Left)
			{
				heroRoot = LeftHeroRoot;
				heroPortrait = LeftHeroPortrait;
				replyRoot = current ? LeftCurrentReply : LeftPreviousReply;
				otherReplyRoot = current ? LeftPreviousReply : LeftCurrentReply;
				replyText = current ? LeftCurrentReplyText : LeftPreviousReplyText;
				BlobNormalEdges = LeftBlobNormalEdges;
				BlobTailEdges = LeftBlobTailEdges;
				PortraitRoot = LeftPortraitRoot;
			}
			else
			{
				heroRoot = RightHeroRoot;
				heroPortrait = RightHeroPortrait;
				replyRoot = current ? RightCurrentReply : RightPreviousReply;
				otherReplyRoot = current ? RightPreviousReply : RightCurrentReply;
				replyText = current ? RightCurrentReplyText : RightPreviousReplyText;
				BlobNormalEdges = RightBlobNormalEdges;
				BlobTailEdges = RightBlobTailEdges;
				PortraitRoot = RightPortraitRoot;
			}

			// Only null text hides the slot; an empty string still shows an empty bubble. When the
			// current item has null text, this also hides the previous item's bubble if both items
			// share the side.
			if (item.Text == null)
			{
				// hide
				heroRoot.SetActive(false);
			}
			else
			{
				heroRoot.SetActive(true);

				// With no ImagePath, the portrait and its root are off and the normal bubble edges
				// are shown; with a path, the tail edge set is shown instead, so exactly one edge
				// set is active.
				var portraitIsEmpty = string.IsNullOrEmpty(item.ImagePath);
				
				heroPortrait.enabled = !portraitIsEmpty;
				PortraitRoot.SetActive(!portraitIsEmpty);

				heroPortrait.sprite = portraitIsEmpty ? null : Client.ResourceSystem.Instance.LoadAsset<Sprite>(item.ImagePath);
				for (int i = 0; i < BlobNormalEdges.Length; i++)
				{
					BlobNormalEdges[i].SetActive(portraitIsEmpty);
				}
				for (int i = 0; i < BlobTailEdges.Length; i++)
				{
					BlobTailEdges[i].SetActive(!portraitIsEmpty);
				}
				// The localized format string receives the speaker name as argument 0 and the line
				// text as argument 1.
				replyText.text = string.Format(
						I2.Loc.ScriptLocalization.Get(
							"dialogs/dialog_message_format"), 
						item.CharacterName, 
						item.Text);

				replyRoot.SetActive(true);
				otherReplyRoot.SetActive(false);
			}
		}

		/// <summary>
		/// With no subscribers the click does nothing.
		/// </summary>
		private void buttonClicked()
		{
			if (OnDialogClicked != null)
			{
				OnDialogClicked(this);
			}
		}
	}
}
