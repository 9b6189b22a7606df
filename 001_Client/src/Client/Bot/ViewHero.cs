/*
 * Views a random hero and, when that view fails, falls back to selecting a hero. ProcessCommand
 * sends VIEW_HERO for a random hero id. If that hero does not exist, another random id is viewed
 * with selection enabled. A successful selecting view queues a SetHero task after 10 seconds, and
 * every other outcome ends with the callback.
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
    class ViewHero : BaseBotMetaCommand, Network.Client.INetworkResponseListener
    {
        public delegate void OnSetHeroDelegate();

        private OnSetHeroDelegate mCallback;

        public ViewHero(BotClientContext context, OnSetHeroDelegate callback) : base(context)
        {
            mCallback = callback;
        }


        void SendViewHero(short hId, bool sendSelectHero = false)
        {
            SetHeroRequest setHeroRequest = new SetHeroRequest()
            {
                heroId = hId
            };

            mContext.Meta.SendQuery(MetaCommand.BATTLE, (byte)BattleSubCommand.VIEW_HERO, setHeroRequest, this, false)
                .ResponseHandler(delegate (ClientMessage msg)
                {
                    LogResponse("ViewHeroResponse status={0}; pid={1}", msg, mContext);
                    // A successful view without selection enabled falls through and ends with the
                    // callback, since its state matches neither hero error.
                    if(msg.IsOk)
                    {
                        if(sendSelectHero)
                        {
                            mContext.TaskQueue.AddTask(new SetHero(mContext, mCallback, hId), Shared.DeltaTime.FromSeconds(10));
                            return;
                        }                        
                    }

                    // Each retry draws a new random id with selection enabled and may draw the
                    // same missing hero again. Retries repeat as long as these errors come back.
                    if(msg.ResponseState == Error.HeroNotExist || msg.ResponseState == Error.HeroNotFoundByHeroID)
                    {
                        SendViewHero(GetRandHeroId(), true);
                    }
                    else
                    {
                        mCallback();
                    }
                });
        }

        void SendSetRunes()
        {
            SetRunesRequest setRunesRequest = new SetRunesRequest()
            {
                runeSetId = 0
            };

            mContext.Meta.SendQuery(MetaCommand.BATTLE, (byte)BattleSubCommand.SET_RUNES, setRunesRequest, this, false)
                .ResponseHandler(delegate (ClientMessage msg)
                {
                    LogResponse("SendSetRunes status={0}; pid={1}", msg, mContext);
                    mCallback();
                });
        }

        short GetRandHeroId()
        {
            // The seed keeps only the low 32 bits of the binary UTC time, so calls within the same
            // clock tick pick the same id.
            System.Random rand = new System.Random((int)DateTime.UtcNow.ToBinary());

            List<short> unitDescriptionIds = new List<short>();
            foreach (KeyValuePair<short, UnitDescription> pair in this.mContext.Descriptions.UnitDescriptions)
            {
                if (pair.Value.ClassType == Shared.Battle.UnitClassType.Hero)
                {
                    unitDescriptionIds.Add(pair.Key);
                }
            }

            // Next returns an index from 0 to count minus 1. With no hero descriptions the list is
            // empty and indexing it throws.
            int randomIndex = rand.Next(0, unitDescriptionIds.Count);
            short randomId = unitDescriptionIds[randomIndex];
            
            return randomId;
        }

        public override void ProcessCommand()
        {
            SendViewHero(GetRandHeroId());
        }
    }
}
