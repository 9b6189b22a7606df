/*
 * Reads an int from a byte buffer, with the position passed by ref; internal to the assembly.
 */
namespace Shared.BinarySerializer.TypeReaders
{
    interface IIntReader
    {
        int read(byte[] buffer, ref int bufferPos);
    }
}
