/*
 * A single experience reward slot whose write-only properties format each value straight into its
 * serialized UI elements.
 */
using UISystem;
using UnityEngine;
using TMPro;

namespace Client.UI.Quests {

	public class ExperienceRewardSlot : View {
		
		[SerializeField]
		private UnityEngine.UI.Image icon;
		[SerializeField]
		private TextMeshProUGUI levelLabel;
		[SerializeField]
		private TextMeshProUGUI experienceLabel;
		[SerializeField]
		private RectTransform progressBarBg;
		[SerializeField]
		private UnityEngine.UI.Image progressBarFill;

		public Sprite Icon {
			set {
				icon.sprite = value;
			}
		}

		public int Experience {
			set {
				experienceLabel.text = string.Format("+{0}xp", value);
			}
		}

		public int Level {
			set {
				// Rich-text size tags draw the number larger than the lvl suffix.
				levelLabel.text = string.Format("<size=44>{0}</size><size=34>lvl</size>", value);
			}
		}

		public float Progress {
			set {
				// The fill width is the value times the background width, so progress is taken as
				// a 0..1 fraction. For example, 0.25 on a 400-wide background gives a 100-wide
				// fill, and the fill's height is kept.
				progressBarFill.rectTransform.sizeDelta = new Vector2(value * progressBarBg.sizeDelta.x, progressBarFill.rectTransform.sizeDelta.y);
			}
		}

	}
}
