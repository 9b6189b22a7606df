/*
 * Callbacks for a cell about to draw or hide, and for a table reload.
 */
namespace UISystem {
		public interface IScrollViewDelegate {
				void CellWillDraw (UIScrollViewCell cell);
				void CellWillHide (UIScrollViewCell cell);
				void TableReloaded ();
		}
}
