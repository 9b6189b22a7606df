/*
 * Returns the raw bytes of a resource looked up by its name.
 */
namespace Shared.ResourceChecker
{
    public interface IResourceContentProvider
    {
        byte[] GetResourceBytes(string resourceName);
    };
}
