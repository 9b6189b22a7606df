/*
 * Read-only player details: name, IDs, PvP battle counts, level and session order.
 */
namespace Services.Statistic
{
    public interface IPlayerInfoProvider
    {
        string   PlayerName      {get;}
        long     PlayerId        {get;}
        string   FacebookId      {get;}

        int      SyncPvPBattles  {get;}
        int      AsyncPvPBattles {get;}
        short    PlayerLevel     {get;}

        int      SessionOrderId {get;}
    }
}
