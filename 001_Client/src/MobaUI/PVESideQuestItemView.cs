/*
 * Draws one side-quest row: pooled star icons in a horizontal layout, a text line with an optional
 * progress counter, and a text colour per quest state. The last star count and text values are
 * cached so repeated updates with the same values do nothing. Stars are spawned from and despawned
 * to this scene's GameObjectsPool, and _stars mirrors the stars under the panel. Show toggles the
 * row's text and layout element when the list collapses.
 */
using System.Collections.Generic;
using TMPro;
using UISystem;
using UnityEngine;
using UnityEngine.UI;

namespace MobaUI
{
	public class PVESideQuestItemView : View
	{
		[SerializeField]
		private HorizontalLayoutGroup _starsPanel = null;

		[SerializeField]
		private TextMeshProUGUI _questText = null;

		[SerializeField]
		private LayoutElement _layoutElement = null;

		[SerializeField][Header("Colors")]
		private Color progressTextColor = default(Color);

		[SerializeField]
		private Color doneQuestColor = default(Color);

		[SerializeField]
		private Color failQuestColor = default(Color);

		/// <summary>
		/// Cached values start at 0 stars and null text with 0/0, so a first call matching those
		/// defaults changes nothing.
		/// </summary>
		private int _starsCount = 0;
		private string _text;
		private int _maxValue = 0;
		private int _currValue = 0;

		private readonly List<PVESideQuestStarView> _stars = new List<PVESideQuestStarView>();

		private void Awake()
		{
			if (_starsPanel == null)
			{
				Log.e("Not assigned HorizontalLayoutGroup for stars in QuestItemView");
			}

			if (_questText == null)
			{
				Log.e("Not assigned Text in QuestItemView");
			}
		}

		public void UpdateStars(int newStarsCount)
		{
			if (_starsPanel == null)
			{
				return;
			}

			// Negative counts are ignored, and an unchanged count is a no-op.
			if (_starsCount == newStarsCount || newStarsCount < 0)
			{
				return;
			}

			if (newStarsCount > _starsCount)
			{
				// Only the difference is spawned: going from 2 to 5 stars spawns 3. New stars
				// start in Progress, so UpdateState is needed afterwards to match the quest's real
				// state.
				for(int i = 0; i < newStarsCount - _starsCount; ++i)
				{
					PVESideQuestStarView starView = Client.NotSingleton<Client.GameObjectsPool>
						.InstanceForScene(gameObject.scene)
						.SpawnAndReturnComponent<PVESideQuestStarView>(
							"Assets/_DATA/GUI/windows/PVEQuests/PVESideQuestStar.prefab", 
							false );

					starView.transform.SetParent(_starsPanel.transform);

					(starView.transform as RectTransform).localScale = Vector2.one;
					
					starView.UpdateState (Shared.Battle.Trusted.PVEQuestState.Progress);
					_stars.Add(starView);
				}
			}
			else
			{
				// Removes from the end down to index newStarsCount: going from 5 to 2 despawns
				// indices 4, 3 and 2.
				for(int i = _stars.Count - 1; i >= newStarsCount; --i)
				{
					Client.NotSingleton<Client.GameObjectsPool>.
						InstanceForScene(gameObject.scene)
						.Despawn(_stars[i].gameObject);
					_stars.RemoveAt(i);
				}
			}

			_starsCount = newStarsCount;
		}

		public void UpdateQuestText( string newText, int maxValue, int currValue)
		{
			// The cache is updated even when the text object is missing, so a later identical call
			// is skipped.
			if (newText == _text && maxValue == _maxValue && currValue == _currValue)
			{
				return;
			}

			SetupQuestText( newText, maxValue, currValue );
			_maxValue = maxValue;
			_currValue = currValue;
			_text = newText;
		}

		/// <summary>
		/// Stars are updated even when the text object is missing. A state other than the three
		/// handled keeps the text white.
		/// </summary>
		public void UpdateState(Shared.Battle.Trusted.PVEQuestState newState)
		{
			for(int i = 0; i < _stars.Count; ++i)
			{
				_stars[i].UpdateState( newState );
			}

			if (_questText == null)
			{
				return;
			}

			var newColor = Color.white;
			switch(newState)
			{
				case Shared.Battle.Trusted.PVEQuestState.Progress:
					newColor = progressTextColor;
					break;

				case Shared.Battle.Trusted.PVEQuestState.Done:
					newColor = doneQuestColor;
					break;

				case Shared.Battle.Trusted.PVEQuestState.Fail:
					newColor = failQuestColor;
					break;
			}

			if (_questText.color != newColor)
			{
				_questText.color = newColor;
			}
		}

		private void SetupQuestText(string text, int maxValue, int currValue)
		{
			if (_questText == null)
			{
				return;
			}

			// A maxValue above 1 adds a counter; for example, text "Kill" with 3 of 5 gives "Kill:
			// 3/5". A maxValue of 1 or less shows the bare text.
			if (maxValue > 1)
			{
				_questText.text = string.Format ("{0}: {1}/{2}", text, currValue, maxValue);
			}
			else
			{
				_questText.text = text;
			}
		}

		/// <summary>
		/// Sets every star to Done for either argument and leaves the text colour as it was.
		/// </summary>
		public void SetStarsComplete(bool isComplete)
		{
			for(int i = 0; i < _stars.Count; ++i)
			{
				_stars[i].UpdateState(Shared.Battle.Trusted.PVEQuestState.Done);
			}
		}

		/// <summary>
		/// Hides the text object and turns off the LayoutElement; the stars are not touched here.
		/// </summary>
		public void Show(bool isShow)
		{
			if (_questText != null)
			{
				_questText.gameObject.SetActive (isShow);
			}

			if (_layoutElement != null)
			{
				_layoutElement.enabled = isShow;
			}
		}
	}
}
