/*
 * Chooses a hero for the bot's battle and then sets its runes. ProcessCommand sends CHOOSE_HERO
 * with the hero id given at construction. On success it sends SET_RUNES with rune set 0, after
 * which the callback runs. It works in a loop with ViewHero: ViewHero queues SetHero after a
 * successful selecting view, while a hero-not-found reply here queues a fresh ViewHero.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Network;
using static Shared.Battle.Common;
using Shared.BinarySerializer;
using Shared.Protocol;
using Common.MetaGame;

namespace Client.Bot
{
    class SetHero : BaseBotMetaCommand, Network.Client.INetworkResponseListener
    {
        private ViewHero.OnSetHeroDelegate mCallback;
        private short mHeroId;

        /// <summary>
        /// The callback is handed unchanged to any ViewHero queued on retry, so it is the one
        /// finally called once the runes are set.
        /// </summary>
        public SetHero(BotClientContext context, ViewHero.OnSetHeroDelegate callback, short heroId) : base(context)
        {
            mCallback = callback;
            mHeroId = heroId;
        }

        void SendSetHero(short hId)
        {
            SetHeroRequest setHeroRequest = new SetHeroRequest()
            {
                heroId = hId
            };

            mContext.Meta.SendQuery(MetaCommand.BATTLE, (byte)BattleSubCommand.CHOOSE_HERO, setHeroRequest, this, false)
                .ResponseHandler(delegate(ClientMessage msg)
                {
                    LogResponse("SendSetHero status={0}; pid={1}", msg, mContext);

                    // setHero succeeded
                    if (msg.IsOk)
                    {
                        SendSetRunes();
                    }
                    // hero not found, try send setHero with another heroId
                    else if (msg.ResponseState == Error.HeroNotFoundByHeroID)
                    {
                        // The new ViewHero gets the same callback and starts after 3 seconds. Any
                        // other error state ends the chain without calling the callback.
                        mContext.TaskQueue.AddTask(new ViewHero(mContext, mCallback), Shared.DeltaTime.FromSeconds(3));
                    }
                });
        }

        void SendSetRunes()
        {
            SetRunesRequest setRunesRequest = new SetRunesRequest()
            {
                runeSetId =0
            };

            // The callback runs whatever state the SET_RUNES reply has, so a rune failure shows
            // only in the log.
            mContext.Meta.SendQuery(MetaCommand.BATTLE, (byte)BattleSubCommand.SET_RUNES, setRunesRequest, this, false)
                .ResponseHandler(delegate (ClientMessage msg)
                {
                    LogResponse("SendSetRunes status={0}; pid={1}", msg, mContext);
                    mCallback();
                });
        }

        short GetRandHeroId()
        {
            System.Random rand = new System.Random((int)DateTime.UtcNow.ToBinary());

            List<short> unitDescriptionIds = new List<short>();
            foreach (KeyValuePair<short, UnitDescription> pair in this.mContext.Descriptions.UnitDescriptions)
            {
                if (pair.Value.ClassType == Shared.Battle.UnitClassType.Hero)
                {
                    unitDescriptionIds.Add(pair.Key);
                }
            }

            int randomIndex = rand.Next(0, unitDescriptionIds.Count);
            short randomId = unitDescriptionIds[randomIndex];

            return randomId;
        }

        public override void ProcessCommand()
        {
            SendSetHero(this.mHeroId);
        }
    }
}
