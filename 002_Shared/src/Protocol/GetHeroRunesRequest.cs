/*
 * Request carrying a single hero id; Serialize passes it through the serializer, and Validate
 * rejects negative ids but accepts zero.
 */
using Shared.BinarySerializer;

namespace Shared.Protocol
{
	public class GetHeroRunesRequest : IDataStruct
	{
		public short heroId;

		public GetHeroRunesRequest() {}

		public GetHeroRunesRequest(short heroId)
		{
			this.heroId = heroId;
		}

		public bool Serialize(IBinarySerializer dst)
		{
			dst.Add(ref heroId);
			return true;
		}


		public bool Validate()
		{
			return heroId >= 0; 
		}
	}
}
