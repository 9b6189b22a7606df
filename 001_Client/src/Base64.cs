/*
 * Serializes arrays of primitive values to Base64 text and back by copying their raw memory bytes,
 * so the byte order is that of the running machine. For example, an int[] of two elements becomes
 * 8 bytes and a 12-character string.
 */
using System;

public static class Base64
{
    #region Public methods
    public static string Pack<T>(T[] data)
    {
        int byteLength = Buffer.ByteLength(data);
        byte[] bytes = new byte[byteLength];
        Buffer.BlockCopy(data, 0, bytes, 0, byteLength);
        return Convert.ToBase64String(bytes);
    }

    public static T[] Unpack<T>(string data)
    {
        byte[] bytes = Convert.FromBase64String(data);
        // Only int, short, float, byte and char have a known size; any other type asserts and is
        // treated as 4 bytes wide.
        int elementSize = _sizeOf(default(T));
        int count = bytes.Length / elementSize;
        
        // The decoded byte count must hold a whole number of elements.
        DBG.Diagnostics.Assert(bytes.Length % elementSize == 0);

        T[] result = new T[count];
        Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);

        return result;
    }
    #endregion
    #region Private methods
    
    /// <summary>
    /// Takes a boxed default value so that the runtime type check can pick the element size.
    /// </summary>
    private static int _sizeOf(object value)
    {
        if (value is int)
        {
            return sizeof(int);
        }
        else if (value is short)
        {
            return sizeof(short);
        }
        else if (value is float)
        {
            return sizeof(float);
        }
        else if (value is byte)
        {
            return sizeof(byte);
        }
        else if (value is char)
        {
            return sizeof(char);
        }

        DBG.Diagnostics.Assert(false);
        return 4;
    }
    #endregion
}
