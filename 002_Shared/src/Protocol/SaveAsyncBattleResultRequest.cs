/*
 * Reports one battle result with its battle type and per-player results.
 */
using Shared.BinarySerializer;
using Shared.Meta;

namespace Shared.Protocol
{
	public class SaveAsyncBattleResultRequest : IDataStruct
	{
		public BattleType BattleType;
		public BattlePlayerResult[] Results;

		public SaveAsyncBattleResultRequest()
		{
		}

		public SaveAsyncBattleResultRequest(BattleType battleType, BattlePlayerResult[] results)
		{
			BattleType = battleType;
			Results = results;
		}

		public virtual bool Serialize(IBinarySerializer dst)
		{
			// The battle type goes as one byte and is cast back after the call.
			var b = (byte)BattleType;
			dst.Add(ref b);
			BattleType = (BattleType)b;

			dst.Add(ref Results);

			return true;
		}

		/// <summary>
		/// Rejects SyncPVP battles, and also a missing or empty result list or any null entry in
		/// it.
		/// </summary>
		public virtual bool Validate()
		{
			if (BattleType == BattleType.SyncPVP)
			{
				return false;
			}
			
			if (Results == null || Results.Length == 0)
			{
				return false;
			}

			foreach (var result in Results)
			{
				if (result == null)
				{
					return false;
				}
			}
			return true;
		}
	}
}
