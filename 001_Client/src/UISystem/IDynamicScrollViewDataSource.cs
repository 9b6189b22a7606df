/*
 * Scroll view data source that also supplies a cell type key for each index.
 */
namespace UISystem
{
		public interface IDynamicScrollViewDataSource : IScrollViewDataSource
		{
				string GetCellTypeKeyForIndex(int index);
		}
}
