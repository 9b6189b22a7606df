/*
 * Enums for a tag value's kind and its unit; TagType's values are distinct bits.
 */
namespace TMPro
{
		public enum TagType {
				None = 0,
				NumericalValue = 1,
				StringValue = 2,
				ColorValue = 4
		}

		public enum TagUnits {
				Pixels,
				FontUnits,
				Percentage
		}
}
