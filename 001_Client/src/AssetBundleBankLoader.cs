/*
 * On Start, loads all asset bundles, then one fixed sound bank once they finish loading.
 */
using Client;
using UnityEngine;


public class AssetBundleBankLoader : MonoBehaviour
{
    private static System.Action Completed;

    private void Start()
    {
        ResourceSystem.Instance.LoadAllBundles(() => { ResourceSystem.Instance.LoadSoundBank("Assets/_DATA/SoundBanks/Test.bytes"); });
    }
}
