/*
 * Contract for a write-only Visible property that sets an object's visibility.
 */
namespace Visual
{
		public interface ISetVisibility
		{
				bool Visible { set; }
		}
}
