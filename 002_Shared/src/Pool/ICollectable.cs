/*
 * Pooled objects: Initialize gives each one its IObjectPool, which takes it back through Free and
 * returns a bool.
 */
namespace Shared.Pool
{
    public interface IObjectPool
    {
        bool Free(ICollectable obj);
    }

    public interface ICollectable
    {
        void Initialize(IObjectPool owner);

        void Collect();

        void Restore();
    }
}
