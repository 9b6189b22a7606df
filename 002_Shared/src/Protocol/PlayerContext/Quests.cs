/*
 * Holds only the count of completed quests, passed through the serializer as one int; ToString
 * shows that count.
 */
using System.Xml.Serialization;
using Shared.BinarySerializer;

namespace Shared.Protocol.PlayerContext
{
	public class Quests : IDataStruct
	{
		public int CompletedQuestsCount;
		
		public Quests() {}
		
		public bool Serialize(IBinarySerializer dst)
		{
			dst.Add(ref CompletedQuestsCount);
			return true;
		}
		
		public override string ToString()
		{
			return string.Format("[Quests] CompletedQuestsCount = {0}", CompletedQuestsCount);
		}
	}
}
