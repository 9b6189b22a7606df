/*
 * Holds four integer resource amounts: gems, coins, uncom and rare. It supports copying, zeroing,
 * sign checks, scalar multiplication and serialization. Subclasses may override the properties and
 * serialization, but the sign checks read the fields directly.
 */
using Shared.BinarySerializer;

namespace Shared.Meta
{
	public class PlayerResources : IDataStruct
	{
		protected int _gemsValue;
		protected int _coinsValue;
		protected int _uncomValue;
		protected int _rareValue;

		public PlayerResources() {}

		public PlayerResources(int gems, int coins, int uncom, int rare)
		{
			_gemsValue = gems;
			_coinsValue = coins;
			_uncomValue = uncom;
			_rareValue = rare;
		}

		public PlayerResources(PlayerResources other)
		{
			_gemsValue = other.GemsValue;
			_coinsValue = other.CoinsValue;
			_uncomValue = other.UncomValue;
			_rareValue = other.RareValue;
		}

		public virtual int GemsValue
		{
			get { return _gemsValue; }
			set { _gemsValue = value; }
		}

		public virtual int CoinsValue
		{
			get { return _coinsValue; }
			set { _coinsValue = value; }
		}

		public virtual int UncomValue
		{
			get { return _uncomValue; }
			set { _uncomValue = value; }
		}

		public virtual int RareValue
		{
			get { return _rareValue; }
			set { _rareValue = value; }
		}

		public bool IsZero()
		{
			return _gemsValue == 0 && _coinsValue == 0 && _uncomValue == 0 && _rareValue == 0;
		}

		public bool IsPositive()
		{
			// Positive means at least one amount is nonzero and none is below zero; for example
			// (5,0,0,0) is positive and (0,0,0,0) is not.
			return !IsZero() && _gemsValue >= 0 && _coinsValue >= 0 && _uncomValue >= 0 && _rareValue >= 0;
		}

		public bool IsNegative()
		{
			// Any nonzero set with a negative amount counts as negative, even when other amounts
			// are positive; for example (5,-1,0,0).
			return !IsZero() && !IsPositive();
		}

		public virtual void SetZero()
		{
			_gemsValue = 0;
			_coinsValue = 0;
			_uncomValue = 0;
			_rareValue = 0;
		}

		public virtual bool Serialize(IBinarySerializer dst)
		{
			dst.Add(ref _gemsValue);
			dst.Add(ref _coinsValue);
			dst.Add(ref _uncomValue);
			dst.Add(ref _rareValue);

			return true;
		}

		public static PlayerResources operator* (int mult, PlayerResources p)
		{
			// Scales each amount, so 2 * (1,3,0,0) gives (2,6,0,0). Plain int multiplication wraps
			// on overflow outside a checked context.
			return new PlayerResources(mult * p.GemsValue, mult * p.CoinsValue, mult * p.UncomValue, mult * p.RareValue);
		}
	}
}
