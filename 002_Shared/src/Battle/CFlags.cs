namespace Shared.Battle
{
	/// <summary>
	/// A set of flags read from static data: bit n is flag n of the owner's flag enum.
	/// </summary>
	public struct CFlags
	{
		private uint mFlags;

		public CFlags(uint flags)
		{
			mFlags = flags;
		}

		public void Init(uint flags)
		{
			mFlags = flags;
		}

		public bool IsBit(int bit)
		{
			return IsBit(mFlags, bit);
		}

		/// <summary>
		/// True when the set holds any of the flags of the mask.
		/// </summary>
		public bool Is(uint mask)
		{
			return (mFlags & mask) != 0;
		}

		public static bool IsBit(uint flags, int bit)
		{
			return (flags & (1u << bit)) != 0;
		}
	}
}
