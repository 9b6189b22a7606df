
/*
 * Pairs two TransformLike values, one for the anchor and one for the unit.
 */
namespace Utils
{
		public struct AnchorUnitTransformLike
		{
				public TransformLike AnchorTransform;
				public TransformLike UnitTransform;
		}
}
