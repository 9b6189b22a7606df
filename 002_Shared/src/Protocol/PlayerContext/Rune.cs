/*
 * A rune identified by one byte id, plus a list type of runes used by HeroRuneSet. Serialize
 * passes only that byte.
 */
using Shared.BinarySerializer;

namespace Shared.Protocol.PlayerContext
{
	public class Rune : IDataStruct
	{
		public byte Id;
		
		public Rune() {}
		
		public Rune(byte id)
		{
			Id = id;
		}
		
		public bool Serialize(IBinarySerializer saver)
		{
			saver.Add(ref Id);
			return true;
		}

		public override string ToString()
		{
			return string.Format("[Rune] ID: {0}", Id); 
		}
	}
	
	/// <summary>
	/// ToString adds a tag before the base list text.
	/// </summary>
	public class Runes : ArrayOf<Rune>
	{
		public Runes() {}
		public Runes(Rune[] items) : base(items) {}
		
		public override string ToString()
		{
			return string.Format("[Runes] {0}", base.ToString());
		}
	}
}
