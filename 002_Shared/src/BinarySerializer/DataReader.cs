/*
 * Reads values back from a byte array in the order and layout DataWriter writes them:
 * little-endian primitives, strings and arrays with an int length ahead, and data structs with a
 * tag ahead. Reset points the reader at data and an offset and clears the failure flag. Every read
 * then goes through Take, which advances the position. Once a read runs past the end, the reader
 * stays failed until the next Reset, so every later read yields zeros and the data-struct reads
 * report false.
 */
using System;
using System.Buffers.Binary;
using System.Text;
using UnityEngine;

namespace Shared.BinarySerializer
{
    /// <summary>
    /// Reading side of the serializer: the format DataWriter writes. A read past the end of the
    /// data fails the data struct being read (Add returns false) and leaves the value at default.
    /// </summary>
    public class DataReader : IBinaryReader
    {
        static readonly UTF8Encoding sEncoding = new UTF8Encoding(false);

        readonly IDataStructFactory mFactory;
        byte[] mData;
        int mPos;
        /// <summary>
        /// Set by a short or bad read; only Reset clears it.
        /// </summary>
        bool mFailed;

        public DataReader(IDataStructFactory factory)
        {
            mFactory = factory;
        }

        /// <summary>
        /// Length of the whole array, not just the part from the offset on.
        /// </summary>
        public int bufferSize { get { return mData == null ? 0 : mData.Length; } }
        public int bufferPos { get { return mPos; } }

        public void Reset(byte[] data, int offset)
        {
            mData = data;
            Reset(offset);
        }

        public void Reset(int offset)
        {
            mPos = offset;
            mFailed = false;
        }

        ReadOnlySpan<byte> Take(int count)
        {
            // On failure a zeroed array of the asked size is returned in its place. The caller's
            // indexing and BinaryPrimitives reads still succeed and produce 0, false or 0.0
            // instead of throwing.
            if (mFailed || count < 0 || mData == null || mPos + count > mData.Length)
            {
                mFailed = true;
                return new byte[count < 0 ? 0 : count];
            }
            var span = new ReadOnlySpan<byte>(mData, mPos, count);
            mPos += count;
            return span;
        }

        public bool isReader()
        {
            return true;
        }

        public void Add(ref char v) { v = (char)BinaryPrimitives.ReadUInt16LittleEndian(Take(2)); }
        public void Add(ref bool v) { v = Take(1)[0] != 0; }
        public void Add(ref byte v) { v = Take(1)[0]; }
        public void Add(ref sbyte v) { v = (sbyte)Take(1)[0]; }
        public void Add(ref short v) { v = BinaryPrimitives.ReadInt16LittleEndian(Take(2)); }
        public void Add(ref ushort v) { v = BinaryPrimitives.ReadUInt16LittleEndian(Take(2)); }
        public void Add(ref int v) { v = BinaryPrimitives.ReadInt32LittleEndian(Take(4)); }
        public void Add(ref uint v) { v = BinaryPrimitives.ReadUInt32LittleEndian(Take(4)); }
        public void Add(ref long v) { v = BinaryPrimitives.ReadInt64LittleEndian(Take(8)); }
        public void Add(ref ulong v) { v = BinaryPrimitives.ReadUInt64LittleEndian(Take(8)); }
        public void Add(ref float v) { v = BinaryPrimitives.ReadSingleLittleEndian(Take(4)); }
        public void Add(ref double v) { v = BinaryPrimitives.ReadDoubleLittleEndian(Take(8)); }

        public void Add(ref string v)
        {
            var count = ReadInt();
            // A length of -1 reads back as null, matching the writer's null string. A length past
            // the end fails the reader, and the string comes back as that many zero characters.
            v = count < 0 ? null : sEncoding.GetString(Take(count));
        }

        public void Add(ref Time v) { v = Time.FromMiliseconds(ReadInt()); }
        /// <summary>
        /// Start first and then length, the order the writer uses.
        /// </summary>
        public void Add(ref TimeSpan v) { Time start = Time.Zero; DeltaTime length = DeltaTime.Zero; Add(ref start); Add(ref length); v = new TimeSpan(start, length); }
        public void Add(ref DeltaTime v) { v = DeltaTime.FromMiliseconds(ReadInt()); }

        public void Add(ref Color32 c)
        {
            var span = Take(4);
            c = new Color32(span[0], span[1], span[2], span[3]);
        }

        public void Add(ref Geom2d.Vector v) { float x = 0, y = 0; Add(ref x); Add(ref y); v = new Geom2d.Vector(x, y); }
        public void Add(ref Geom2d.Rect r) { Add(ref r.X); Add(ref r.Y); Add(ref r.Width); Add(ref r.Height); }
        public void Add(ref Geom2d.Rotation v) { float angle = 0; Add(ref angle); v = new Geom2d.Rotation(angle); }
        public void Add(ref Geom3d.Vector3 v) { float x = 0, y = 0, z = 0; Add(ref x); Add(ref y); Add(ref z); v = new Geom3d.Vector3(x, y, z); }
        public void Add<T>(ref ID<T> v) { v = ID<T>.DeserializeFrom(ReadInt()); }
        public void AddIDLong<T>(ref IDLong<T> v) { long id = 0; Add(ref id); v = IDLong<T>.DeserializeFrom(id); }
        /// <summary>
        /// The type id is read in its own statement first, so the second int is always the data id.
        /// </summary>
        public void Add(ref Battle.Common.AlgorithmID v) { var typeId = ReadInt(); v = new Battle.Common.AlgorithmID(typeId, ReadInt()); }
        public void Add(ref Battle.Common.ResourceID v) { var typeId = ReadInt(); v = new Battle.Common.ResourceID(typeId, ReadInt()); }
        public void Add(ref Battle.BattleTopology.PlayerRole v) { var teamId = ReadInt(); v = new Battle.BattleTopology.PlayerRole(teamId, ReadInt()); }

        public void Add(ref byte[] v)
        {
            // ReadArray has already sized v from the length ahead, so exactly that many bytes are
            // copied.
            if (ReadArray(ref v))
                Take(v.Length).CopyTo(v);
        }

        public void Add(ref bool[] v) { if (ReadArray(ref v)) for (int i = 0; i < v.Length; i++) Add(ref v[i]); }
        public void Add(ref int[] v) { if (ReadArray(ref v)) for (int i = 0; i < v.Length; i++) Add(ref v[i]); }
        public void Add(ref long[] v) { if (ReadArray(ref v)) for (int i = 0; i < v.Length; i++) Add(ref v[i]); }
        public void Add(ref ushort[] v) { if (ReadArray(ref v)) for (int i = 0; i < v.Length; i++) Add(ref v[i]); }
        public void Add(ref short[] v) { if (ReadArray(ref v)) for (int i = 0; i < v.Length; i++) Add(ref v[i]); }
        public void Add(ref float[] v) { if (ReadArray(ref v)) for (int i = 0; i < v.Length; i++) Add(ref v[i]); }
        public void Add<T>(ref ID<T>[] v) { if (ReadArray(ref v)) for (int i = 0; i < v.Length; i++) Add(ref v[i]); }
        public void Add<T>(ref IDLong<T>[] v) { if (ReadArray(ref v)) for (int i = 0; i < v.Length; i++) AddIDLong(ref v[i]); }
        public void Add(ref Time[] v) { if (ReadArray(ref v)) for (int i = 0; i < v.Length; i++) Add(ref v[i]); }
        public void Add(ref DeltaTime[] v) { if (ReadArray(ref v)) for (int i = 0; i < v.Length; i++) Add(ref v[i]); }
        public void Add(ref Battle.Common.AlgorithmID[] v) { if (ReadArray(ref v)) for (int i = 0; i < v.Length; i++) Add(ref v[i]); }
        public void Add(ref Battle.Common.ResourceID[] v) { if (ReadArray(ref v)) for (int i = 0; i < v.Length; i++) Add(ref v[i]); }
        public void Add(ref string[] v) { if (ReadArray(ref v)) for (int i = 0; i < v.Length; i++) Add(ref v[i]); }

        /// <summary>
        /// Creates the struct the tag names (through the factory) and reads it; false when the
        /// factory can not create it or the data ends early.
        /// </summary>
        public bool Add<T>(ref T v) where T : IDataStruct
        {
            // A value-type struct carries no tag and is read into the existing v. A class struct
            // starts with a tag byte that decides how the instance is made.
            if (!typeof(T).IsValueType)
            {
                byte tag = 0;
                Add(ref tag);
                object created = null;
                switch (tag)
                {
                    // A null counts as success only if the tag byte itself lay within the data.
                    case DataWriter.TagNull:
                        v = default(T);
                        return !mFailed;
                    case DataWriter.TagModelIndex:
                        var index = ReadInt();
                        created = mFactory.CreateDataStruct(index);
                        break;
                    case DataWriter.TagDeclaredType:
                        created = mFactory.CreateDataStruct(typeof(T));
                        break;
                }
                // An unknown tag, a null from the factory, or an object of another type all fail
                // the reader here.
                if (!(created is T))
                {
                    mFailed = true;
                    v = default(T);
                    return false;
                }
                v = (T)created;
            }
            // Serialize reads the fields, and the result also turns false when any field read ran
            // past the end.
            return v.Serialize(this) && !mFailed;
        }

        public bool Add<T>(ref T[] v) where T : IDataStruct
        {
            // A null array (length -1) is a success, but a bad length is not.
            if (!ReadArray(ref v))
                return !mFailed;
            var res = true;
            // Stops at the first element that fails, leaving the later elements at default, which
            // is null for classes.
            for (int i = 0; i < v.Length && res; i++)
                res = Add(ref v[i]);
            return res;
        }

        int ReadInt()
        {
            int v = 0;
            Add(ref v);
            return v;
        }

        bool ReadArray<T>(ref T[] v)
        {
            var length = ReadInt();
            // Rejects a length above the bytes left before anything is allocated. For example, 10
            // bytes left and a length of 1000 fail and yield a null array.
            if (length > bufferSize - mPos)
                mFailed = true;
            if (length < 0 || mFailed)
            {
                v = null;
                return false;
            }
            v = new T[length];
            return true;
        }
    }
}
