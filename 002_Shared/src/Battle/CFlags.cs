namespace Shared.Battle
{
	/// <summary>
	/// A set of up to 32 flags kept as bits of a uint; a flag enum's value is its bit index.
	/// </summary>
	public class CFlags
	{
		private uint mFlags;

		public CFlags()
		{
		}

		public CFlags(uint flags)
		{
			mFlags = flags;
		}

		public void Init(uint flags)
		{
			mFlags = flags;
		}

		public bool IsBit(byte bit)
		{
			return IsBit(mFlags, bit);
		}

		/// <summary>
		/// True when any of the bits of tags is set.
		/// </summary>
		public bool Is(uint tags)
		{
			return (mFlags & tags) != 0;
		}

		public static bool IsBit(uint flags, byte bit)
		{
			return (flags & (1u << bit)) != 0;
		}
	}

	public static class CFlagsExtensions
	{
		public static bool IsBit(this uint flags, byte bit)
		{
			return CFlags.IsBit(flags, bit);
		}
	}
}
