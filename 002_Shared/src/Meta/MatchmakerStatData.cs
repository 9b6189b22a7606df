/*
 * Collects matchmaker statistics, one entry per basket type, where each entry holds a player count
 * and an average time, and serializes them as an array. The basket type's integer value indexes a
 * three-slot array. Calling addHoarderData again for the same type replaces the earlier entry.
 * Slots that are never filled stay null.
 */
using System.Collections.Generic;
using Shared.BinarySerializer;
using Shared.Protocol;

namespace Shared.Meta
{
	public class MatchmakerStatData : IDataStruct
	{
		public class MatchmakerHoarder : IDataStruct
		{
			private int _basketType;
			private int _playersCount;
			private long _avgTime;

			public MatchmakerHoarder() { }

			public MatchmakerHoarder(MatchMakerBasketType type, int playersCount, long avgTime)
			{
				_basketType = (int)type;
				_playersCount = playersCount;
				_avgTime = avgTime;
			}

			public MatchMakerBasketType BasketType
			{
				get{ return (MatchMakerBasketType)_basketType; }
				protected set{ _basketType = (int)value; }
			}
			public int PlayersCount
			{
				get{ return _playersCount;}
				protected set{ _playersCount = value; }
			}

			public long AvgTime
			{
				get {return _avgTime;}
				protected set {_avgTime = value;}
			}

			#region IDataStruct implementation

			public bool Serialize(IBinarySerializer saver)
			{
				saver.Add(ref _basketType);
				saver.Add(ref _playersCount);
				saver.Add(ref _avgTime);
				return true;
			}

			#endregion
		}

		/// <summary>
		/// Three slots cover basket type values 0 to 2; any larger value makes addHoarderData throw
		/// IndexOutOfRangeException.
		/// </summary>
		private MatchmakerHoarder[] _statData = new MatchmakerHoarder[3];

		public MatchmakerStatData() { }

		public void addHoarderData(MatchMakerBasketType type, int playersCount, long avgTime)
		{
			_statData[(int)type] = new MatchmakerHoarder(type, playersCount, avgTime);
		}

		#region IDataStruct implementation

		public bool Serialize(IBinarySerializer saver)
		{
			saver.Add<MatchmakerHoarder>(ref _statData);
			return true;
		}

		/// <summary>
		/// Yields all three slots in type order, including null slots for types that were never
		/// added.
		/// </summary>
		public IEnumerable<MatchmakerHoarder> Hoarders {get{ return _statData; }}

		#endregion
	}
}
