/*
 * Enums and small value structs for text layout: overflow modes, render flags, texture mapping and
 * element kind, plus index records for sprites, pages and tag attributes.
 */
namespace TMPro
{
		public enum TextOverflowModes
		{
				Overflow = 0,
				Ellipsis = 1,
				Masking = 2,
				Truncate = 3,
				ScrollRect = 4,
				Page = 5
		}

		/// <summary>
		/// A struct is a value type, so assigning it copies all three indices rather than sharing
		/// them.
		/// </summary>
		public struct TMP_SpriteInfo
		{
				public int spriteIndex;
				public int characterIndex;
				public int vertexIndex;
		}

		public struct TMP_PageInfo
		{
				public int firstCharacterIndex;
				public int lastCharacterIndex;
				public float ascender;
				public float baseLine;
				public float descender;
		}

		public enum TextRenderFlags
		{
				Render = 0,
				DontRender = 1,
				GetPreferredSizes = 2
		}

		public enum TextureMappingOptions
		{
				Character,
				Line,
				Paragraph,
				MatchAspect
		}

		public enum TMP_TextElementType
		{
				Character,
				Sprite
		}


		public struct TagAttribute
		{
				public int startIndex;
				public int length;
				public int hashCode;
		}
}
