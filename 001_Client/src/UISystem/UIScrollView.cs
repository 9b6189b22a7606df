/*
 * Base scroll list that creates a cell for every data item. Setup stores the delegate and data
 * source, hooks the ScrollRect's value-changed event, and looks up the scene's GameObjectsPool.
 * Reset then spawns one cell per item, fills it through the data source, parents it under the
 * content and shows it with rising priority. Clear notifies the delegate, hides and despawns each
 * live cell. OnValueChanged does nothing here; subclasses override it to react to scrolling.
 */
using System.Collections.Generic;
using Client;
using UnityEngine;
using UnityEngine.UI;

namespace UISystem
{

	/// <summary>
	/// Pairs a cell type key with the pool path its cells spawn from.
	/// </summary>
	[System.Serializable]
	public class ScrollCellPrefab
	{
		public string key;
		public string path;
	}

	public class UIScrollView : View
	{
		[SerializeField]
		protected ScrollCellPrefab[] _cellPrefabs;

		[SerializeField]
		protected ScrollRect _scroll;

		protected IScrollViewDataSource _dataSource;

		protected IScrollViewDelegate _delegate;

		protected GameObjectsPool _pool;

		protected List<UIScrollViewCell> _cellList = new List<UIScrollViewCell>();

		public override void Hide()
		{
			_scroll.onValueChanged.RemoveAllListeners();
			base.Hide();
		}

		public virtual void Setup(IScrollViewDelegate scrollViewDelegate, IScrollViewDataSource scrollViewDataSource)
		{
			_delegate = scrollViewDelegate;
			_dataSource = scrollViewDataSource;
			_scroll.onValueChanged.RemoveAllListeners();
			_scroll.onValueChanged.AddListener(OnValueChanged);
			// The pool is looked up only once and reused by later Setup calls.
			if (_pool == null)
			{
				_pool = NotSingleton<GameObjectsPool>.InstanceForScene(base.gameObject.scene);
			}
		}

		public virtual void Reset()
		{
			Clear();
			int cellsCount = _dataSource.GetCellsCount();
			int priority = 0;
			for (int i = 0; i < cellsCount; i++)
			{
				// This base list ignores type keys and spawns every cell from the first prefab.
				UIScrollViewCell cell = _pool.SpawnAndReturnComponent<UIScrollViewCell>(_cellPrefabs[0].path, false);
				_dataSource.UpdateCellAtIndex(cell, i);
				_cellList.Add(cell);
				cell.gameObject.transform.SetParent(_scroll.content.gameObject.transform, false);
				cell.gameObject.SetActive(true);
				OnCellWillShow(cell);
				cell.Show(priority);
				priority++;
			}
			_delegate.TableReloaded();
		}

		public virtual void Clear()
		{
			for (int i = 0; i < _cellList.Count; i++)
			{
				OnCellWillHide(_cellList[i]);
				_cellList[i].Hide();
				GameObjectsPool.SafeDespawn(_cellList[i].gameObject);
			}
			_cellList.Clear();
		}

		public virtual void UpdateCellAtIndex(int index)
		{
			// The index addresses a slot in _cellList; indexes past its end are logged instead of
			// updated.
			if (index < _cellList.Count)
			{
				_dataSource.UpdateCellAtIndex(_cellList[index], index);
			}
			else
			{
				Log.e("Haven't cell at index {0}", new object[] { index });
			}
		}

		protected virtual void OnCellWillShow(UIScrollViewCell cell)
		{
			_delegate.CellWillDraw(cell);
		}

		protected virtual void OnCellWillHide(UIScrollViewCell cell)
		{
			_delegate.CellWillHide(cell);
		}

		protected virtual void OnValueChanged(Vector2 direction)
		{
		}
	}
}
