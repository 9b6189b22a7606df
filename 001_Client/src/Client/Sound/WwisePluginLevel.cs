/*
 * Wwise plugin build levels: Debug, Profile or Release.
 */
namespace Client.Sound
{
    public enum WwisePluginLevel
    {
        Debug,
        Profile,
        Release
    }
}
