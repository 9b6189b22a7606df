/*
 * Gives the resource checker the raw bytes of text assets loaded through ResourceSystem, or null
 * when an asset is missing.
 */
using Shared.ResourceChecker;

namespace Client
{
    public class TextAssetResourceContentProvider : IResourceContentProvider
    {
        byte[] IResourceContentProvider.GetResourceBytes(string objPath)
        {
            var asset = ResourceSystem.Instance.LoadAsset<UnityEngine.TextAsset>(objPath);
            return asset == null ? null : asset.bytes;
        }
    }
}
