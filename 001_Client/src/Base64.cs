using System;

public static class Base64
{
    #region Public methods
    /// <summary>
    /// Encodes the raw bytes of the array. Buffer.ByteLength throws unless the element type is
    /// primitive.
    /// </summary>
    public static string Pack<T>(T[] data)
    {
        int num = Buffer.ByteLength(data);
        byte[] inArray = new byte[num];
        Buffer.BlockCopy(data, 0, inArray, 0, num);
        return Convert.ToBase64String(inArray);
    }

    public static T[] Unpack<T>(string data)
    {
        byte[] array = Convert.FromBase64String(data);
        // Element size comes from _sizeOf. For example, 12 decoded bytes unpack to three ints.
        int num = _sizeOf(default(T));
        int num2 = array.Length / num;
        
        DBG.Diagnostics.Assert(array.Length % num == 0);

        T[] array2 = new T[num2];
        Buffer.BlockCopy(array, 0, array2, 0, array.Length);

        return array2;
    }
    #endregion
    #region Private methods
    
    /// <summary>
    /// Only int, short, float, byte and char are recognised. Any other type asserts and is treated
    /// as 4 bytes.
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
