/*
 * Edits a hero's rune set, giving the name, rune byte ids and the default flag.
 */
using System;
using Shared.BinarySerializer;

namespace Shared.Protocol
{
	public class UpdateRuneSetRequest : IDataStruct
	{
		public short heroId;
		public short runeSetId;
		public string name;
		public byte[] runes;
		public bool isDefault;

		public UpdateRuneSetRequest() {}

		public UpdateRuneSetRequest(short heroId, short runeSetId, string name, byte[] runes, bool isDefault)
		{
			this.heroId = heroId;
			this.runeSetId = runeSetId;
			this.name = name;
			this.runes = runes;
			this.isDefault = isDefault;
		}

		public bool Serialize(IBinarySerializer saver)
		{
			saver.Add(ref heroId);
			saver.Add(ref runeSetId);
			saver.Add(ref name);
			saver.Add(ref runes);
			saver.Add(ref isDefault);
			return true;
		}

		/// <summary>
		/// Checks only that both ids are non-negative and that the name is non-empty. Unlike
		/// SetRunesRequest, it puts no upper bound on runeSetId.
		/// </summary>
		public bool validate()
		{
			return heroId >= 0 && runeSetId >= 0 && !String.IsNullOrEmpty(name);
		}
	}
}
