namespace UISystem {
		/// <summary>
		/// Told by a TabPanelView which tab became active.
		/// </summary>
		public interface ITabViewDelegate {
				void OnContentChanged (int tabNumber);
		}
}
