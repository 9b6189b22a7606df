/*
 * Drives a bot through matchmaking for a duel. The constructor registers this object as the global
 * handler for BATTLE messages, maps each query kind to a callback, and then sends the join
 * request. Creating a team schedules a team check. Every state reported by the checks, or by a
 * TeamOtherState error, goes through ProcessCurrentStateChange, which queues the next command for
 * that state: accept team, choose hero, check battle or fetch the battle node. The two wait flags
 * make the accept and hero steps happen once per round, so repeated reports only poll again.
 */
using System;
using UnityEngine;

namespace Client.Bot
{
    using Common;
    using Common.MetaGame;
    using Network;
    using Network.Client;
    using Shared;
    using Shared.Battle;
    using static Shared.Battle.Common;
    using Shared.BinarySerializer;
    using Shared.Meta;
    using Shared.Protocol;

    internal class JoinBattle : AbstractHandler, INetworkResponseListener
    {
        private GetBattleNode.OnJoinBattleCallback mCallback;

        /// <summary>
        /// The fixed 3-second wait used before each follow-up check.
        /// </summary>
        private readonly DeltaTime mLongDelay;
        private Descriptions mDescriptions;

        private JoinBattleState.State mCurrentBattleState;
        private BotClientContext mContext;

        /// <summary>
        /// These flags mark that the accept or hero step was already queued in the current round.
        /// ResetCurrentState clears them when matchmaking restarts.
        /// </summary>
        private bool mWaitAcceptTeamSend;
        private bool mWaitAcceptHeroesSend;
        
        public JoinBattle(BotClientContext context, GetBattleNode.OnJoinBattleCallback callback) :
            base(context.Meta)
        {
            mContext = context;
            mCallback = callback;

            mLongDelay = DeltaTime.FromSeconds(3);
            // All handlers are registered before the join request goes out at the end of the
            // constructor.
            mContext.Meta.CommandHandler.RegisterGlobalHandler(MetaCommand.BATTLE, this);

            this.RegisterHandler((ushort)MetaQueries.CREATE_TEAM, this.CreateTeamCallback);
            this.RegisterHandler((ushort)MetaQueries.CHECK_TEAM, this.CheckWaitingCallback);
            // CHECK_TEAM, ACCEPT_TEAM, RUNE_SET_CHECK and BATTLE_CHECK all share
            // CheckWaitingCallback, which reads a JoinBattleState from each.
            this.RegisterHandler((ushort)MetaQueries.ACCEPT_TEAM, this.CheckWaitingCallback);
            this.RegisterHandler((ushort)MetaQueries.RUNE_SET_CHECK, this.CheckWaitingCallback);
            this.RegisterHandler((ushort)MetaQueries.BATTLE_CHECK, this.CheckWaitingCallback);
            this.RegisterHandler((ushort)BattleSubCommand.ACCEPTBATTLEREQ, this.GetBattleNodeCallback);
            this.RegisterHandler((ushort)MetaQueries.ACCEPT_STATE_FAILED, this.AcceptStateFailed);

            // Only these three queries have a fail handler.
            this.RegisterFailHandler((ushort)MetaQueries.CHECK_TEAM, this.ErrorHandler);
            this.RegisterFailHandler((ushort)MetaQueries.ACCEPT_TEAM, this.ErrorHandler);
            this.RegisterFailHandler((ushort)MetaQueries.RUNE_SET_CHECK, this.ErrorHandler);
            

            SendJoinBattle();
        }

        private void ResetCurrentState()
        {
            // Break matches no case in ProcessCurrentStateChange, so it acts as the neutral state.
            mCurrentBattleState = JoinBattleState.State.Break;
            mWaitAcceptTeamSend = false;
            mWaitAcceptHeroesSend = false;
        }

        private void ErrorHandler(Error error, IDataStruct data)
        {
            // TeamOtherState carries the server's current state, so the bot resynchronises by
            // handling it like a normal check reply. Any other error is only logged, and no
            // further step is queued.
            if(error == Error.TeamOtherState)
            {
                Log.i("TeamOtherState received pid {0}", mContext.PlayerID);
                var resp = data as JoinBattleState;
                this.ProcessCurrentStateChange(resp.state);
            }
            else
            {
                Log.e("Unhandled error detected {0}", error);
            }
        }


        private void SendJoinBattle()
        {
            // Always asks for a Duel. The direct reply is only logged; progress arrives through
            // the registered handlers.
            var jail = new JoinBattleRequest
            {
                locationId = BattleScriptType.Duel,
                matchNow = false
            };

            mContext.Meta.SendQuery(MetaCommand.BATTLE, (byte)BattleSubCommand.JOIN, jail, this).ResponseHandler(
                delegate (ClientMessage msg)
                {
                    Log.i("JoinBattle Response {0} pid {1}", msg.ResponseState, mContext.PlayerID);
                });
            
        }

        private void CreateTeamCallback(IDataStruct resp)
        {
            var e = resp as CreateTeamInfo;

            Log.i("Create team responce for battle {0}, confirmTime {1}, pid {2}",
                e.battleId, UnixTime.UnixTimeToDateTime(e.confirmTime).ToLocalTime(), mContext.PlayerID);

            // The first team check runs one second after the team is created. From then on,
            // CheckWaitingCallback keeps the cycle going.
            this.mContext.TaskQueue.AddTask(new Cleint.Bot.CheckTeam(mContext), DeltaTime.OneSec);
        }

        private void AcceptStateFailed(IDataStruct resp)
        {
            var e = resp as ObjectValueBoolean;
            Log.i("AcceptStateFailed pid {0}, state {1}", mContext.PlayerID, e);

            // True sends the bot back to matchmaking, so the round state is cleared and a fresh
            // join is sent. False leaves the bot with nothing queued.
            if (e.value)
            {
                // returning to matchmake state
                Log.i("Returning to matchmaker state. pid {0}", mContext.PlayerID);

                this.ResetCurrentState();
                this.SendJoinBattle();
            }
            else
            {
                // somebody refuse or return to main menu, after pressing cancel
                Log.i("Returning to MainMenu state. pid {0}", mContext.PlayerID);
            }
        }

        private void CheckWaitingCallback(IDataStruct resp)
        {
            var e = resp as JoinBattleState;
            Log.i("CheckTeamCallback {0}, pid {1}", e.state, mContext.PlayerID);


            this.ProcessCurrentStateChange(e.state);
        }

        private void ProcessCurrentStateChange(JoinBattleState.State state)
        {
            mCurrentBattleState = state;

            // A new Random, seeded from the current tick count, is built on each call. It only
            // sets the AcceptTeam delay.
            var random = new System.Random((int)DateTime.UtcNow.Ticks);

            switch (mCurrentBattleState)
            {
                case JoinBattleState.State.WaitAcceptTeam:
                    {
                        Log.i("Send AcceptTeam pid {0}", mContext.PlayerID);

                        // The first WaitAcceptTeam report queues AcceptTeam after a random 0 to 5
                        // seconds (NextDouble 0.4 gives 2 s). Later reports in the same round only
                        // queue another CheckTeam after 3 seconds.
                        if (mWaitAcceptTeamSend)
                        {
                            mContext.TaskQueue.AddTask(new Cleint.Bot.CheckTeam(mContext), mLongDelay);
                        }
                        else
                        {
                            mContext.TaskQueue.AddTask(new AcceptTeam(mContext), DeltaTime.FromSeconds(5 * random.NextDouble()));
                        }

                        this.mWaitAcceptTeamSend = true;
                        break;
                    }
                case JoinBattleState.State.WaitAcceptHeroes:
                    {
                        Log.i("Send SetHero pid {0}", mContext.PlayerID);
                        // The hero is chosen once via ViewHero, whose completion callback queues
                        // the first CheckHero. Repeat reports only poll CheckHero again.
                        if (mWaitAcceptHeroesSend)
                        {
                            mContext.TaskQueue.AddTask(new CheckHero(mContext), mLongDelay);
                        }
                        else
                        {
                            mContext.TaskQueue.AddTask(new ViewHero(mContext,
                                delegate ()
                                {
                                    mContext.TaskQueue.AddTask(new CheckHero(mContext), mLongDelay);
                                }), DeltaTime.Zero);
                        }

                        this.mWaitAcceptHeroesSend = true;
                        break;
                    }
                case JoinBattleState.State.WaitStartBattle:
                    {
                        Log.i("Send CheckBattle pid {0}", mContext.PlayerID);

                        // This state has no once-only flag, so each report polls CheckBattle again
                        // after 3 seconds.
                        mContext.TaskQueue.AddTask(new CheckBattle(mContext), mLongDelay);
                        break;
                    }
                case JoinBattleState.State.ProcessBattle:
                    {
                        Log.i("ProcessBattle for {0}", mContext.PlayerID);
                        // Entering ProcessBattle queues GetBattleNode, whose ACCEPTBATTLEREQ
                        // result is routed to GetBattleNodeCallback.
                        mContext.TaskQueue.AddTask(new GetBattleNode(mContext), mLongDelay);
                        break;
                    }
            }
        }

        private void GetBattleNodeCallback(IDataStruct data)
        {
            Log.i("GetBattleNodeCallback for pid {0}", mContext.PlayerID);
            var response = data as AcceptBattleResponse;
            // Hands the accepted-battle data to the caller. This class queues nothing further
            // after this point.
            this.mCallback(response);
        }
    }
}
