/*
 * One interface both reads and writes a binary stream. isReader reports the direction, and every
 * Add takes its value by ref, so a reader can fill the variable while a writer consumes it. An
 * IDataStruct passes the serializer through Serialize, so a single method describes a struct for
 * both directions.
 */
using UnityEngine;

namespace Shared.BinarySerializer
{
    public interface IBinarySerializer
    {
        bool isReader();

        void Add(ref char v);
        void Add(ref bool v);
        void Add(ref byte v);

        void Add(ref sbyte v);

        void Add(ref short v);
        void Add(ref ushort v);

        void Add(ref int v);
        void Add(ref uint v);

        void Add(ref long v);
        void Add(ref ulong v);

        void Add(ref float v);
        void Add(ref double v);

        void Add(ref string v);
        void Add(ref Time v);
        void Add(ref TimeSpan v);
        void Add(ref DeltaTime v);
        void Add(ref Color32 c);
        void Add(ref Geom2d.Vector v);
        void Add(ref Geom2d.Rect r);
        void Add(ref Geom2d.Rotation v);
        void Add(ref Geom3d.Vector3 v);
        /// <summary>
        /// IDs are generic over their target type; the single long form has its own name,
        /// AddIDLong, while the arrays of both forms share Add.
        /// </summary>
        void Add<T>(ref ID<T> v);
        void AddIDLong<T>(ref IDLong<T> v);
        void Add(ref Battle.Common.AlgorithmID v);
        void Add(ref Battle.Common.ResourceID v);
        void Add(ref Battle.BattleTopology.PlayerRole v);

        void Add(ref byte[] v);
        void Add(ref bool[] v);
        void Add(ref int[] v);
        void Add(ref long[] v);
        void Add(ref ushort[] v);
        void Add(ref short[] v);
        void Add(ref float[] v);
        void Add<T>(ref ID<T>[] v);
        void Add<T>(ref IDLong<T>[] v);
        void Add(ref Time[] v);
        void Add(ref DeltaTime[] v);
        void Add(ref Battle.Common.AlgorithmID[] v);
        void Add(ref Battle.Common.ResourceID[] v);
        void Add(ref string[] v);

        /// <summary>
        /// The IDataStruct overloads return bool, just as IDataStruct.Serialize does.
        /// </summary>
        bool Add<T>(ref T v) where T : IDataStruct;
        bool Add<T>(ref T[] v) where T : IDataStruct;
    }
}
