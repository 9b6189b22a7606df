/*
 * Contract for objects that must expose a parameterless Update method.
 */
namespace Utils
{
		public interface INeedsUpdate
		{
				void Update();
		}
}
