/*
 * Carries a promo code string; Validate rejects a null or empty code.
 */
using System;
using Shared.BinarySerializer;

namespace Shared.Protocol.PromoCodes
{
	public class ActivatePromoCodeRequest : IDataStruct
	{
		public string Code;

		public ActivatePromoCodeRequest()
		{
		}

		public bool Serialize(IBinarySerializer dst)
		{
			dst.Add(ref Code);
			return true;
		}

		public bool Validate()
		{
			return !String.IsNullOrEmpty(Code);
		}
	}
}
