/*
 * Lays out a virtualized scroll list as a table. Consecutive data indices are grouped into levels,
 * each a row when scrolling vertically or a column when scrolling horizontally, and only the cells
 * from _startIndex to _endIndex are live. ShouldAddCell and ShouldRemoveCell decide by distance
 * from the viewport whether an index belongs in that window. AddCellAtIndex and RemoveCellAtIndex
 * keep _cellList in index order and shift the content when a level appears or disappears at the
 * front. UpdateContent then places every live cell, spacing each level by one shared size.
 */
using System;
using UnityEngine;

namespace UISystem
{
    public class UIDynamicTable : UIDynamicScrollView
    {
        /// <summary>
        /// Index i lies in level i / _cellCountOnLevel, in slot i minus level times count. With 3
        /// per level, index 7 is level 2, slot 1.
        /// </summary>
        [SerializeField]
        [Header("Table")]
        private int _cellCountOnLevel = 1;
        /// <summary>
        /// The largest padded level size over all levels. UpdateContent uses it for every level,
        /// whatever that level's own cells measure.
        /// </summary>
        private Vector2 _levelSize;

        /// <summary>
        /// The cell count and sizes must be ready before SetupLevelSize reads them. _startIndex is
        /// -1 when the data source is empty.
        /// </summary>
        public override void Reset()
        {
            Clear();

            _cellCount = _dataSource.GetCellsCount();
            CollectCellSizes();
            SetupLevelSize();
            _startIndex = _cellCount > 0 ? 0 : -1;
            TryAddCells(_endIndex, 1);

            SetupScrollBar();
            UpdateScrollBar();
            _delegate.TableReloaded();
        }

        /// <summary>
        /// magnitude is the signed sum of the level sizes between the first live level and this
        /// index's level. Margins of 2.5 and 1.5 level sizes widen the window. Example, vertical,
        /// 100-high levels, 400-high viewport, content at y 0: three levels past the start gives
        /// startPos 550 and endPos 250, so the cell is added. Six levels past gives endPos -50, so
        /// it is not.
        /// </summary>
        protected override bool ShouldAddCell(int index)
        {
            if (_cellList.Count == 0)
            {
                return true;
            }

            var result = false;

            var magnitude = Vector2.zero;
            var startLevel = _startIndex / _cellCountOnLevel;
            var index_level = index / _cellCountOnLevel;
            var sign = Math.Sign(index_level - startLevel);

            var levelSize = Vector2.zero;

            // The loop stops before the start level. sign is negative for indices before the
            // start, which makes magnitude negative.
            for (int i = index_level; i != startLevel; i -=sign)
            {
                levelSize = GetMaxSizeForLevel(i);
                magnitude += levelSize * sign;
            }

            levelSize = GetMaxSizeForLevel(index_level);
            var startPos = magnitude + levelSize * 2.5f;
            var endPos = levelSize * 1.5f - magnitude + scrollRect.viewport.rect.size;

            if (scrollRect.horizontal)
            {
                startPos += scrollRect.content.anchoredPosition;
                endPos -= scrollRect.content.anchoredPosition;
                result = startPos.x >= 0 && endPos.x >= 0;
            }

            // When both axes are enabled, the vertical test decides. When neither is, the result
            // is false.
            if (scrollRect.vertical)
            {
                startPos -= scrollRect.content.anchoredPosition;
                endPos += scrollRect.content.anchoredPosition;
                result = startPos.y >= 0 && endPos.y >= 0;
            }

            return result;
        }

        /// <summary>
        /// Uses the same measurement as ShouldAddCell and removes the cell once either bound goes
        /// negative on the scrolling axis.
        /// </summary>
        protected override bool ShouldRemoveCell(UIScrollViewCell cell, int index)
        {
            var result = false;

            var magnitude = Vector2.zero;
            var startLevel = _startIndex / _cellCountOnLevel;
            var index_level = index / _cellCountOnLevel;
            var sign = Math.Sign(index_level - startLevel);

            var levelSize = Vector2.zero;

            for (int i = index_level; i != startLevel; i -= sign)
            {
                levelSize = GetMaxSizeForLevel(i);
                magnitude += levelSize * sign;
            }

            levelSize = GetMaxSizeForLevel(index_level);
            var startPos = magnitude + levelSize * 2.5f;
            var endPos = levelSize * 1.5f - magnitude + scrollRect.viewport.rect.size;

            if (scrollRect.horizontal)
            {
                startPos += scrollRect.content.anchoredPosition;
                endPos -= scrollRect.content.anchoredPosition;
                result = startPos.x < 0 || endPos.x < 0;
            }

            if (scrollRect.vertical)
            {
                startPos -= scrollRect.content.anchoredPosition;
                endPos += scrollRect.content.anchoredPosition;
                result = startPos.y < 0 || endPos.y < 0;
            }

            return result;
        }

        protected override void AddCellAtIndex(UIScrollViewCell cell, int index)
        {
            // The range grows to include the index. A cell before _startIndex goes to the front,
            // and any other goes at its offset from the start, so the list stays in index order.
            var startIndex = index < _startIndex ? index : _startIndex;
            var endIndex = index > _endIndex ? index : _endIndex;

            _cellList.Insert(index - startIndex, cell);

            var offset = Vector2.zero;
            var mask = Vector2.zero;

            var level = index / _cellCountOnLevel;
            var startLevel = _startIndex / _cellCountOnLevel;
            var levelSize = GetMaxSizeForLevel(level);
            
            if (scrollRect.horizontal)
            {
                // Adding a level before the start shifts the content by that level's size plus
                // spacing, so visible cells stay where they were on screen.
                offset.x = level < startLevel ? -(levelSize.x + _spacing) : 0;
                mask = Vector2.right;
            }

            if (scrollRect.vertical)
            {
                // Example with 3 per level and the start at index 6: adding index 5 opens level 1
                // and causes a shift. Adding index 4 next stays inside the new start level, so
                // nothing shifts.
                offset.y = level < startLevel ? levelSize.y + _spacing : 0;
                mask = Vector2.down;
            }

            cell.gameObject.transform.SetParent(scrollRect.content.gameObject.transform, false);
            cell.gameObject.SetActive(true);

            var pos = scrollRect.content.anchoredPosition;
            pos += offset;
            scrollRect.content.anchoredPosition = pos;
            _dragOffset += offset;

            _startIndex = startIndex;
            _endIndex = endIndex;

            UpdateContent(mask);
        }

        protected override void RemoveCellAtIndex(UIScrollViewCell cell, int index)
        {
            // Removing the first index advances the start and removing the last pulls back the
            // end. Any other index leaves both bounds unchanged.
            var startIndex = index != _startIndex ? _startIndex : _startIndex + 1;
            var endIndex = index != _endIndex ? _endIndex : _endIndex - 1;

            _cellList.Remove(cell);

            var offset = Vector2.zero;
            var mask = Vector2.zero;

            var level = index / _cellCountOnLevel;
            var startLevel = startIndex / _cellCountOnLevel;
            var currStartLevel = _startIndex / _cellCountOnLevel;
            var levelSize = GetMaxSizeForLevel(level);

            // The content shifts back only when the start level changes. With 3 per level and the
            // start at 5, removing index 5 moves the start to level 2 and shifts by one level plus
            // spacing.
            if (scrollRect.horizontal)
            {
                offset.x = currStartLevel == startLevel ? 0 : levelSize.x + _spacing;
                mask = Vector2.right;
            }

            if (scrollRect.vertical)
            {
                offset.y = currStartLevel == startLevel ? 0 : -(levelSize.y + _spacing);
                mask = Vector2.down;
            }

            var pos = scrollRect.content.anchoredPosition;
            pos += offset;
            scrollRect.content.anchoredPosition = pos;
            _dragOffset += offset;

            cell.Hide();
            Client.GameObjectsPool.SafeDespawn(cell.gameObject);

            _startIndex = startIndex;
            _endIndex = endIndex;

            UpdateContent(mask);
        }

        /// <summary>
        /// mask is the scroll direction: down for vertical, right for horizontal. mask2 runs across
        /// the level: (1,0) for vertical, (0,-1) for horizontal.
        /// </summary>
        protected override void UpdateContent(Vector2 mask)
        {
            var pos = Vector2.Scale(_leftTopPadding, mask);
            var offset = Vector3.zero;
            var mask2 = new Vector2(mask.y * -1, mask.x * -1);

            var prevLevel = -1;
            var index = 0;
            var level = 0;

            var curLevel = Vector2.zero;
            var cellPos = Vector2.zero;

            var contentSize = pos;

            for (int i = 0; i < _cellList.Count; ++i)
            {
                level = (_startIndex + i) / _cellCountOnLevel;
                index = (_startIndex + i) - level * _cellCountOnLevel;

                // The slot size across the level is the padded level size minus both paddings and
                // the inner spacings, split evenly. With 330, paddings 10 and 10, spacing 5 and 3
                // per level, that gives 100.
                if (level != prevLevel)
                {
                    curLevel = _levelSize;
                    if (scrollRect.horizontal)
                    {
                        curLevel.y -= _leftTopPadding.y + _rightBottomPadding.y + _spacing * (_cellCountOnLevel - 1);
                        curLevel.y /= _cellCountOnLevel;
                    }
                    else
                    {
                        curLevel.x -= _leftTopPadding.x + _rightBottomPadding.x + _spacing * (_cellCountOnLevel - 1);
                        curLevel.x /= _cellCountOnLevel;
                    }
                }

                // The first level only adds its size to contentSize, so it starts at the leading
                // padding.
                if (prevLevel == -1)
                {
                    contentSize += Vector2.Scale(_levelSize, mask);
                    prevLevel = level;
                }

                if (level != prevLevel)
                {
                    pos += Vector2.Scale(_levelSize, mask);
                    pos += mask * _spacing;
                    contentSize += Vector2.Scale(_levelSize, mask);
                    contentSize += mask * _spacing;

                    prevLevel = level;
                }

                // In that example the slots sit at index*105 + 10 - 115, which is -105, 0 and 105.
                cellPos = Vector2.Scale(curLevel, mask2 * index) + mask2 * _spacing * index;
                cellPos += Vector2.Scale(mask2, _leftTopPadding);
                cellPos -= Vector2.Scale( (_levelSize - curLevel) / 2, mask2);

                offset = pos + cellPos;
                _cellList[i].transform.localPosition = offset;
            }

            // The second scaling by mask turns the negative vertical sum into a positive height
            // and zeroes the across axis. sizeDelta then covers only the live levels.
            contentSize += Vector2.Scale(_rightBottomPadding, mask);
            contentSize = Vector2.Scale(contentSize, mask);

            scrollRect.content.sizeDelta = contentSize;
        }

        /// <summary>
        /// The level count is rounded up, so 7 cells at 3 per level give 3 levels. With no cells,
        /// _levelSize stays zero.
        /// </summary>
        private void SetupLevelSize()
        {
            var levelCount = _cellCount / _cellCountOnLevel;
            var mod = _cellCount - levelCount * _cellCountOnLevel;
            if (mod != 0)
            {
                levelCount += 1;
            }

            var levelSize = Vector2.zero;
            _levelSize = Vector2.zero;

            for (int i = 0; i < levelCount; ++i)
            {
                levelSize = GetTotalSizeForLevel(i);

                _levelSize.x = Math.Max(_levelSize.x, levelSize.x);
                _levelSize.y = Math.Max(_levelSize.y, levelSize.y);
            }
        }

        /// <summary>
        /// Along the scroll axis a level is as deep as its largest cell, and across the level the
        /// cell sizes add up. With total set, the paddings and n-1 spacings are added even for a
        /// short last level.
        /// </summary>
        private Vector2 GetTotalSizeForLevel(int level, bool total = true)
        {
            var totalLevelSize = Vector2.zero;
            var size = Vector2.zero;

            var index = 0;

            for (int j = 0; j < _cellCountOnLevel; ++j)
            {
                index = level * _cellCountOnLevel + j;
                if (index >= _cellCount)
                {
                    break;
                }

                size = _cellSizes[_cellSizeMap[index]];
                
                if (scrollRect.horizontal)
                {
                    totalLevelSize.x = Math.Max(totalLevelSize.x, size.x);
                }
                else
                {
                    totalLevelSize.x += size.x;
                }

                if (scrollRect.vertical)
                {
                    totalLevelSize.y = Math.Max(totalLevelSize.y, size.y);
                }
                else
                {
                    totalLevelSize.y += size.y;
                }
            }

            if (total)
            {
                if (scrollRect.horizontal)
                {
                    totalLevelSize.y += _leftTopPadding.y + _rightBottomPadding.y + _spacing * (_cellCountOnLevel - 1);
                }

                if (scrollRect.vertical)
                {
                    totalLevelSize.x += _leftTopPadding.x + _rightBottomPadding.x + _spacing * (_cellCountOnLevel - 1);
                }
            }

            return totalLevelSize;
        }

        /// <summary>
        /// Returns the unpadded maximum cell size in the level. A level beyond the data yields
        /// zero.
        /// </summary>
        private Vector2 GetMaxSizeForLevel(int level)
        {
            var maxSize = Vector2.zero;
            var size = Vector2.zero;

            var index = 0;

            for (int j = 0; j < _cellCountOnLevel; ++j)
            {
                index = level * _cellCountOnLevel + j;
                if (index >= _cellCount)
                {
                    break;
                }

                size = _cellSizes[_cellSizeMap[index]];
            
                maxSize.x = Math.Max(maxSize.x, size.x);
                maxSize.y = Math.Max(maxSize.y, size.y);
            }

            return maxSize;
        }
    }
}
