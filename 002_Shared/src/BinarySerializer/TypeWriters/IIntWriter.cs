/*
 * Writes an int into a buffer from startPos and returns an int; internal to the assembly.
 */
namespace Shared.BinarySerializer.TypeWriters
{
    interface IIntWriter
    {
        int write(byte[] buffer, int startPos, int value);
    }
}
