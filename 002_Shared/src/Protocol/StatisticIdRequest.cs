/*
 * Carries a unit id and a session id for statistics; Validate requires both to be non-empty.
 */
using System;
using Shared.BinarySerializer;

namespace Shared.Protocol
{
	public class StatisticIdRequest : IDataStruct
	{
		public string UnitID;
		public string SessionID;

		public StatisticIdRequest()
		{
		}

		public StatisticIdRequest(string unitId, string sessionId)
		{
			UnitID = unitId;
			SessionID = sessionId;
		}

		public bool Serialize(IBinarySerializer dst)
		{
			dst.Add(ref UnitID);
			dst.Add(ref SessionID);
			return true;
		}

		public bool Validate()
		{
			return !String.IsNullOrEmpty(UnitID) && !String.IsNullOrEmpty(SessionID);
		}
	}
}
