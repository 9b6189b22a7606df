/*
 * Localized term kinds. Values run from 0 to 7, and Object is pinned at 8.
 */
using System;
namespace I2.Loc
{
	public enum eTermType
	{
		Text = 0,
		Font,
		Texture,
		AudioClip,
		GameObject,
		Sprite,
		Material,
		TextMeshPFont,
		Object = 8
	}
}
