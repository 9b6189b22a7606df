/*
 * Describes one named rune set of a hero, together with its runes, plus a list type for several
 * sets. Serialize is the same call for writing and, given a reader, for filling the fields, so the
 * field order below is the wire order.
 */
using Shared.BinarySerializer;

namespace Shared.Protocol.PlayerContext
{
	public class HeroRuneSet : IDataStruct
	{
		public short HeroId;
		public short Id;
		public string Name;
		public bool IsDefault;
		
		public Runes Runes;
		
		public HeroRuneSet() {}

		public HeroRuneSet(short heroId, short id, string name, bool isDefault, Runes runes)
		{
			HeroId = heroId;
			Id = id;
			Name = name;
			IsDefault = isDefault;
			Runes = runes;
		}

		public bool Serialize(IBinarySerializer saver)
		{
			saver.Add(ref HeroId);
			saver.Add(ref Id);
			saver.Add(ref Name);
			saver.Add(ref IsDefault);
			
			// The nested Runes list is serialized last, after the scalar fields.
			saver.Add(ref Runes);
			
			return true;
		}

		public override string ToString()
		{
			return string.Format("[HeroRuneSet] HID: {0}; ID: {1}; N: {2}; D: {3}; {4}", HeroId, Id, Name, IsDefault, Runes);
		}
	}

	/// <summary>
	/// List of rune sets whose ToString prefixes the base list text with a tag.
	/// </summary>
	public class HeroRuneSets : ArrayOf<HeroRuneSet>
	{
		public HeroRuneSets() {}
		public HeroRuneSets(HeroRuneSet[] items) : base(items) {}
		
		public override string ToString()
		{
			return string.Format("[HeroRuneSets] {0}", base.ToString());
		}		
	}
}
