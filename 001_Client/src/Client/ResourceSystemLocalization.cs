/*
 * Lets the I2 localization system load assets through the shared ResourceSystem, returning null
 * while it is not ready.
 */
using I2.Loc;
using UnityEngine;

namespace Client
{
    public class ResourceSystemLocalization : IResourceManager_Bundles
    {
        T IResourceManager_Bundles.LoadFromBundle<T>(string path)
        {
            var rs = Client.ResourceSystem.Instance;
            if (rs.IsReady)
            {
                return rs.LoadAsset<T>(path);
            }
            return null;
        }
    }
}
