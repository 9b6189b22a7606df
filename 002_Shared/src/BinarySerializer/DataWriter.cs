/*
 * Serializes values into a byte buffer that grows on demand, in the layout DataReader reads. Every
 * write goes through Take, which asks the virtual Reserve for room, so a subclass can count bytes
 * without keeping them. Reset only rewinds the size, so the buffer and its old bytes are reused by
 * later writes. The factory, which may be null, decides for each class data struct whether a model
 * index is written or the struct reads back as its declared type.
 */
using System;
using System.Buffers.Binary;
using System.Text;
using UnityEngine;

namespace Shared.BinarySerializer
{
    /// <summary>
    /// Writing side of the serializer: values go little-endian into a growing buffer. Strings and
    /// arrays carry an int length ahead (-1 for null). A data struct (a class) carries a tag byte
    /// ahead: 0 null, 1 followed by its model index (int) when the factory writes indices and has
    /// one for its type, else 2: read back as the declared type.
    /// </summary>
    public class DataWriter : IBinaryWriter
    {
        /// <summary>
        /// DataReader switches on these same constants, so the values must stay in step on both
        /// sides.
        /// </summary>
        public const byte TagNull = 0;
        public const byte TagModelIndex = 1;
        public const byte TagDeclaredType = 2;

        static readonly UTF8Encoding sEncoding = new UTF8Encoding(false);

        readonly IDataStructFactory mFactory;
        /// <summary>
        /// Starts at 256 bytes and grows to at least double its size when full.
        /// </summary>
        protected byte[] mBuffer = new byte[256];
        /// <summary>
        /// Count of bytes written. Bytes past it in mBuffer are left over from earlier use.
        /// </summary>
        protected int mSize;

        public DataWriter(IDataStructFactory factory)
        {
            mFactory = factory;
        }

        public int size { get { return mSize; } }

        public void Reset()
        {
            mSize = 0;
        }

        /// <summary>
        /// A copy of what was written so far.
        /// </summary>
        public byte[] GetByteData()
        {
            var data = new byte[mSize];
            Buffer.BlockCopy(mBuffer, 0, data, 0, mSize);
            return data;
        }

        /// <summary>
        /// dst needs mSize bytes of room from offset, or Buffer.BlockCopy throws.
        /// </summary>
        public void GetByteData(byte[] dst, int offset)
        {
            Buffer.BlockCopy(mBuffer, 0, dst, offset, mSize);
        }

        /// <summary>
        /// The buffer itself, without a copy; only the first size bytes are data.
        /// </summary>
        public byte[] ShowByteData()
        {
            // A later write that grows the buffer replaces mBuffer, so a reference kept from here
            // then stops showing new data.
            return mBuffer;
        }

        public void AppendBy(DataWriter other)
        {
            // Reserve comes first because it may replace mBuffer with a larger array. Copying
            // other.mSize bytes takes only the other writer's data, not its leftover tail.
            var pos = Reserve(other.mSize);
            Buffer.BlockCopy(other.mBuffer, 0, mBuffer, pos, other.mSize);
        }

        /// <summary>
        /// Makes room for count bytes and returns where they go.
        /// </summary>
        protected virtual int Reserve(int count)
        {
            EnsureCapacity(mSize + count);
            var pos = mSize;
            mSize += count;
            return pos;
        }

        protected void EnsureCapacity(int capacity)
        {
            // With 256 bytes and a need for 300, the buffer grows to 512. A need for 1000 grows it
            // straight to 1000.
            if (capacity > mBuffer.Length)
                Array.Resize(ref mBuffer, Math.Max(capacity, mBuffer.Length * 2));
        }

        Span<byte> Take(int count)
        {
            var pos = Reserve(count);
            // The span points into the current mBuffer, so it must be filled before the next
            // Reserve can resize the buffer.
            return new Span<byte>(mBuffer, pos, count);
        }

        public bool isReader()
        {
            return false;
        }

        public void Add(ref char v) { BinaryPrimitives.WriteUInt16LittleEndian(Take(2), v); }
        public void Add(ref bool v) { Take(1)[0] = (byte)(v ? 1 : 0); }
        public void Add(ref byte v) { Take(1)[0] = v; }
        public void Add(ref sbyte v) { Take(1)[0] = (byte)v; }
        public void Add(ref short v) { BinaryPrimitives.WriteInt16LittleEndian(Take(2), v); }
        public void Add(ref ushort v) { BinaryPrimitives.WriteUInt16LittleEndian(Take(2), v); }
        public void Add(ref int v) { BinaryPrimitives.WriteInt32LittleEndian(Take(4), v); }
        public void Add(ref uint v) { BinaryPrimitives.WriteUInt32LittleEndian(Take(4), v); }
        public void Add(ref long v) { BinaryPrimitives.WriteInt64LittleEndian(Take(8), v); }
        public void Add(ref ulong v) { BinaryPrimitives.WriteUInt64LittleEndian(Take(8), v); }
        public void Add(ref float v) { BinaryPrimitives.WriteSingleLittleEndian(Take(4), v); }
        public void Add(ref double v) { BinaryPrimitives.WriteDoubleLittleEndian(Take(8), v); }

        public void Add(ref string v)
        {
            if (v == null)
            {
                WriteLength(-1);
                return;
            }
            // The length ahead is a byte count, not a character count, because a UTF-8 character
            // takes one to four bytes.
            var count = sEncoding.GetByteCount(v);
            WriteLength(count);
            sEncoding.GetBytes(v, Take(count));
        }

        /// <summary>
        /// Times are written as their millisecond count through the int writer.
        /// </summary>
        public void Add(ref Time v) { WriteLength(v.MilliSeconds); }
        public void Add(ref TimeSpan v) { var start = v.Start; var length = v.Length; Add(ref start); Add(ref length); }
        public void Add(ref DeltaTime v) { WriteLength(v.MilliSeconds); }

        public void Add(ref Color32 c)
        {
            var span = Take(4);
            span[0] = c.r;
            span[1] = c.g;
            span[2] = c.b;
            span[3] = c.a;
        }

        public void Add(ref Geom2d.Vector v) { var x = v.x; var y = v.y; Add(ref x); Add(ref y); }
        public void Add(ref Geom2d.Rect r) { Add(ref r.X); Add(ref r.Y); Add(ref r.Width); Add(ref r.Height); }
        public void Add(ref Geom2d.Rotation v) { var angle = v.Angle; Add(ref angle); }
        public void Add(ref Geom3d.Vector3 v) { var x = v.x; var y = v.y; var z = v.z; Add(ref x); Add(ref y); Add(ref z); }
        public void Add<T>(ref ID<T> v) { WriteLength(v.SerializeTo()); }
        public void AddIDLong<T>(ref IDLong<T> v) { var id = v.SerializeTo(); Add(ref id); }
        public void Add(ref Battle.Common.AlgorithmID v) { WriteLength(v.TypeId); WriteLength(v.DataId); }
        public void Add(ref Battle.Common.ResourceID v) { WriteLength(v.TypeId); WriteLength(v.ResDataId); }
        public void Add(ref Battle.BattleTopology.PlayerRole v) { WriteLength(v.TeamId); WriteLength(v.PlayerIdInTeam); }

        public void Add(ref byte[] v)
        {
            // Null writes -1 and nothing more. Otherwise the raw bytes follow the length in one
            // copy.
            if (WriteArrayLength(v))
                v.CopyTo(Take(v.Length));
        }

        public void Add(ref bool[] v) { if (WriteArrayLength(v)) for (int i = 0; i < v.Length; i++) Add(ref v[i]); }
        public void Add(ref int[] v) { if (WriteArrayLength(v)) for (int i = 0; i < v.Length; i++) Add(ref v[i]); }
        public void Add(ref long[] v) { if (WriteArrayLength(v)) for (int i = 0; i < v.Length; i++) Add(ref v[i]); }
        public void Add(ref ushort[] v) { if (WriteArrayLength(v)) for (int i = 0; i < v.Length; i++) Add(ref v[i]); }
        public void Add(ref short[] v) { if (WriteArrayLength(v)) for (int i = 0; i < v.Length; i++) Add(ref v[i]); }
        public void Add(ref float[] v) { if (WriteArrayLength(v)) for (int i = 0; i < v.Length; i++) Add(ref v[i]); }
        public void Add<T>(ref ID<T>[] v) { if (WriteArrayLength(v)) for (int i = 0; i < v.Length; i++) Add(ref v[i]); }
        public void Add<T>(ref IDLong<T>[] v) { if (WriteArrayLength(v)) for (int i = 0; i < v.Length; i++) AddIDLong(ref v[i]); }
        public void Add(ref Time[] v) { if (WriteArrayLength(v)) for (int i = 0; i < v.Length; i++) Add(ref v[i]); }
        public void Add(ref DeltaTime[] v) { if (WriteArrayLength(v)) for (int i = 0; i < v.Length; i++) Add(ref v[i]); }
        public void Add(ref Battle.Common.AlgorithmID[] v) { if (WriteArrayLength(v)) for (int i = 0; i < v.Length; i++) Add(ref v[i]); }
        public void Add(ref Battle.Common.ResourceID[] v) { if (WriteArrayLength(v)) for (int i = 0; i < v.Length; i++) Add(ref v[i]); }
        public void Add(ref string[] v) { if (WriteArrayLength(v)) for (int i = 0; i < v.Length; i++) Add(ref v[i]); }

        public bool Add<T>(ref T v) where T : IDataStruct
        {
            // Only reference types get a tag, and value-type structs go straight to Serialize, as
            // the reader expects.
            if (!typeof(T).IsValueType)
            {
                // A null writes only the tag byte, which the reader turns back into null.
                if (v == null)
                {
                    var tag = TagNull;
                    Add(ref tag);
                    return true;
                }
                // The runtime type picks the tag, so a subclass held through a base-typed field
                // keeps its own model index when the factory has one.
                WriteTag(v.GetType(), typeof(T));
            }
            return v.Serialize(this);
        }

        public bool Add<T>(ref T[] v) where T : IDataStruct
        {
            if (!WriteArrayLength(v))
                return true;
            var res = true;
            // Every element is written even after one fails, since the length ahead already counts
            // them all. res turns false if any of them failed.
            for (int i = 0; i < v.Length; i++)
                res &= Add(ref v[i]);
            return res;
        }

        void WriteTag(Type type, Type declaredType)
        {
            // Without a factory, or when it writes no indices, every instance is tagged as its
            // declared type.
            int? index = mFactory != null && mFactory.SerialiseModelIndex() ? mFactory.GetIndexForModel(type) : null;
            byte tag = index.HasValue ? TagModelIndex : TagDeclaredType;
            Add(ref tag);
            if (index.HasValue)
                WriteLength(index.Value);
            else if (type != declaredType)
                Log.e("{0} has no model index and reads back as {1}", type, declaredType);
        }

        /// <summary>
        /// Just an int write, used for lengths, times, ids and other int fields.
        /// </summary>
        void WriteLength(int length)
        {
            Add(ref length);
        }

        bool WriteArrayLength(Array v)
        {
            // -1 marks null. An empty array writes 0 and returns true with nothing after it.
            WriteLength(v == null ? -1 : v.Length);
            return v != null;
        }
    }
}
