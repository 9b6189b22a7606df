/*
 * Runs a single rune-set update for one hero. ProcessCommand creates an UpdateRuneSet with counts
 * 3 and 5 and executes it at once rather than through the task queue. It then forwards the
 * completion to this command's callback.
 */
using UnityEngine;

using Client;
using Network;
using Common.MetaGame;
using Shared.Protocol;
using Shared.BinarySerializer;

namespace Client.Bot
{
    class RunesTestClass : BaseBotMetaCommand
    {
        public delegate void OnRuneTestClassDelegate();

        private short mHeroId;
        private OnRuneTestClassDelegate mCallback;

        public RunesTestClass(BotClientContext context, short heroId, OnRuneTestClassDelegate callback)
            : base(context)
        {
            mHeroId = heroId;
            mCallback = callback;
        }

        void TestUpdateRuneSet(UpdateRuneSet.SetOrUpdateRuneSetCallback callback)
        {
            Log.i("Try to TestSetOrUpdateRuneSet for player {0} hero {1}", this.mContext.PlayerID, mHeroId);            
            UpdateRuneSet task = new UpdateRuneSet(mContext, mHeroId, 3, 5, callback);
            task.ProcessCommand();
        }
        
        public override void ProcessCommand()
        {
            // The callback is invoked without a null check, so it must be supplied.
            TestUpdateRuneSet(() => { mCallback(); });
        }
    }
}
