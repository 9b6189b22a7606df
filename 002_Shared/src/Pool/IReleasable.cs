/*
 * Declares one method, Release, for objects that can be released.
 */
namespace Shared.Pool
{
    public interface IReleasable
    {
        void Release();
    }
}
