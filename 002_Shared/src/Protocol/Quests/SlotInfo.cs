/*
 * Describes one quest slot: its type, its quest type, a progress counter and a completion flag. A
 * subclass adds an update kind, a status and a reward after the base fields.
 */
using System;
using Shared.BinarySerializer;

namespace Shared.Protocol.Quests
{
	public class SlotInfo : IDataStruct
	{
		public int typeId;
		public int questTypeId;
		public short counterValue;
		public bool complete;
		
		public SlotInfo() {}
	
		public virtual bool Serialize(IBinarySerializer dst)
		{
			dst.Add(ref typeId);
			dst.Add(ref questTypeId);
			dst.Add(ref counterValue);
			dst.Add(ref complete);
			return true;
		}
		
		public override string ToString()
		{
			// counterValue is not part of this text.
			return String.Format("SlotInfo(typeId = {0}, questTypeId = {1}, complete = {2})", typeId, questTypeId, complete); 
		} 
	}
	
	public class SlotInfoUpdate : SlotInfo
	{
		public SlotUpdateType updateType;
		public QuestStatus questStatus;
		public Meta.Rewards.Reward reward;
		
		public SlotInfoUpdate() {}
		
		public override bool Serialize(IBinarySerializer dst)
		{
			// Base fields go first, so readers and writers of an update must agree on that order.
			if (!base.Serialize(dst))
			{
				return false;
			}
			
			// Each enum travels as one byte and is cast back afterwards, so a reading pass
			// restores it; values must fit in 0..255 to survive the cast.
			byte t = (byte) updateType;
			dst.Add(ref t);
			updateType = (SlotUpdateType) t;
			
			byte s = (byte) questStatus;
			dst.Add(ref s);
			questStatus = (QuestStatus) s;
			
			dst.Add(ref reward);
			
			return true;
		}
	}
}
