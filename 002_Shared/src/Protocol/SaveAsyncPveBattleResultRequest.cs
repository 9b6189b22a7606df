/*
 * Extends the battle result request with act, mission, completion flag and star count.
 */
using System;

namespace Shared.Protocol
{
	public class SaveAsyncPveBattleResultRequest : SaveAsyncBattleResultRequest
	{
		public string ActId;
		public string MissionId;
		public bool Completed;
		public int Stars;

		public SaveAsyncPveBattleResultRequest()
		{
		}

		public SaveAsyncPveBattleResultRequest(
			Meta.BattleType battleType,
			Meta.BattlePlayerResult[] results,
			string actId,
			string missionId,
			bool completed,
			int stars)
			: base(battleType, results)
		{
			ActId = actId;
			MissionId = missionId;
			Completed = completed;
			Stars = stars;
		}

		public override bool Serialize(Shared.BinarySerializer.IBinarySerializer dst)
		{
			// Base fields are serialized first, then these four.
			if (!base.Serialize(dst))
			{
				return false;
			}

			dst.Add(ref ActId);
			dst.Add(ref MissionId);
			dst.Add(ref Completed);
			dst.Add(ref Stars);
			return true;
		}

		public override bool Validate()
		{
			if (!base.Validate())
			{
				return false;
			}
			// Act and mission must be non-empty and stars must lie in 0..3; a completed mission
			// needs at least one star. Example: Completed with 0 stars fails, while 0 stars
			// without completion passes.
			return !String.IsNullOrEmpty(ActId) && !String.IsNullOrEmpty(MissionId) &&
				Stars >= 0 && Stars <= 3 && (!Completed || Stars > 0);
		}
	}
}
