/*
 * Gives read access to the world view and accepts hero selection, cheat text and ping
 * notifications.
 */
using Shared.Battle;
namespace Client.Battle
{
    public interface IUntrustedWorldCtl
    {
        IWorldView World { get; }

        void SelectActiveHero(int heroId);
        void PushCheat(string text);
        void PushPing(Shared.Battle.Common.PingNotification ping);
    }
}
