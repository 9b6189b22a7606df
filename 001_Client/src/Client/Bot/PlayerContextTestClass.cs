/*
 * Listens for player context updates from the meta network and logs each one. The constructor
 * registers this object as the global handler for the PlayerContext command, then maps four
 * sub-commands to handler methods. Every handler casts the received data with as and returns
 * silently when the cast yields null, so a payload of an unexpected type is ignored rather than
 * throwing.
 */
namespace Client.Bot
{
    class PlayerContextTestClass : Network.Client.AbstractHandler
    {
        Network.MetaNetwork mMetaNetwork;

        public PlayerContextTestClass(Network.MetaNetwork metaNetwork)
            : base(metaNetwork)
        {
            mMetaNetwork = metaNetwork;
            // Registration happens in the constructor, so creating an instance is enough to
            // subscribe it to PlayerContext updates on this network.
            mMetaNetwork.CommandHandler.RegisterGlobalHandler(Common.MetaGame.MetaCommand.PlayerContext, this);

            RegisterHandler((ushort)Common.MetaGame.PlayerContextSubCommand.COMMON, _OnUpdateCommonData);
            RegisterHandler((ushort)Common.MetaGame.PlayerContextSubCommand.HEROES, _OnUpdateHeroes);
            RegisterHandler((ushort)Common.MetaGame.PlayerContextSubCommand.HERORUNESETS, _OnUpdateRuneSets);
            // Each handler casts to its own type.
            RegisterHandler((ushort)Common.MetaGame.PlayerContextSubCommand.HERORUNE, _OnUpdateRunes);



        }

        void _OnUpdateCommonData(Shared.BinarySerializer.IDataStruct response)
        {
            Shared.Protocol.PlayerContext.Common cd = response as Shared.Protocol.PlayerContext.Common;
            if (cd == null)
                return;

            Log.i("Protocol.Common: {0}", cd);
        }

        void _OnUpdateHeroes(Shared.BinarySerializer.IDataStruct response)
        {
            Shared.Protocol.PlayerContext.Heroes h = response as Shared.Protocol.PlayerContext.Heroes;
            if (h == null)
                return;

            Log.i("Protocol.Heroes: {0}", h);
        }

        void _OnUpdateRunes(Shared.BinarySerializer.IDataStruct response)
        {
            Shared.Protocol.PlayerContext.HeroActiveRunes r = response as Shared.Protocol.PlayerContext.HeroActiveRunes;
            if (r == null)
                return;

            Log.i("Protocol.HeroActiveRunes: {0}", r);
        }

        void _OnUpdateRuneSets(Shared.BinarySerializer.IDataStruct response)
        {
            Shared.Protocol.PlayerContext.HeroRuneSets s = response as Shared.Protocol.PlayerContext.HeroRuneSets;
            if (s == null)
                return;

            Log.i("Protocol.HeroRuneSets: {0}", s);
        }
    }
}
