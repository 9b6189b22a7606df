/*
 * Packs up to eight values into a compact stream in which one leading mask byte records, for each
 * value, whether it was stored in a short quantized form or in full. The one-argument constructor
 * sets up writing: each packing call appends bytes to a pooled buffer and sets the next mask bit,
 * and Finish emits the mask followed by that buffer. The reader constructor takes the mask byte at
 * once, so each later call on the reading side pops its bit and reads the matching form. Both
 * sides must make the same calls in the same order, because all methods share the bit position
 * mCurPos.
 */
using System;
using Shared.BinarySerializer;
using Shared.Pool;

namespace Shared.Protocol
{
	public struct DataPacker
	{
		/// <summary>
		/// Number of flag bits in the single mask byte, 8, which caps how many values one packer
		/// can handle.
		/// </summary>
		private static readonly int mBitSize = sizeof(byte)*8;

		/// <summary>
		/// One bit per packed value, with bit 0 for the first call; built up while writing and read
		/// from the stream while reading.
		/// </summary>
		private byte mByteMask;
		/// <summary>
		/// Index of the next mask bit; every packing method advances it by one, whether the value
		/// went compact or full. As this is a struct, keep one instance per stream, because a copy
		/// would advance its own counter.
		/// </summary>
		private int mCurPos;

		private IBinarySerializer mReader;
	
		/// <summary>
		/// Non-null exactly in write mode; each packing method picks writing or reading by testing
		/// this field, not mReader.
		/// </summary>
		private ProtocolWriter mDataWriter;
	
	
		public DataPacker(int maskByteSize)
		{
			DBG.Diagnostics.Assert(maskByteSize == 1, "Support of mask size larger than 1 is not implemented yet");

			mByteMask = 0;
			mCurPos = 0;
			mReader = null;
			// Values are buffered instead of written straight out because the mask byte must come
			// before them, and the mask is complete only after the last call.
			mDataWriter = ObjectPool<ProtocolWriter>.Allocate();
		}

		public DataPacker(int maskByteSize, IBinarySerializer reader)
		{
			DBG.Diagnostics.Assert(maskByteSize == 1, "Support of mask size larger than 1 is not implemented yet");

			mByteMask = 0;
			// Reading the mask first mirrors Finish, which writes the mask ahead of the buffered
			// values.
			reader.Add(ref mByteMask);
			mCurPos = 0;
			mReader = reader;
			mDataWriter = null;
		}

		/// <summary>
		/// Call once, after the last packing call in write mode; in read mode it does nothing.
		/// </summary>
		public void Finish(DataWriter writeTo)
		{
			if (mDataWriter != null)
			{
				writeTo.Add(ref mByteMask);
				writeTo.AppendBy(mDataWriter);
				
				ObjectPool<ProtocolWriter>.Free(ref mDataWriter);
			}
		}

		private void PushFlag(bool flag)
		{
			if (flag)
			{
				// Example: the third call (mCurPos 2) with a compact value sets the bit worth 4.
				mByteMask |= (byte)(1 << mCurPos);
			}
			++mCurPos;
		}

		private bool PopFlag()
		{
			bool res = 0 != (mByteMask & (1 << mCurPos));
			++mCurPos;
			return res;
		}

		public void IntAsByte(ref int value)
		{
			// Beyond eight values the assert fires and the guard below skips the call, so value is
			// left untouched and nothing is written or read.
			DBG.Diagnostics.Assert(mCurPos < mBitSize);
			if (mCurPos < mBitSize)
			{
				if (mDataWriter != null)
				{
					// Only 0..255 fit one byte: 200 is stored as a single byte with its bit set,
					// while -1 or 300 take the full int with a clear bit.
					if(value >= 0 && value < 256)
					{
						var simplified = (byte)value;
						mDataWriter.Add(ref simplified);
						PushFlag(true);
					}else
					{
						mDataWriter.Add(ref value);
						PushFlag(false);
					}
				}else
				{
					if(PopFlag())
					{
						byte simplified = default(byte);
						mReader.Add(ref simplified);
						// Widening the byte back to int restores the exact value, so this path
						// loses nothing.
						value = simplified;
					}else
					{
						mReader.Add(ref value);
					}
				}
			}
		}

		public void FloatAsByte(ref float value)
		{
			DBG.Diagnostics.Assert(mCurPos < mBitSize);
			if (mCurPos < mBitSize)
			{
				if (mDataWriter != null)
				{
					// NaN fails both comparisons and so takes the full-float path.
					if(value >= 0 && value <= 1f)
					{
						// Adding 0.5 before truncating rounds to the nearest of 256 steps: 0.5
						// gives 128, which reads back as 128/255, about 0.50196, so the error
						// stays under about 0.002.
						var simplified = (byte)(value * 255.0f + 0.5f);
						mDataWriter.Add(ref simplified);
						PushFlag(true);
					}else
					{
						mDataWriter.Add(ref value);
						PushFlag(false);
					}
				}else
				{
					if(PopFlag())
					{
						byte simplified = default(byte);
						mReader.Add(ref simplified);
						value = simplified / 255.0f;
					}else
					{
						mReader.Add(ref value);
					}
				}
			}
		}

		public void FloatAsShort(ref float value)
		{
			DBG.Diagnostics.Assert(mCurPos < mBitSize);
			if (mCurPos < mBitSize)
			{
				if (mDataWriter != null)
				{
					if(value >= 0 && value <= 1f)
					{
						// Same rounding with 65536 steps: 0.5 gives 32768, which reads back as
						// about 0.500008.
						var simplified = (ushort)(value * 65535.0f + 0.5f);
						mDataWriter.Add(ref simplified);
						PushFlag(true);
					}else
					{
						mDataWriter.Add(ref value);
						PushFlag(false);
					}
				}else
				{
					if(PopFlag())
					{
						ushort simplified = default(ushort);
						mReader.Add(ref simplified);
						value = simplified / 65535.0f;
					}else
					{
						mReader.Add(ref value);
					}
				}
			}
		}
		
		/// <summary>
		/// Both values share one flag, so the compact form is used only if both lie in [0,1];
		/// otherwise both go as full floats.
		/// </summary>
		public void Float2AsByte3(ref float value1, ref float value2)
		{
			DBG.Diagnostics.Assert(mCurPos < mBitSize);
			if (mCurPos < mBitSize)
			{
				if (mDataWriter != null)
				{
					if(value1 >= 0 && value1 <= 1f && value2 >= 0 && value2 <= 1f)
					{
						// Each value becomes a 12-bit integer 0..4095. The third byte holds X's
						// high four bits in its low half and Y's in its high half. Example: x 1.0
						// gives 4095 and y 0.5 gives 2048, so the bytes are 255, 0 and 8*16+15 =
						// 143.
						var simplifiedX = (int)(value1 * 4095f + 0.5f);
						var simplifiedY = (int)(value2 * 4095f + 0.5f);
					
						var fstByte = (byte)(simplifiedX & 255);
						var secByte = (byte)(simplifiedY & 255);
						var trdByte = (byte)(((simplifiedY >> 8) << 4) | (simplifiedX >> 8));
						
						mDataWriter.Add(ref fstByte);
						mDataWriter.Add(ref secByte);
						mDataWriter.Add(ref trdByte);
						
						PushFlag(true);
					}else
					{
						mDataWriter.Add(ref value1);
						mDataWriter.Add(ref value2);
						PushFlag(false);
					}
				}else
				{
					if(PopFlag())
					{
						byte fstByte = default(byte);
						byte secByte = default(byte);
						byte trdByte = default(byte);
						
						mReader.Add(ref fstByte);
						mReader.Add(ref secByte);
						mReader.Add(ref trdByte);
						
						// Decoding the example: X = 255 + (15 << 8) = 4095 and Y = 0 + (128 << 4)
						// = 2048.
						var simplifiedX = fstByte + ((trdByte & 15) << 8);
						var simplifiedY = secByte + ((trdByte & 0xF0) << 4);
						
						value1 = simplifiedX / 4095f;
						value2 = simplifiedY / 4095f;
					}else
					{
						mReader.Add(ref value1);
						mReader.Add(ref value2);
					}
				}
			}
		}

		/// <summary>
		/// Round-trip self-test. Ints from -300 to 300 must come back exact, which covers both
		/// paths. Random floats in [-0.5, 1.5) exercise the compact and full forms against each
		/// method's rounding tolerance, and the fixed seed keeps the sequence repeatable.
		/// </summary>
		[UT.UT("DataPacker")]
		private static void UT(UT.IUTest test)
		{
			for(var i = -300;i <= 300;++i)
			{
				var value = i;
				CheckIntAsByte(ref value);
				test.Equal(i, value);
			}
			
			var rnd = new System.Random(123);
			for(var i = 0;i < 10000;++i)
			{
				var value = (float)(rnd.NextDouble() * 2 - 0.5);
				var initValue = value;
				CheckFloatAsByte(ref value);
				test.Assert(Math.Abs(initValue - value) < 0.004);
			}
			
			for(var i = 0;i < 10000;++i)
			{
				var value = (float)(rnd.NextDouble() * 2 - 0.5);
				var initValue = value;
				CheckFloatAsShort(ref value);
				test.Assert(Math.Abs(initValue - value) < 1.0 / 65000);
			}
			
			for(var i = 0;i < 10000;++i)
			{
				var x = (float)(rnd.NextDouble() * 2 - 0.5);
				var y = (float)(rnd.NextDouble() * 2 - 0.5);
				
				var initX = x;
				var initY = y;
				
				CheckFloat2AsByte3(ref x, ref y);
				test.Assert(Math.Abs(initX - x) < 0.0005);
				test.Assert(Math.Abs(initY - y) < 0.0005);
			}
		}
		
		/// <summary>
		/// Packs one value, finishes into a pooled writer, takes its bytes, frees the writer, then
		/// unpacks those bytes into the same variable; the three helpers below follow the same
		/// steps.
		/// </summary>
		private static void CheckIntAsByte(ref int val)
		{
			byte[] data;
			var packer = new DataPacker(1);
			packer.IntAsByte(ref val);
			var writer = ObjectPool<ProtocolWriter>.Allocate();
			packer.Finish(writer);
			data = writer.GetByteData();
			ObjectPool<ProtocolWriter>.Free(ref writer);

			var reader = ProtocolReader.ThreadInstance(data);
			var packerRead = new DataPacker(1, reader);
			packerRead.IntAsByte(ref val);
		}
		
		private static void CheckFloatAsByte(ref float val)
		{
			byte[] data;
			var packer = new DataPacker(1);
			packer.FloatAsByte(ref val);
			var writer = ObjectPool<ProtocolWriter>.Allocate();
			packer.Finish(writer);
			data = writer.GetByteData();
			ObjectPool<ProtocolWriter>.Free(ref writer);

			var reader = ProtocolReader.ThreadInstance(data, 0);
			var packerRead = new DataPacker(1, reader);
			packerRead.FloatAsByte(ref val);
		}
		
		private static void CheckFloatAsShort(ref float val)
		{
			byte[] data;
			var packer = new DataPacker(1);
			packer.FloatAsShort(ref val);
			var writer = ObjectPool<ProtocolWriter>.Allocate();
			packer.Finish(writer);
			data = writer.GetByteData();
			ObjectPool<ProtocolWriter>.Free(ref writer);

			var reader = ProtocolReader.ThreadInstance(data);
			var packerRead = new DataPacker(1, reader);
			packerRead.FloatAsShort(ref val);
		}
		
		private static void CheckFloat2AsByte3(ref float val1, ref float val2)
		{
			byte[] data;
			var packer = new DataPacker(1);
			packer.Float2AsByte3(ref val1, ref val2);
			var writer = ObjectPool<ProtocolWriter>.Allocate();
			packer.Finish(writer);
			data = writer.GetByteData();
			ObjectPool<ProtocolWriter>.Free(ref writer);

			var reader = ProtocolReader.ThreadInstance(data);
			var packerRead = new DataPacker(1, reader);
			packerRead.Float2AsByte3(ref val1, ref val2);
		}
	}
}
