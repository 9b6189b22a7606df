/*
 * Unit roles; Enemy is explicitly zero, so Ally is 1 and Player is 2.
 */
namespace Visual
{
		public enum UnitRole
		{
				Enemy = 0,
				Ally,
				Player
		}
}
