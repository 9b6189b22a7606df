/*
 * Enum of animation keys; members are numbered implicitly from zero, so inserting one shifts the
 * value of every later member.
 */
namespace Visual
{
		public enum AnimationKey
		{
				Idle,
				Idle2,
				Idle3,
				BattleIdle,
				Run,
				Attack,
				Attack2,
				Attack3,
				Death,
				Death2,
				Stun,
				Spell,
				Spell1,
				Spell1_end,
				Spell2,
				Spell3,
				Spell3_first,
				Spell3_second,
				Spell3_alt,
				Revive,
				Channeling,
				Win,
				Defeat,
				Empty,
				Passive,
				Undefined,
				Restore,
				Stasis
		}
}
