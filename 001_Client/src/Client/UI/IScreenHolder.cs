/*
 * Shows, hides and reloads UI screens by ScreenType, with generic overloads that pass typed
 * parameters.
 */
namespace Client.UI
{
    public interface IScreenHolder
    {
        void ShowScreen(ScreenType type);
        void ShowScreen<T>(ScreenType type, T parameters);
        void HideScreen(ScreenType type);
        void HideAllScreen();
        void Reload(ScreenType type);
        void Reload<T>(ScreenType type, T parameters);
    }
}
