using System;
using Shared.BinarySerializer;

namespace Shared.Meta
{
	/// <summary>
	/// The result of a finished battle: its id and type, the winning team (0: none), one line per
	/// player and per team, when it was built (UTC) and how long the battle took in ms.
	/// </summary>
	public class BattleResult : IDataStruct
	{
		public long BattleId;
		public BattleType BattleType;
		public int WinnerTeamId;
		public BattlePlayerResult[] PlayerResults;
		public BattleTeamResult[] TeamResults;
		public DateTime StartTime;
		public long Duration;

		public BattleResult() { }

		public bool Serialize(IBinarySerializer dst)
		{
			dst.Add(ref BattleId);
			var battleType = (byte)BattleType;
			dst.Add(ref battleType);
			BattleType = (BattleType)battleType;
			dst.Add(ref WinnerTeamId);
			dst.Add(ref PlayerResults);
			dst.Add(ref TeamResults);
			var ticks = StartTime.Ticks;
			dst.Add(ref ticks);
			StartTime = new DateTime(ticks, DateTimeKind.Utc);
			dst.Add(ref Duration);
			return true;
		}
	}
}
