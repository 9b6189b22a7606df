/*
 * Contract giving a scroll view its cell count and filling a given cell for an index.
 */
namespace UISystem {
		public interface IScrollViewDataSource {
				int GetCellsCount ();
				void UpdateCellAtIndex (UIScrollViewCell cell, int index);
		}
}
