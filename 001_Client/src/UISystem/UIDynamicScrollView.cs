/*
 * A virtualized scroll list: only cells near the viewport exist, spawned from the pool and
 * despawned as they leave, while the content rect is shifted so rows already shown stay still on
 * screen. Reset measures one sample per prefab type to learn every row's size, then fills forward
 * from index 0. Each scroll callback adds rows at both ends, drops rows far outside, and syncs the
 * optional scroll bars, which map 0 to 1 onto the full virtual length. _startIndex and _endIndex
 * bound the live window, and _cellList[i - _startIndex] holds the cell for data index i.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Client;

namespace UISystem
{
	public class UIDynamicScrollView : UIScrollView
	{
		[SerializeField]
		protected Scrollbar _horizontalScrollBar;

		[SerializeField]
		protected Scrollbar _verticalScrollBar;

		[SerializeField]
		[Header("Offsets")]
		protected Vector2 _leftTopPadding = Vector2.zero;

		[SerializeField]
		protected Vector2 _rightBottomPadding = Vector2.zero;

		[SerializeField]
		protected float _spacing;

		private ResetableScrollRect _resetableScrollRect;

		protected IDynamicScrollViewDataSource _dynamicDataSource;

		/// <summary>
		/// Both bounds are -1 while no cell is live.
		/// </summary>
		protected int _startIndex;

		protected int _endIndex;

		protected int _cellCount;

		/// <summary>
		/// One measured size per prefab slot; _cellSizeMap maps each data index to its slot.
		/// </summary>
		protected Vector2[] _cellSizes;

		protected int[] _cellSizeMap;

		/// <summary>
		/// Sum of content shifts made by adding or removing cells within one scroll callback; reset
		/// to zero at its end.
		/// </summary>
		protected Vector2 _dragOffset = Vector2.zero;

		protected Vector2 _prevDirection = Vector2.zero;

		protected Vector2 _totalContentSize = Vector2.zero;

		/// <summary>
		/// Content length minus viewport, the span a scroll-bar value of 1 stands for.
		/// </summary>
		protected Vector2 _totalScrollableSize = Vector2.zero;

		protected ResetableScrollRect scrollRect
		{
			get
			{
				if (_resetableScrollRect == null)
				{
					_resetableScrollRect = (_scroll as ResetableScrollRect);
				}
				return _resetableScrollRect;
			}
		}

		public override void Hide()
		{
			if (_horizontalScrollBar != null)
			{
				_horizontalScrollBar.onValueChanged.RemoveAllListeners();
			}
			if (_verticalScrollBar != null)
			{
				_verticalScrollBar.onValueChanged.RemoveAllListeners();
			}
			base.Hide();
		}

		public override void Setup(IScrollViewDelegate scrollDelegate, IScrollViewDataSource scrollDataSource)
		{
			base.Setup(scrollDelegate, scrollDataSource);
			if (_horizontalScrollBar != null)
			{
				_horizontalScrollBar.onValueChanged.RemoveAllListeners();
				_horizontalScrollBar.onValueChanged.AddListener(OnHorizontalScrollBarValueChanged);
			}
			if (_verticalScrollBar != null)
			{
				_verticalScrollBar.onValueChanged.RemoveAllListeners();
				_verticalScrollBar.onValueChanged.AddListener(OnVerticalScrollBarValueChanged);
			}
			_dynamicDataSource = (scrollDataSource as IDynamicScrollViewDataSource);
			_startIndex = -1;
			_endIndex = -1;
			_cellCount = 0;
			_prevDirection = Vector2.zero;
			_totalContentSize = Vector2.zero;
			_totalScrollableSize = Vector2.zero;
		}

		public override void Clear()
		{
			base.Clear();
			_startIndex = (_endIndex = -1);
			_cellCount = 0;
			_prevDirection = Vector2.zero;
			_totalContentSize = Vector2.zero;
			_totalScrollableSize = Vector2.zero;
			// These steps set the content's size and position to zero.
			Vector2 sizeDelta = scrollRect.content.sizeDelta;
			sizeDelta = Vector2.zero;
			scrollRect.content.sizeDelta = sizeDelta;
			sizeDelta = scrollRect.content.anchoredPosition;
			sizeDelta = Vector2.zero;
			scrollRect.content.anchoredPosition = sizeDelta;
		}

		public override void Reset()
		{
			Clear();
			_cellCount = _dataSource.GetCellsCount();
			CollectCellSizes();
			// _startIndex is 0 and _endIndex -1 here, so TryAddCells begins at index 0 and
			// ShouldAddCell accepts it because the list is empty.
			_startIndex = ((_cellCount <= 0) ? (-1) : 0);
			TryAddCells(_endIndex, 1);
			// Must follow CollectCellSizes, which builds the size map it sums.
			SetupScrollBar();
			UpdateScrollBar();
			_delegate.TableReloaded();
		}

		public void ReloadData()
		{
			// With an empty window the bounds are -1 and the loop does not run.
			for (int i = _startIndex; i >= 0 && i <= _endIndex; i++)
			{
				_dataSource.UpdateCellAtIndex(_cellList[i - _startIndex], i);
			}
		}

		public override void UpdateCellAtIndex(int index)
		{
			base.UpdateCellAtIndex(index);
		}

		protected void CollectCellSizes()
		{
			_cellSizeMap = new int[_cellCount];
			_cellSizes = new Vector2[_cellPrefabs.Length];
			string text = string.Empty;
			string path = string.Empty;
			// Caches one spawned sample per prefab slot so each type is spawned only once; all
			// samples are despawned below. Rows of a type are assumed to share the prefab's rect
			// size.
			UIScrollViewCell[] array = new UIScrollViewCell[_cellPrefabs.Length];
			for (int i = 0; i < _cellCount; i++)
			{
				text = GetCellTypeForIndex(i);
				for (byte b = 0; b < _cellPrefabs.Length; b = (byte)(b + 1))
				{
					if (string.Equals(_cellPrefabs[b].key, text))
					{
						path = _cellPrefabs[b].path;
						UIScrollViewCell uIScrollViewCell = array[b];
						if (uIScrollViewCell == null)
						{
							uIScrollViewCell = _pool.SpawnAndReturnComponent<UIScrollViewCell>(path, false);
							array[b] = uIScrollViewCell;
						}
						Vector2 size = uIScrollViewCell.GetComponent<RectTransform>().rect.size;
						_cellSizes[b] = size;
						// An index whose key matches no prefab keeps the default slot 0.
						_cellSizeMap[i] = b;
						break;
					}
				}
			}
			for (int j = 0; j < array.Length; j++)
			{
				if (array[j] != null)
				{
					GameObjectsPool.SafeDespawn(array[j].gameObject);
				}
			}
		}

		protected string GetCellTypeForIndex(int index)
		{
			string text = string.Empty;
			if (_dynamicDataSource != null)
			{
				text = _dynamicDataSource.GetCellTypeKeyForIndex(index);
			}
			// A null or empty key falls back to the first prefab.
			if (string.IsNullOrEmpty(text))
			{
				text = _cellPrefabs[0].key;
			}
			return text;
		}

		protected bool CanAddCell(int index)
		{
			bool result = false;
			result = (index >= 0 && index < _cellCount);
			return result;
		}

		protected virtual bool ShouldAddCell(int index)
		{
			if (_cellList.Count == 0)
			{
				return true;
			}
			bool result = false;
			Vector2 offset = Vector2.zero;
			// offset is the signed sum of row sizes from index back toward _startIndex, excluding
			// the start row and spacing.
			int rowsFromStart = index - _startIndex;
			int step = Math.Sign(rowsFromStart);
			for (int i = index; i != _startIndex; i -= step)
			{
				offset += _cellSizes[_cellSizeMap[i]] * step;
			}
			Vector2 fromStart = offset + _cellSizes[_cellSizeMap[index]] * 2.5f;
			// Example: 100-high rows, 400-high viewport, content at y 0, _startIndex 0. Index 5
			// gives offset 500 and toEnd 150 - 500 + 400 = 50, so it is added; index 6 gives -50
			// and filling stops. With both axes enabled the vertical result wins.
			Vector2 toEnd = _cellSizes[_cellSizeMap[index]] * 1.5f - offset + scrollRect.viewport.rect.size;
			if (scrollRect.horizontal)
			{
				fromStart += scrollRect.content.anchoredPosition;
				toEnd -= scrollRect.content.anchoredPosition;
				result = (fromStart.x >= 0f && toEnd.x >= 0f);
			}
			if (scrollRect.vertical)
			{
				fromStart -= scrollRect.content.anchoredPosition;
				toEnd += scrollRect.content.anchoredPosition;
				result = (fromStart.y >= 0f && toEnd.y >= 0f);
			}
			return result;
		}

		protected virtual bool ShouldRemoveCell(UIScrollViewCell cell, int index)
		{
			bool result = false;
			RectTransform component = cell.GetComponent<RectTransform>();
			Vector2 offset = Vector2.zero;
			int rowsFromStart = index - _startIndex;
			int step = Math.Sign(rowsFromStart);
			for (int i = index; i != _startIndex; i -= step)
			{
				offset += _cellSizes[_cellSizeMap[i]] * step;
			}
			Vector2 fromStart = offset + component.rect.size * 2.5f;
			Vector2 toEnd = component.rect.size * 1.5f - offset + scrollRect.viewport.rect.size;
			if (scrollRect.horizontal)
			{
				fromStart += scrollRect.content.anchoredPosition;
				toEnd -= scrollRect.content.anchoredPosition;
				// Uses the cell's live rect and strict comparisons, so a cell that just passed
				// ShouldAddCell is not removed straight away.
				result = (fromStart.x < 0f || toEnd.x < 0f);
			}
			if (scrollRect.vertical)
			{
				fromStart -= scrollRect.content.anchoredPosition;
				toEnd += scrollRect.content.anchoredPosition;
				result = (fromStart.y < 0f || toEnd.y < 0f);
			}
			return result;
		}

		protected override void OnCellWillShow(UIScrollViewCell cell)
		{
			base.OnCellWillShow(cell);
		}

		protected virtual void AddCellAtIndex(UIScrollViewCell cell, int index)
		{
			// Computed from the old bounds because the shift tests below still compare with the
			// old _startIndex; the fields are updated only after layout.
			int newStartIndex = (index < _startIndex) ? index : _startIndex;
			int newEndIndex = (index > _endIndex) ? index : _endIndex;
			_cellList.Insert(index - newStartIndex, cell);
			Vector2 shift = Vector2.zero;
			Vector2 mask = Vector2.zero;
			if (scrollRect.horizontal)
			{
				RectTransform component = cell.GetComponent<RectTransform>();
				// Prepending a row shifts content by its size plus spacing so the rows already shown
				// stay put on screen.
				shift.x = ((index < _startIndex) ? (-(component.rect.size.x + _spacing)) : 0f);
				// The mask selects the layout axis for UpdateContent: right for horizontal, down
				// for vertical.
				mask = Vector2.right;
			}
			if (scrollRect.vertical)
			{
				RectTransform component2 = cell.GetComponent<RectTransform>();
				shift.y = ((index < _startIndex) ? (component2.rect.size.y + _spacing) : 0f);
				mask = Vector2.down;
			}
			cell.gameObject.transform.SetParent(scrollRect.content.gameObject.transform, false);
			cell.gameObject.SetActive(true);
			Vector2 anchoredPosition = scrollRect.content.anchoredPosition;
			anchoredPosition += shift;
			scrollRect.content.anchoredPosition = anchoredPosition;
			_dragOffset += shift;
			UpdateContent(mask);
			_startIndex = newStartIndex;
			_endIndex = newEndIndex;
		}

		protected virtual void RemoveCellAtIndex(UIScrollViewCell cell, int index)
		{
			// Only a window end moves a bound; the callers remove cells from the ends only.
			int newStartIndex = (index != _startIndex) ? _startIndex : (_startIndex + 1);
			int newEndIndex = (index != _endIndex) ? _endIndex : (_endIndex - 1);
			_cellList.Remove(cell);
			Vector2 shift = Vector2.zero;
			Vector2 mask = Vector2.zero;
			if (scrollRect.horizontal)
			{
				RectTransform component = cell.GetComponent<RectTransform>();
				float x;
				if (index == _startIndex)
				{
					Rect rect = component.rect;
					Vector2 size = rect.size;
					x = size.x + _spacing;
				}
				else
				{
					x = 0f;
				}
				shift.x = x;
				mask = Vector2.right;
			}
			if (scrollRect.vertical)
			{
				RectTransform component2 = cell.GetComponent<RectTransform>();
				// Removing the first row shifts content back by its height plus spacing so the rest
				// do not jump.
				shift.y = ((index != _startIndex) ? 0f : (-(component2.rect.size.y + _spacing)));
				mask = Vector2.down;
			}
			Vector2 anchoredPosition = scrollRect.content.anchoredPosition;
			anchoredPosition += shift;
			scrollRect.content.anchoredPosition = anchoredPosition;
			_dragOffset += shift;
			// The cell is already out of _cellList, so the re-layout below skips it.
			GameObjectsPool.SafeDespawn(cell.gameObject);
			UpdateContent(mask);
			_startIndex = newStartIndex;
			_endIndex = newEndIndex;
		}

		protected virtual void UpdateContent(Vector2 mask)
		{
			// Example, vertical (mask 0,-1): top padding 10, two 100-high rows, spacing 5 put rows
			// at y -10 and -115. The running vector ends at -230 with bottom padding 10, and
			// scaling by the mask turns it into a content height of 230. The spacing after the
			// last row is counted, and the cross-axis size becomes 0.
			Vector2 vector = Vector2.Scale(_leftTopPadding, mask);
			for (int i = 0; i < _cellList.Count; i++)
			{
				Vector3 localPosition = _cellList[i].transform.localPosition;
				RectTransform component = _cellList[i].GetComponent<RectTransform>();
				localPosition = vector;
				vector += Vector2.Scale(component.rect.size, mask);
				vector += mask * _spacing;
				_cellList[i].transform.localPosition = localPosition;
			}
			vector += Vector2.Scale(_rightBottomPadding, mask);
			Vector2 sizeDelta = scrollRect.content.sizeDelta;
			sizeDelta = Vector2.Scale(vector, mask);
			scrollRect.content.sizeDelta = sizeDelta;
		}

		protected void SetupCellRT(RectTransform cellRT)
		{
			// Anchoring at the left-middle or top-centre edge lets UpdateContent's positions
			// measure from each row's leading edge.
			if (scrollRect.horizontal)
			{
				Vector2 vector = new Vector2(0f, 0.5f);
				cellRT.pivot = vector;
				cellRT.anchorMin = vector;
				cellRT.anchorMax = vector;
			}
			if (scrollRect.vertical)
			{
				Vector2 vector2 = new Vector2(0.5f, 1f);
				cellRT.pivot = vector2;
				cellRT.anchorMin = vector2;
				cellRT.anchorMax = vector2;
			}
		}

		protected void TryAddCells(int initialIndex, int step)
		{
			// Starts one past the given bound, so passing _endIndex with step 1 extends the window
			// forward and _startIndex with -1 extends it backward.
			int num = initialIndex + step;
			while (CanAddCell(num) && ShouldAddCell(num))
			{
				string cellTypeForIndex = GetCellTypeForIndex(num);
				string path = string.Empty;
				for (byte b = 0; b < _cellPrefabs.Length; b = (byte)(b + 1))
				{
					if (string.Equals(_cellPrefabs[b].key, cellTypeForIndex))
					{
						path = _cellPrefabs[b].path;
						break;
					}
				}
				UIScrollViewCell cell = _pool.SpawnAndReturnComponent<UIScrollViewCell>(path, false);
				// Filled before layout, so AddCellAtIndex and UpdateContent read the rect after
				// the data is applied.
				_dataSource.UpdateCellAtIndex(cell, num);
				RectTransform component = cell.GetComponent<RectTransform>();
				SetupCellRT(component);
				AddCellAtIndex(cell, num);
				OnCellWillShow(cell);
				// Shown with the last child slot as priority, after parenting in AddCellAtIndex.
				cell.Show(scrollRect.content.childCount - 1);
				num += step;
			}
		}

		protected void TryRemoveCells(int initialIndex, int step)
		{
			int num = initialIndex;
			// Removing at the start advances _startIndex with num, so the lookup stays at slot 0;
			// removing at the end lowers _endIndex, so it reaches the new last slot. The loop ends
			// when the list empties.
			for (UIScrollViewCell uIScrollViewCell = (_cellList.Count > 0) ? _cellList[num - _startIndex] : null; uIScrollViewCell != null && ShouldRemoveCell(uIScrollViewCell, num); uIScrollViewCell = (_cellList.Count > 0) ? _cellList[num - _startIndex] : null)
			{
				OnCellWillHide(uIScrollViewCell);
				uIScrollViewCell.Hide();
				RemoveCellAtIndex(uIScrollViewCell, num);
				num += step;
			}
		}

		protected override void OnValueChanged(Vector2 direction)
		{
			base.OnValueChanged(direction);
			if (_cellCount == 0)
			{
				return;
			}
			// Adds run at both ends before any removal.
			TryAddCells(_startIndex, -1);
			TryAddCells(_endIndex, 1);
			float num = 0f;
			if (scrollRect.horizontal)
			{
				num = _prevDirection.x - direction.x;
			}
			if (scrollRect.vertical)
			{
				num = _prevDirection.y - direction.y;
			}
			// Removal is skipped only when the window already ends at the last cell and the
			// normalized position on the scroll axis has not dropped since the previous callback.
			if (_endIndex < _cellCount - 1 || num > 0f)
			{
				TryRemoveCells(_startIndex, 1);
				TryRemoveCells(_endIndex, -1);
				// Content shifted by adds or removes during this callback flags the scroll rect
				// through ResetScroll.
				if (_dragOffset != Vector2.zero)
				{
					scrollRect.ResetScroll = true;
				}
			}
			_dragOffset = Vector2.zero;
			UpdateScrollBar();
			_prevDirection = direction;
		}

		protected void SetupScrollBar()
		{
			for (int i = 0; i < _cellSizeMap.Length; i++)
			{
				// Sums every row's measured size on both axes, without spacing or padding; relies
				// on Clear having zeroed the total.
				_totalContentSize += _cellSizes[_cellSizeMap[i]];
			}
			float num = 0f;
			if (_horizontalScrollBar != null)
			{
				Rect rect = scrollRect.viewport.rect;
				Vector2 size = rect.size;
				num = size.x / _totalContentSize.x;
				// Thumb size is viewport over content, capped at 1, and the bar hides when
				// everything fits. Ten 100-high rows in a 400 viewport give 0.4 and a scrollable
				// span of 600.
				num = ((!(num > 1f)) ? num : 1f);
				_horizontalScrollBar.size = num;
				if (num == 1f)
				{
					_horizontalScrollBar.gameObject.SetActive(false);
				}
				else
				{
					_horizontalScrollBar.gameObject.SetActive(true);
				}
			}
			if (_verticalScrollBar != null)
			{
				Rect rect2 = scrollRect.viewport.rect;
				num = rect2.size.y / _totalContentSize.y;
				num = ((!(num > 1f)) ? num : 1f);
				_verticalScrollBar.size = num;
				if (num == 1f)
				{
					_verticalScrollBar.gameObject.SetActive(false);
				}
				else
				{
					_verticalScrollBar.gameObject.SetActive(true);
				}
			}
			_totalScrollableSize = _totalContentSize - scrollRect.viewport.rect.size;
		}

		protected void UpdateScrollBar()
		{
			// Virtual position is the content offset plus rows before the window, with x negated.
			// Example: _startIndex 3, 100-high rows, content y 50 gives 350, and 350/600 is about
			// 0.58.
			Vector2 vector = Vector2.Scale(scrollRect.content.anchoredPosition, new Vector2(-1f, 1f));
			for (int i = 0; i < _startIndex; i++)
			{
				vector += _cellSizes[_cellSizeMap[i]];
			}
			if (_horizontalScrollBar != null)
			{
				_horizontalScrollBar.value = vector.x / _totalScrollableSize.x;
			}
			if (_verticalScrollBar != null)
			{
				_verticalScrollBar.value = vector.y / _totalScrollableSize.y;
			}
		}

		protected virtual void OnHorizontalScrollBarValueChanged(float value)
		{
			// Inverse of UpdateScrollBar: the virtual position minus rows before the window gives
			// the content offset, so a value the bar reports back lands on the same position.
			float num = value * _totalScrollableSize.x;
			for (int i = 0; i < _startIndex; i++)
			{
				num -= _cellSizes[_cellSizeMap[i]].x;
			}
			Vector2 anchoredPosition = scrollRect.content.anchoredPosition;
			anchoredPosition.x = -num;
			scrollRect.content.anchoredPosition = anchoredPosition;
		}

		protected virtual void OnVerticalScrollBarValueChanged(float value)
		{
			float num = value * _totalScrollableSize.y;
			for (int i = 0; i < _startIndex; i++)
			{
				num -= _cellSizes[_cellSizeMap[i]].y;
			}
			Vector2 anchoredPosition = scrollRect.content.anchoredPosition;
			anchoredPosition.y = num;
			scrollRect.content.anchoredPosition = anchoredPosition;
		}
	}
}
