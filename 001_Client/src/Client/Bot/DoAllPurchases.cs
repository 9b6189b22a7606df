/*
 * Bot commands that buy shop items over the meta connection. GetAllPurchaseBoxes fetches the full
 * list of purchase boxes and passes it to a callback. The hero, rune and rune-set commands take
 * that array, filter it by item type (and for runes and rune sets also by hero id), and buy each
 * matching box at its first listed price. PurchaseHeroes and PurchaseRuneSets send all their
 * queries at once from one loop, while PurchaseRunes spreads separate PurchaseRune commands over
 * the task queue. Each success is reported through a per-item callback; other outcomes are only
 * logged.
 */
using System;
using System.Collections.Generic;
using Shared;
using Shared.BinarySerializer;
using static Shared.Meta.Purchases;
using Shared.Protocol;

namespace Client.Bot
{
    using Common.MetaGame;
    using Network.Client;

    /// <summary>
    /// The outer command's ProcessCommand is empty, so all purchase behaviour lives in the nested
    /// classes below.
    /// </summary>
    internal class DoAllPurchases : BaseBotMetaCommand, INetworkResponseListener
    {
        private Action mOnDoneCallback;
        public DoAllPurchases(BotClientContext context, Action onDoneCallback) :
            base(context)
        {
            mOnDoneCallback = onDoneCallback;
        }

        #region BaseBotMetaCommand implementation
        public override void ProcessCommand()
        {
        }
        #endregion


        /// <summary>
        /// Fetches every purchase box with a single PLAYER query that has no payload. The callback
        /// fires only when the reply is OK and carries a non-null Boxes array. Otherwise an error
        /// is logged and the callback is never invoked, so a caller waiting on it gets nothing.
        /// </summary>
        public class GetAllPurchaseBoxes : BaseBotMetaCommand, INetworkResponseListener
        {
            private const string LOG_PREFIX = "[PURCHASE]";

            private System.Action<Box[]> _callback;

            public GetAllPurchaseBoxes(BotClientContext context, System.Action<Box[]> callback)
                : base(context)
            {
                _callback = callback;
            }

            public override void ProcessCommand()
            {
                mContext.Meta.SendQuery(MetaCommand.PLAYER, (byte)PlayerSubCommand.GETALLPURCHASEBOXES, null, this).ResponseHandler((response) =>
                {
                    if (!response.IsOk)
                    {
                        Log.e("{0} Error retrieving purchase boxes: {1}", LOG_PREFIX, response.ResponseState);
                        return;
                    }

                    // This assumes an OK reply carries AllBoxes. Only a null payload or a null
                    // Boxes array is handled by the check below.
                    var ad = (AllBoxes)response.ResponseData;
                    if (ad?.Boxes == null)
                    {
                        Log.e("{0} Boxes container is NULL", LOG_PREFIX);
                        return;
                    }

                    Log.i("{0} Retrieved {1} boxes", LOG_PREFIX, ad.Boxes.Length);
                    // An empty array still reaches the callback. The purchase commands then log
                    // "Array of boxes is empty" and stop.
                    _callback?.Invoke(ad.Boxes);
                });
            }
        }

        /// <summary>
        /// Does all hero purchases.
        /// 
        /// NOTE: IF PURCHASING FLOW CHANGES, REASON OF FAIL MIGHT BE PURCHASE WAS SCHEDULED BUT NOT FINISHED 
        /// AND ACCOUNT ALREADY DISPOSED.
        /// </summary>
        public class PurchaseHeroes : BaseBotMetaCommand, INetworkResponseListener
        {
            public const string LOG_PREFIX = "[PURCHASE HEROES]";

            private readonly Box[] _boxes;
            private System.Action<short> _onHeroPurchased;
            /// <summary>
            /// Holds the hero ids whose purchase query is still awaiting a reply. Ids are added
            /// before sending and removed in processInternal, and every access locks the set
            /// itself.
            /// </summary>
            private HashSet<short> _purchasingHeroes = new HashSet<short>();
            /// <summary>
            /// Overwritten by each reply counted as a success, so after all replies it holds
            /// whichever success arrived last, not the highest id.
            /// </summary>
            private short mLastSuccessHero;

            public PurchaseHeroes(BotClientContext context, Box[] boxes, System.Action<short> onHeroPurchased)
                : base(context)
            {
                _boxes = boxes;
                _onHeroPurchased = onHeroPurchased;
            }

#region BaseBotMetaCommand
            public override void ProcessCommand()
            {
                // On a null or empty array, processInternal(0, false) runs. It only removes id 0
                // from the set and fires no callback.
                if (_boxes == null || _boxes.Length == 0)
                {
                    Log.e("{0} Array of boxes is empty", LOG_PREFIX);
                    this.processInternal(0, false);
                    return;
                }

                for (int i = 0; i < _boxes.Length; i++)
                {
                    var b = _boxes[i];
                    // Only hero-purchase boxes are bought; every other box type is skipped.
                    if (b.Item.ItemType != Item.Type.PurchaseHero)
                    {
                        continue;
                    }

                    // The hero id is read from the item's parameters and captured by the reply
                    // lambda below, so each reply is matched to its own hero.
                    var heroId = _boxes[i].Item.ParamAs<short>(PurchaseHeroItemDescription.HERO_ID);

                    lock (_purchasingHeroes)
                    {
                        _purchasingHeroes.Add(heroId);
                    }

                    // HARDCODED FIRST PRICE TYPE TO BUY COUNT = 1
                    var req = new PlayerPurchaseRequest(b.Id, b.Prices[0].Id);

                    // The same sub-command value 17 is also used by PurchaseRune and
                    // PurchaseRuneSets. All hero queries go out back to back without waiting for
                    // earlier replies.
                    mContext.Meta.SendQuery(MetaCommand.PURCHASES, 17, req, this)
                        .ResponseHandler(response =>
                        {
                            Log.i("{0} HeroID: {1}; Response: {2}", LOG_PREFIX, heroId, response.ResponseState);

                            // GameUpgradeRequired counts as success along with Ok, so the hero
                            // callback fires for it too. Every other state is passed on as a
                            // failure, which only clears the id from the pending set.
                            switch (response.ResponseState)
                            {
                                case Error.Ok:
                                case Error.GameUpgradeRequired:     // ignore if game update required
                                    this.processInternal(heroId, true);
                                    break;
                                default:    // all other responses, no reason to retry
                                    this.processInternal(heroId, false);
                                    break;
                            }
                        });
                }
            }
#endregion

            /// <summary>
            /// Records and reports a success, then in every case drops the hero id from the pending
            /// set. Two boxes for the same hero share one set entry, so the first reply for that
            /// hero removes it.
            /// </summary>
            private void processInternal(short heroId, bool status)
            {
                if (status)
                {
                    mLastSuccessHero = heroId;
                    // last successful heroId
                    _onHeroPurchased?.Invoke(heroId);   
                }

                lock (_purchasingHeroes)
                {
                    _purchasingHeroes.Remove(heroId);
                }
            }
        }

        /// <summary>
        /// Purchases the rune.
        /// </summary>
        public class PurchaseRune : BaseBotMetaCommand, INetworkResponseListener
        {
            public const string LOG_PREFIX = "[PURCHASE 1RUNE]";

            /// <summary>
            /// The request is built by the caller (PurchaseRunes). This command only sends it and
            /// reports the hero and rune ids it was given.
            /// </summary>
            private PlayerPurchaseRequest mRequest;
            private System.Action<short, byte> mOnRunePurchased;
            private short mHeroId;
            private byte mRuneId;


            public PurchaseRune(BotClientContext context, PlayerPurchaseRequest req, short heroId, byte runeId, System.Action<short, byte> onRunePurchased)
                : base(context)
            {
                mRequest = req;
                mOnRunePurchased = onRunePurchased;
                mHeroId = heroId;
                mRuneId = runeId;
            }

            #region BaseBotMetaCommand implementation
            public override void ProcessCommand()
            {
                // If the meta connection is down when the queued task runs, the purchase is
                // skipped with no log line and no callback.
                if(!mContext.Meta.Connected)
                {
                    return;
                }

                mContext.Meta.SendQuery(MetaCommand.PURCHASES, 17, mRequest, this)
                    .ResponseHandler((response) =>
                                                                {
                    Log.i("{0} HeroID: {1}; RuneID: {2}; Response: {3}", LOG_PREFIX, mHeroId, mRuneId, response.ResponseState);

                    // HasPurchased, GameUpgradeRequired and Ok all count as success. Any other
                    // state falls out of the switch, so only the log line above records it.
                    switch(response.ResponseState)
                    {
                        // Added error HasPurchased in latest versions. Treat it as success.
                        case Error.HasPurchased:
                        case Error.GameUpgradeRequired:
                        case Error.Ok:
                            this.processInternal(mRuneId, true);
                            break;
                    }
                 });
            }

            /// <summary>
            /// Reports the rune together with the hero id stored at construction. The status flag
            /// decides whether the callback runs.
            /// </summary>
            private void processInternal(byte runeId, bool status)
            {
                if(status)
                {
                    // last successful puchased rune
                    mOnRunePurchased?.Invoke(mHeroId, runeId);  
                }
            }
            #endregion
        }

        /// <summary>
        /// Purchases the hero's runes.
        /// </summary>
        public class PurchaseRunes : BaseBotMetaCommand
        {
            public const string LOG_PREFIX = "[PURCHASE RUNES]";

            private readonly Box[] _boxes;
            private readonly short _heroId;
            private System.Action<short, byte> _onRunePurchased;

            public PurchaseRunes(BotClientContext context, Box[] boxes, short heroId, System.Action<short, byte> onRunePurchased)
                : base(context)
            {
                _boxes = boxes;
                _heroId = heroId;
                _onRunePurchased = onRunePurchased;
            }
#region BaseBotMetaCommand
            public override void ProcessCommand()
            {
                if (_boxes == null || _boxes.Length == 0)
                {
                    Log.e("{0} Array of boxes is empty", LOG_PREFIX);
                    return;
                }

                for (int i = 0; i < _boxes.Length; i++)
                {
                    var b = _boxes[i];
                    if (b.Item.ItemType != Item.Type.PurchaseRune)
                    {
                        continue;
                    }

                    var heroId = b.Item.ParamAs<short>(PurchaseRuneItemDescription.HERO_ID);
                    var runeId = b.Item.ParamAs<byte>(PurchaseRuneItemDescription.RUNE_ID);

                    // Runes belonging to other heroes are skipped, so one command buys only the
                    // runes of _heroId.
                    if (heroId != _heroId)
                    {
                        continue;
                    }

                    // HARDCODE FIRST TYPE AS COUNT= 1
                    var req = new PlayerPurchaseRequest(b.Id, b.Prices[0].Id);
                    // Each purchase becomes its own queued PurchaseRune, delayed by the box's
                    // index in the whole array rather than by a count of matches. For example,
                    // matching boxes at indices 2 and 5 run after 2 and 5 seconds, and a match at
                    // index 0 runs at once.
                    mContext.TaskQueue.AddTask(new PurchaseRune(mContext, req, heroId, runeId, _onRunePurchased), i * DeltaTime.OneSec);
                }
            }
#endregion
        }

        /// <summary>
        /// Purchases the hero's rune sets.
        /// </summary>
        public class PurchaseRuneSets : BaseBotMetaCommand, INetworkResponseListener
        {
            public const string LOG_PREFIX = "[PURCHASE RUNESET]";

            private readonly Box[] _boxes;
            private readonly short _heroId;
            private System.Action<short> _onRuneSetPurchased;
            private HashSet<byte> _purchasingRuneSets = new HashSet<byte>();

            public PurchaseRuneSets(BotClientContext context, Box[] boxes, short heroId, System.Action<short> onRuneSetPurchased)
                : base(context)
            {
                _boxes = boxes;
                _heroId = heroId;
                _onRuneSetPurchased = onRuneSetPurchased;
            }

#region BaseBotMetaCommand
            public override void ProcessCommand()
            {
                if (_boxes == null || _boxes.Length == 0)
                {
                    Log.e("{0} Array of boxes is empty", LOG_PREFIX);
                    return;
                }

                for (int i = 0; i < _boxes.Length; i++)
                {
                    var b = _boxes[i];
                    if (b.Item.ItemType != Item.Type.PurchaseRuneSet)
                    {
                        continue;
                    }

                    var heroId = b.Item.ParamAs<short>(PurchaseRuneSetItemDescription.HERO_ID);

                    if (heroId != _heroId)
                    {
                        continue;
                    }

                    // HARDCODE FIRST TYPE AS COUNT= 1
                    var req = new PlayerPurchaseRequest(b.Id, b.Prices[0].Id);

                    // All rune-set queries for the hero go out at once. Each success invokes the
                    // callback with the same _heroId, so a hero with two matching boxes triggers
                    // it twice.
                    mContext.Meta.SendQuery(MetaCommand.PURCHASES, 17, req, this)
                        .ResponseHandler(response =>
                             {
                                 Log.i("{0} HeroID: {1}; Response: {2}", LOG_PREFIX, _heroId, response.ResponseState);

                                 // Only GameUpgradeRequired and Ok call back; other states are
                                 // logged and dropped.
                                 switch (response.ResponseState)
                                 {
                                    case Error.GameUpgradeRequired:
                                    case Error.Ok:
                                      // last successful heroId. purchase RuneSet
                                     _onRuneSetPurchased?.Invoke(_heroId);
                                     break;
                                 }
                             });
                }
            }
#endregion
        }
    }
}
