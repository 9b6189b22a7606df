/*
 * Wraps a system event as a sender id, a message type and a nested payload. The file also defines
 * one-field wrapper classes for char, float, double, short, byte, long, bool, int and string. Each
 * wrapper is an IDataStruct, so a plain value can fill the payload field, and each wrapper's
 * Serialize passes its single field through the serializer.
 */
using Shared.BinarySerializer;

namespace Shared.Protocol
{
	public class SystemMessage : IDataStruct
	{
		public long sender;
		public SystemMessageType type;
		/// <summary>
		/// Declared as the interface, so any IDataStruct, including the wrappers below, can be
		/// carried here.
		/// </summary>
		public IDataStruct data;

		public SystemMessage()
		{
		}

		public SystemMessage(long sender, SystemMessageType type, IDataStruct data)
		{
			this.sender = sender;
			this.type = type;
			this.data = data;
		}

		/// <summary>
		/// Wire order: sender, then the type byte, then the payload.
		/// </summary>
		public bool Serialize(IBinarySerializer dst)
		{
			dst.Add(ref sender);

			// The type travels as one byte and is cast back, so reading restores the enum; values
			// must fit in 0..255.
			var t = (byte) type;
			dst.Add(ref t);
			type = (SystemMessageType) t;

			dst.Add(ref data);
			return true;
		}
	}

	public sealed class ObjectValueChar : Shared.BinarySerializer.IDataStruct
	{
		public char value;

		/// <summary>
		/// The parameterless constructor meets the new() constraint that TypedModelConstructor
		/// places on its type argument; the same holds for each wrapper below.
		/// </summary>
		public ObjectValueChar()
		{
		}

		public ObjectValueChar(char value)
		{
			this.value = value;
		}

		public bool Serialize(IBinarySerializer saver)
		{
			saver.Add(ref value);
			return true;
		}
	}

	public sealed class ObjectValueFloat : Shared.BinarySerializer.IDataStruct
	{
		public float value;

		public ObjectValueFloat()
		{
		}

		public ObjectValueFloat(float value)
		{
			this.value = value;
		}

		public bool Serialize(IBinarySerializer saver)
		{
			saver.Add(ref value);
			return true;
		}
	}

	public sealed class ObjectValueDouble : Shared.BinarySerializer.IDataStruct
	{
		public double value;

		public ObjectValueDouble()
		{
		}

		public ObjectValueDouble(double value)
		{
			this.value = value;
		}

		public bool Serialize(IBinarySerializer saver)
		{
			saver.Add(ref value);
			return true;
		}
	}

	public sealed class ObjectValueShort : Shared.BinarySerializer.IDataStruct
	{
		public short value;

		public ObjectValueShort()
		{
		}

		public ObjectValueShort(short value)
		{
			this.value = value;
		}

		public bool Serialize(IBinarySerializer saver)
		{
			saver.Add(ref value);
			return true;
		}
	}

	public sealed class ObjectValueByte : Shared.BinarySerializer.IDataStruct
	{
		public byte value;

		public ObjectValueByte()
		{
		}

		public ObjectValueByte(byte value)
		{
			this.value = value;
		}

		public bool Serialize(IBinarySerializer saver)
		{
			saver.Add(ref value);
			return true;
		}
	}

	public sealed class ObjectValueLong : Shared.BinarySerializer.IDataStruct
	{
		public long value;

		public ObjectValueLong()
		{
		}

		public ObjectValueLong(long value)
		{
			this.value = value;
		}

		public bool Serialize(IBinarySerializer saver)
		{
			saver.Add(ref value);
			return true;
		}
	}

	public sealed class ObjectValueBoolean : Shared.BinarySerializer.IDataStruct
	{
		public bool value;

		public ObjectValueBoolean()
		{
		}

		public ObjectValueBoolean(bool value)
		{
			this.value = value;
		}

		public bool Serialize(IBinarySerializer saver)
		{
			saver.Add(ref value);
			return true;
		}
	}

	public sealed class ObjectValueInt : Shared.BinarySerializer.IDataStruct
	{
		public int value;

		public ObjectValueInt()
		{
		}

		public ObjectValueInt(int value)
		{
			this.value = value;
		}

		public bool Serialize(IBinarySerializer saver)
		{
			saver.Add(ref value);
			return true;
		}
	}

	public sealed class ObjectValueString : Shared.BinarySerializer.IDataStruct
	{
		public string value;

		public ObjectValueString()
		{
		}

		public ObjectValueString(string value)
		{
			this.value = value;
		}

		public bool Serialize(IBinarySerializer saver)
		{
			saver.Add(ref value);
			return true;
		}
	}

}
