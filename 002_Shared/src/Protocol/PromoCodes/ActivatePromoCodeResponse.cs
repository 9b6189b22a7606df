/*
 * Returns the purchase items granted by an activated promo code as one array.
 */
using Shared.BinarySerializer;
using static Shared.Meta.Purchases;

namespace Shared.Protocol.PromoCodes
{
	public class ActivatePromoCodeResponse : IDataStruct
	{
		public Item[] Items;
		
		public ActivatePromoCodeResponse() {}
		public ActivatePromoCodeResponse(Item[] items)
		{
			Items = items;
		}
		
		public bool Serialize(IBinarySerializer dst)
		{
			dst.Add(ref Items);
			return true;
		}
	}
}
