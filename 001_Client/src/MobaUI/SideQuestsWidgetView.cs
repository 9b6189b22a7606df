/*
 * Keeps a collapsible list of side-quest rows keyed by quest ID. The button toggles the shown
 * flag, swaps the background sprite and shows or hides every row. Rows are spawned from the scene
 * pool under the vertical layout and take the current shown state when created. The update methods
 * index the dictionary directly, so an ID passed before CreateNewQuest throws
 * KeyNotFoundException.
 */
using System.Collections.Generic;
using UISystem;
using UnityEngine;
using UnityEngine.UI;

namespace MobaUI
{
	public class SideQuestsWidgetView : View
	{
		[SerializeField]
		private UnityEngine.UI.VerticalLayoutGroup _layoutGroup;

		[SerializeField]
		private Button _showQuestsButton = null;

		[SerializeField]
		private Image _backSprite = null;

		[SerializeField]
		private Sprite _openBackSprite = null;

		[SerializeField]
		private Sprite _closedBackSprite = null;

		/// <summary>
		/// The list starts collapsed, so rows are created hidden until the button is pressed.
		/// </summary>
		private bool _isShowed = false;
		private readonly Dictionary<int, PVESideQuestItemView> _items = new Dictionary<int, PVESideQuestItemView>();

		private void Awake()
		{
			if (_showQuestsButton != null)
			{
				_showQuestsButton.onClick.AddListener( OnClickShowQuests );
			}
		}
		   
		private void OnClickShowQuests()
		{			
			_isShowed = ! _isShowed;

			_backSprite.sprite = _isShowed ? _openBackSprite : _closedBackSprite;

			foreach(KeyValuePair<int, PVESideQuestItemView> info in _items)
			{
				info.Value.Show(_isShowed);
			}
		}

		public bool ContainQuest(int id)
		{
			return _items.ContainsKey(id);
		}

		/// <summary>
		/// A duplicate ID is logged and ignored, so the existing row is kept.
		/// </summary>
		public void CreateNewQuest(int id)
		{
			if (_items.ContainsKey(id))
			{
				Log.e("cant add new quest item");
				return;
			}

			PVESideQuestItemView itemView = Client.NotSingleton<Client.GameObjectsPool>
				.InstanceForScene(gameObject.scene)
				.SpawnAndReturnComponent<PVESideQuestItemView>( 
					"Assets/_DATA/GUI/windows/PVEQuests/PVESideQuestItem.prefab", 
				false );
			// SetParent keeps world scale by default, so the local scale is reset to 1 to fit the
			// layout.
			itemView.transform.SetParent(_layoutGroup.transform);
			(itemView.transform as RectTransform).localScale = Vector2.one;

			_items.Add(id, itemView);
			// The new row matches the list's current collapsed or open state.
			itemView.Show(_isShowed);
		}

		public void UpdateStarsCount(int id, int newStarsCount)
		{
			_items[id].UpdateStars(newStarsCount);
		}

		public void UpdateQuestText(int id, string text, int maxValue, int currentValue)
		{
			_items[id].UpdateQuestText(text, maxValue, currentValue);
		}

		public void UpdateState (int id, Shared.Battle.Trusted.PVEQuestState newState)
		{
			_items [id].UpdateState (newState);
		}
	}
}
