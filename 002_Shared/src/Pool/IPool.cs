/*
 * A pool that can register, unregister and clear itself, and report its usage along with whether
 * that figure is in bytes.
 */
namespace Shared.Pool
{
    public interface IPool
    {
        void Registrate();
        void Unregistrate();
        void Clear();

        int Usage(out bool isInBytes);
    }
}
