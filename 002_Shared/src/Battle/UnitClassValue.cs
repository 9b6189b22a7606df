namespace Shared.Battle
{
	/// <summary>
	/// A set of unit classes (UnitClassType bits): a unit's own class, or a mask a target must
	/// match.
	/// </summary>
	public struct UnitClassValue
	{
		public static readonly UnitClassValue UnitMask = new UnitClassValue((UnitClassType)UnitClassMask.Unit);

		private readonly UnitClassType mValue;

		public UnitClassValue(UnitClassType value)
		{
			mValue = value;
		}

		public UnitClassValue(UnitClassMask value)
			: this((UnitClassType)value)
		{
		}

		public UnitClassType Value
		{
			get { return mValue; }
		}

		/// <summary>
		/// Alive while the class has no Dead (Corpse) bit.
		/// </summary>
		public bool IsAlive
		{
			get { return ((UnitClassMask)mValue & UnitClassMask.Dead) == 0; }
		}

		/// <summary>
		/// A class matches when it shares a bit with the mask; absolutely, when every bit of it is
		/// in the mask (so a hero's corpse, Hero|Corpse, does not match the Unit mask).
		/// </summary>
		public bool Matches(UnitClassType classType, bool absolute = false)
		{
			if (absolute)
				return classType != UnitClassType.Unknown && (classType & mValue) == classType;
			return (classType & mValue) != 0;
		}

		public bool Matches(UnitClassMask classMask, bool absolute = false)
		{
			return Matches((UnitClassType)classMask, absolute);
		}

		public bool Matches(UnitClassValue classType, bool absolute = false)
		{
			return Matches(classType.mValue, absolute);
		}

		public override string ToString()
		{
			return mValue.ToString();
		}
	}
}
