/*
 * Maps byte animation ids to animation name strings for battle code. A fixed default pairing can
 * be enumerated, while lookups read a static table that InitAnimations must set first; until then
 * the count is zero and every lookup returns an empty string.
 */
using System.Collections.Generic;

namespace Shared.Battle
{
	public abstract partial class Common
	{
		/// <summary>
		/// Helper class provide animation data tables
		/// </summary>
		protected static class AnimationHelper
		{
			public const string IDLE = "Idle";
			public const string RUN = "Run";
			public const string DEATH = "Death";
			public const string STUN = "Stun";
			public const string DEATH2 = "Death2";
			public const string REVIVE = "Revive";

			public const byte ID_NONE = 0;
			public const byte ID_IDLE = 1;
			public const byte ID_RUN = 2;
			public const byte ID_DEATH = 3;
			public const byte ID_STUN = 4;
			public const byte ID_DEATH2 = 5;
			public const byte ID_REVIVE = 6;

			/// <summary>
			/// Yields six pairs in id order 1 to 6; ID_NONE gets no pair.
			/// </summary>
			public static IEnumerable<KeyValuePair<byte, string>> EnumDefaultAnimation()
			{
				yield return new KeyValuePair<byte, string>(ID_IDLE, IDLE);
				yield return new KeyValuePair<byte, string>(ID_RUN, RUN);
				yield return new KeyValuePair<byte, string>(ID_DEATH, DEATH);
				yield return new KeyValuePair<byte, string>(ID_STUN, STUN);
				yield return new KeyValuePair<byte, string>(ID_DEATH2, DEATH2);
				yield return new KeyValuePair<byte, string>(ID_REVIVE, REVIVE);
			}

			private static Dictionary<byte, string> mAnimNames = null;

			public static void InitAnimations(Dictionary<byte, string> names)
			{
				// Keeps the caller's dictionary by reference, and null puts the helper back in its
				// uninitialized state.
				mAnimNames = names;
			}

			public static int GetAnimsCount()
			{
				return (mAnimNames == null) ? 0 : mAnimNames.Count;
			}

			public static string GetAnimation(byte id)
			{
				string result = string.Empty;
				if (mAnimNames == null || id == 0)
				{
					return result;
				}

				// TryGetValue sets result to null when the id is absent, so an unknown id returns
				// null while id 0 returns an empty string.
				mAnimNames.TryGetValue(id, out result);
				return result;
			}
		}
	}
}
