using System;

namespace Shared.Meta
{
	/// <summary>
	/// Flags, so several battle types can be combined in one mask.
	/// </summary>
	[Flags]
	public enum BattleType : byte
	{
		SyncPVP = 1,
		AsyncPVP = 2,
		AsyncPVE = 4	
	}
}
