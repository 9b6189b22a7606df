using System;

namespace Shared
{
    /// <summary>
    /// Hands out fresh ids for one kind of object.
    /// </summary>
    public interface IDSource<T>
    {
        int GenNewId();
    }

    /// <summary>
    /// Counts up from 1; 0 is the invalid id and is never handed out.
    /// </summary>
    public class IDSourceImpl<T> : IDSource<T>
    {
        int mLastId;

        public int GenNewId()
        {
            return ++mLastId;
        }
    }

    /// <summary>
    /// Typed int id; T only keeps ids of different kinds apart. 0 is Invalid.
    /// </summary>
    public struct ID<T> : IEquatable<ID<T>>, IComparable<ID<T>>
    {
        int mId;

        public static readonly ID<T> Invalid = new ID<T>();

        public ID(IDSource<T> source)
        {
            mId = source.GenNewId();
        }

        public static ID<T> DeserializeFrom(int value)
        {
            var id = new ID<T>();
            id.mId = value;
            return id;
        }

        public int SerializeTo()
        {
            return mId;
        }

        public bool IsValid { get { return mId != 0; } }

        public static bool operator ==(ID<T> a, ID<T> b) { return a.mId == b.mId; }
        public static bool operator !=(ID<T> a, ID<T> b) { return a.mId != b.mId; }
        public static bool operator <=(ID<T> a, ID<T> b) { return a.mId <= b.mId; }
        public static bool operator >=(ID<T> a, ID<T> b) { return a.mId >= b.mId; }

        /// <summary>
        /// The id k steps further on, for ids counted in sequence (logic ticks).
        /// </summary>
        public static ID<T> operator +(ID<T> a, int k) { return DeserializeFrom(a.mId + k); }

        public int CompareTo(ID<T> other) { return mId.CompareTo(other.mId); }
        public bool Equals(ID<T> other) { return mId == other.mId; }
        public override bool Equals(object obj) { return obj is ID<T> && Equals((ID<T>)obj); }
        public override int GetHashCode() { return mId; }
        public override string ToString() { return mId.ToString(); }
    }

    /// <summary>
    /// Typed long id, for ids that come from outside the battle (players). 0 is Invalid.
    /// </summary>
    public struct IDLong<T> : IEquatable<IDLong<T>>, IComparable<IDLong<T>>
    {
        long mId;

        public static readonly IDLong<T> Invalid = new IDLong<T>();

        public static IDLong<T> DeserializeFrom(long value)
        {
            var id = new IDLong<T>();
            id.mId = value;
            return id;
        }

        public long SerializeTo()
        {
            return mId;
        }

        public bool IsValid { get { return mId != 0; } }

        public static bool operator ==(IDLong<T> a, IDLong<T> b) { return a.mId == b.mId; }
        public static bool operator !=(IDLong<T> a, IDLong<T> b) { return a.mId != b.mId; }

        public int CompareTo(IDLong<T> other) { return mId.CompareTo(other.mId); }
        public bool Equals(IDLong<T> other) { return mId == other.mId; }
        public override bool Equals(object obj) { return obj is IDLong<T> && Equals((IDLong<T>)obj); }
        public override int GetHashCode() { return mId.GetHashCode(); }
        public override string ToString() { return mId.ToString(); }
    }
}
