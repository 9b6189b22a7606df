// Stand-in for the Photon wire protocol: a frame is [int32 length][byte kind][byte code][short return code][parameters],
// parameters are [byte count] then per entry [byte key][byte type][value]. Used by PhotonPeer and by PeerListener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ExitGames.Client.Photon
{
	internal enum FrameKind : byte
	{
		Init = 1,
		InitResponse = 2,
		Operation = 3,
		OperationResponse = 4,
		Event = 5,
		Ping = 6,
		Pong = 7,
	}

	internal class Frame
	{
		public FrameKind Kind;
		public byte Code;
		public short ReturnCode;
		public Dictionary<byte, object> Parameters;
		public int Due;
		public byte[] Bytes;
	}

	internal static class Framing
	{
		const int MaxFrame = 16 * 1024 * 1024;

		public static byte[] Write(FrameKind kind, byte code, short returnCode, Dictionary<byte, object> parameters)
		{
			var ms = new MemoryStream();
			var w = new BinaryWriter(ms, Encoding.UTF8);
			w.Write(0);
			w.Write((byte)kind);
			w.Write(code);
			w.Write(returnCode);
			w.Write((byte)(parameters == null ? 0 : parameters.Count));
			if (parameters != null)
			{
				foreach (var p in parameters)
				{
					w.Write(p.Key);
					WriteValue(w, p.Value);
				}
			}
			w.Flush();
			byte[] bytes = ms.ToArray();
			BitConverter.TryWriteBytes(new Span<byte>(bytes, 0, 4), bytes.Length - 4);
			return bytes;
		}

		static void WriteValue(BinaryWriter w, object v)
		{
			switch (v)
			{
				case null: w.Write((byte)0); break;
				case byte b: w.Write((byte)1); w.Write(b); break;
				case bool b: w.Write((byte)2); w.Write(b); break;
				case short s: w.Write((byte)3); w.Write(s); break;
				case int i: w.Write((byte)4); w.Write(i); break;
				case long l: w.Write((byte)5); w.Write(l); break;
				case float f: w.Write((byte)6); w.Write(f); break;
				case double d: w.Write((byte)7); w.Write(d); break;
				case string s: w.Write((byte)8); w.Write(s); break;
				case byte[] a: w.Write((byte)9); w.Write(a.Length); w.Write(a); break;
				default: throw new ArgumentException("Cannot serialize parameter of type " + v.GetType());
			}
		}

		static object ReadValue(BinaryReader r)
		{
			switch (r.ReadByte())
			{
				case 0: return null;
				case 1: return r.ReadByte();
				case 2: return r.ReadBoolean();
				case 3: return r.ReadInt16();
				case 4: return r.ReadInt32();
				case 5: return r.ReadInt64();
				case 6: return r.ReadSingle();
				case 7: return r.ReadDouble();
				case 8: return r.ReadString();
				case 9: return r.ReadBytes(r.ReadInt32());
				default: throw new InvalidDataException("Unknown parameter type");
			}
		}

		/// <summary>
		/// Takes every whole frame from the start of buffer[0..count) and returns how many bytes they used.
		/// </summary>
		public static int Read(byte[] buffer, int count, List<Frame> frames)
		{
			int pos = 0;
			while (count - pos >= 4)
			{
				int len = BitConverter.ToInt32(buffer, pos);
				if (len < 5 || len > MaxFrame)
					throw new InvalidDataException("Bad frame length " + len);
				if (count - pos - 4 < len)
					break;
				var r = new BinaryReader(new MemoryStream(buffer, pos + 4, len), Encoding.UTF8);
				var f = new Frame();
				f.Kind = (FrameKind)r.ReadByte();
				f.Code = r.ReadByte();
				f.ReturnCode = r.ReadInt16();
				int n = r.ReadByte();
				f.Parameters = new Dictionary<byte, object>(n);
				for (int i = 0; i < n; i++)
				{
					byte key = r.ReadByte();
					f.Parameters[key] = ReadValue(r);
				}
				frames.Add(f);
				pos += 4 + len;
			}
			return pos;
		}

		/// <summary>
		/// Blocking read of one frame from a stream; null when the stream has ended.
		/// </summary>
		public static Frame ReadOne(Stream s)
		{
			byte[] head = new byte[4];
			if (!ReadExactly(s, head, 4))
				return null;
			int len = BitConverter.ToInt32(head, 0);
			if (len < 5 || len > MaxFrame)
				throw new InvalidDataException("Bad frame length " + len);
			byte[] buf = new byte[len + 4];
			Buffer.BlockCopy(head, 0, buf, 0, 4);
			if (!ReadExactly(s, new Span<byte>(buf, 4, len)))
				return null;
			var frames = new List<Frame>(1);
			Read(buf, buf.Length, frames);
			return frames[0];
		}

		static bool ReadExactly(Stream s, Span<byte> buf)
		{
			int got = 0;
			while (got < buf.Length)
			{
				int n = s.Read(buf.Slice(got));
				if (n <= 0)
					return false;
				got += n;
			}
			return true;
		}

		static bool ReadExactly(Stream s, byte[] buf, int len)
		{
			return ReadExactly(s, new Span<byte>(buf, 0, len));
		}
	}
}
