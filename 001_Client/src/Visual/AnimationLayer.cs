/*
 * Animation layer enum; Movement is first, so it is the default value.
 */
namespace Visual
{
		public enum AnimationLayer
		{
				Movement,
				Attack,
				Spell,
				General
		}
}
