/*
 * Shows one quest star as three child images, one each for Progress, Done and Fail. Awake logs any
 * missing image, and UpdateState does nothing while any of them is missing.
 */
using UISystem;
using UnityEngine;
using UnityEngine.UI;

namespace MobaUI
{
	public class PVESideQuestStarView : View
	{
		[SerializeField]
		private Image _progressIcon = null;

		[SerializeField]
		private Image _doneIcon = null;

		[SerializeField]
		private Image _failIcon = null;

		private void Awake()
		{
			if (_progressIcon == null)
			{
				Log.e("not assigned _emptyStar");
			}

			if (_doneIcon == null)
			{
				Log.e("not assigned _fullStar");
			}

			if (_failIcon == null)
			{
				Log.e("not assigned _failIcon");
			}
		}

		/// <summary>
		/// Each icon is active only when state matches it, and SetActive runs only when the flag
		/// actually changes. A state other than the three hides all icons.
		/// </summary>
		public void UpdateState(Shared.Battle.Trusted.PVEQuestState state)
		{
			if (_progressIcon == null || _doneIcon == null || _failIcon == null)
			{
				return;
			}

			if (_doneIcon.gameObject.activeSelf != (state == Shared.Battle.Trusted.PVEQuestState.Done))
			{
				_doneIcon.gameObject.SetActive(state == Shared.Battle.Trusted.PVEQuestState.Done);
			}

			if (_progressIcon.gameObject.activeSelf != (state == Shared.Battle.Trusted.PVEQuestState.Progress))
			{
				_progressIcon.gameObject.SetActive(state == Shared.Battle.Trusted.PVEQuestState.Progress);
			}

			if (_failIcon.gameObject.activeSelf != (state == Shared.Battle.Trusted.PVEQuestState.Fail))
			{
				_failIcon.gameObject.SetActive(state == Shared.Battle.Trusted.PVEQuestState.Fail);
			}
		}
	}
}
