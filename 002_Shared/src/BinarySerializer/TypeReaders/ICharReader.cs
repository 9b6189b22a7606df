/*
 * Reads a char from a buffer at a ref position that the reader can move; internal to the assembly.
 */
namespace Shared.BinarySerializer.TypeReaders
{
    interface ICharReader
    {
        char read(byte[] buffer, ref int bufferPos);
    }
}
