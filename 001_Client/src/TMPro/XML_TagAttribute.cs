/*
 * Value struct holding an attribute's name hash and the position, length and hash of its value.
 */
namespace TMPro
{
		public struct XML_TagAttribute
		{
				public int nameHashCode;
				public int valueStartIndex;
				public int valueDecimalIndex;
				public int valueLength;
				public int valueHashCode;
		}
}
