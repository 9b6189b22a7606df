/*
 * Implements the server's debug cheat commands and turns client commands into trusted server
 * commands. Each cheat class pairs a nested Constructor with an Apply method. The Constructor
 * reads the tokens from index 2 onward and returns an instance, or null when the tokens are
 * unusable. Apply changes the world through ITrustedWorldController, and most cheats report back
 * to the sender with a CheatResponce blueprint carrying the command's SequenceId.
 * ServerSideCommands.GetTrustedCommand uses trusted commands as they are and wraps untrusted ones
 * by CommandType in CommandWrapper subclasses, whose Apply performs the move, ping, hero switch or
 * ability cast.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using DBG;
using Shared.Battle.Blueprints;
using static Shared.Battle.BattleTopology;
using IBinarySerializer = Shared.BinarySerializer.IBinarySerializer;
using IDataStruct = Shared.BinarySerializer.IDataStruct;

namespace Shared.Battle
{
	public partial class Trusted : Common
	{
        protected abstract partial class AbstractCheatCode
        {
            /// <summary>
            /// Shared success path: sends STATUS_OK to the player who issued the cheat, echoing the
            /// affected entity, the SequenceId and the original command line. Returns whether the
            /// blueprint was sent. Overrides call this only after their own work has succeeded, so
            /// the OK response always comes after the world change.
            /// </summary>
            public virtual bool Apply()
            {
                return mWorld.SendBluePrint(mData.SourcePlayerRole, CheatResponce.Construct(mAffectedEntityId, mData.SequenceId, CheatResponce.CHEAT_EXECUTION_STATUS.STATUS_OK, mData.CommandLine));
            }
        }

        /// <summary>
        /// Cheat with no target entity, which is why the base gets ID&lt;IEntity&gt;.Invalid. Every
        /// unit whose class matches Minion is handed to kill, without respawn.
        /// </summary>
        protected class CheatKillAllUnits : AbstractCheatCode
        {
            public const string Name = "killallunits";

            public class Constructor : AbstractCheatConstructor
            {
                /// <summary>
                /// Takes no arguments, so any extra tokens are ignored and construction never
                /// fails.
                /// </summary>
                public override AbstractCheatCode Construct(CheatCommand command, string[] cheatArgs, ITrustedWorldController world)
                {
                    return new CheatKillAllUnits(command, world);
                }
            }

            public CheatKillAllUnits(CheatCommand data, ITrustedWorldController world) : base(data, world, ID<IEntity>.Invalid) { }

            public override bool Apply()
            {
                try
                {
                    // Only units whose ClassType matches UnitClassType.Minion are selected, so
                    // heroes and other unit classes are left alone.
                    var unitEnumerator = mWorld.Selector.SelectUnits(unit => unit.ClassType.Matches(UnitClassType.Minion)).GetEnumerator();
                    kill(unitEnumerator, false);
                    return base.Apply();
                }
                catch (Exception e)
                {
                    // Any exception from selection or killing ends here, and no OK response is
                    // sent because base.Apply was never reached.
                    Log.e("Error during process cheat command {0}, exception {1}", mData.CommandLine, e.Message);
                    // The failure response carries ID<IEntity>.Invalid rather than an entity id,
                    // then the method returns false.
                    mWorld.SendBluePrint(mData.SourcePlayerRole, CheatResponce.Construct(ID<IEntity>.Invalid, mData.SequenceId, CheatResponce.CHEAT_EXECUTION_STATUS.STATUS_FAILED, mData.CommandLine));
                }
                return false;
            }
        }

        /// <summary>
        /// Kills one unit chosen by id, or the sender's current hero when the argument is "self".
        /// Only the "self" form asks kill to respawn the unit.
        /// </summary>
        protected class CheatKillEntity : AbstractCheatCode
        {

            public const string Name = "killentity";
            public class Constructor : AbstractCheatConstructor
            {

                /// <summary>
                /// Needs at least three tokens. The target token at index 2 is either "self"
                /// (surrounding spaces allowed) or an integer entity id. Anything else is logged
                /// and gives null.
                /// </summary>
                public override AbstractCheatCode Construct(CheatCommand command, string[] cheatArgs, ITrustedWorldController world)
                {
                    if (cheatArgs.Length < 3)
                    {
                        return null;
                    }
                    // "self" resolves to the hero the sending role currently controls. This path
                    // also sets respawn to true, unlike the numeric path.
                    if (cheatArgs[2].Trim() == "self")
                    {
                        var clientdb = world.ClientDB;
                        // A null hero set means the role has no controlled heroes, so no cheat is
                        // built.
                        var controlledHeroSet = clientdb.GetPlayerRoleControlledHeroSet(command.SourcePlayerRole);
                        if (controlledHeroSet == null)
                        {
                            Log.e("Failed to get ControlledHeroSet for playerRole {0}", command.SourcePlayerRole, command.CommandLine);
                            return null;
                        }
                        return new CheatKillEntity(command, world, controlledHeroSet.CurrentHero.Id, true);
                    }

                    int intArgument;
                    // A numeric token such as 42 becomes ID<IEntity>.DeserializeFrom(42). Whether
                    // a unit with that id exists is not checked here; Apply's selector simply
                    // matches nothing if none does.
                    if (int.TryParse(cheatArgs[2], out intArgument))
                    {
                        var entityId = ID<IEntity>.DeserializeFrom(intArgument);
                        return new CheatKillEntity(command, world, entityId);
                    }

                    Log.e("Invalid cheat command args {0}", cheatArgs[2]);
                    return null;
                }
            }

            /// <summary>
            /// Passed to kill as its second argument. It is true only for the "self" target,
            /// because the numeric path relies on the constructor's default of false.
            /// </summary>
            private bool respawn;

            public CheatKillEntity(CheatCommand data, ITrustedWorldController world, ID<IEntity> entityForKill, bool respawn = false) : base(data, world, entityForKill)
            {
                this.respawn = respawn;
            }

            public override bool Apply()
            {
                try
                {
                    // Matches by exact Id. No existence check happens before kill, so success
                    // depends on kill and base.Apply rather than on a unit having been found.
                    var unitEnumerator = mWorld.Selector.SelectUnits(unit => unit.Id == mAffectedEntityId).GetEnumerator();
                    kill(unitEnumerator, respawn);
                    return base.Apply();
                }
                catch (Exception e)
                {
                    Log.e("Error during process cheat command {0}, exception {1}", mData.CommandLine, e.Message);
                    mWorld.SendBluePrint(mData.SourcePlayerRole,
                        CheatResponce.Construct(ID<IEntity>.Invalid, mData.SequenceId, CheatResponce.CHEAT_EXECUTION_STATUS.STATUS_FAILED, mData.CommandLine));
                }
                return false;
            }
        }

        /// <summary>
        /// Makes a dead unit revive at the end of the current tick. It takes the same "self" or
        /// numeric-id target forms as killentity.
        /// </summary>
        protected class CheatRespawn : AbstractCheatCode
        {
            public const string Name = "respawn";
            public class Constructor : AbstractCheatConstructor
            {

                /// <summary>
                /// Argument parsing mirrors CheatKillEntity, except that the failure log prints the
                /// whole command line instead of the bad token.
                /// </summary>
                public override AbstractCheatCode Construct(CheatCommand command, string[] cheatArgs, ITrustedWorldController world)
                {
                    if (cheatArgs.Length < 3)
                    {
                        return null;
                    }
                    if (cheatArgs[2].Trim() == "self")
                    {
                        var clientdb = world.ClientDB;
                        var controlledHeroSet = clientdb.GetPlayerRoleControlledHeroSet(command.SourcePlayerRole);
                        if (controlledHeroSet == null)
                        {
                            Log.e("Failed to get ControlledHeroSet for playerRole {0}", command.SourcePlayerRole, command.CommandLine);
                            return null;
                        }
                        return new CheatRespawn(command, world, controlledHeroSet.CurrentHero.Id);
                    }

                    int intArgument;
                    if (int.TryParse(cheatArgs[2], out intArgument))
                    {
                        var entityId = ID<IEntity>.DeserializeFrom(intArgument);
                        return new CheatRespawn(command, world, entityId);
                    }

                    Log.e("Invalid cheat command args {0}", command.CommandLine);
                    return null;
                }
            }

            public CheatRespawn(CheatCommand data, ITrustedWorldController world, ID<IEntity> affectedEntityId) : base(data, world, affectedEntityId) { }

            /// <summary>
            /// Returns true in every path, including exceptions. Only a dead unit that was found
            /// gets an OK response; a missing or living unit gets no response at all.
            /// </summary>
            public override bool Apply()
            {
                try
                {
                    var unit = mWorld.FindUnit(mAffectedEntityId);
                    // The revive time is moved only for units that exist and are dead; respawning
                    // a living unit would make no sense.
                    if (unit != null && !unit.IsAlive)
                    {
                        // The spawner's revive time and the RespawnTimes record are both set to
                        // TickEnd, so the two stay in agreement about when the unit returns.
                        unit.Spawner.UpdateReviveTime(unit, mWorld.TickEnd);
                        mWorld.RespawnTimes.OnUnitWillRespawn(mAffectedEntityId, mWorld.TickEnd);
                        return base.Apply();
                    }
                    else
                    {
                        return true;
                    }
                }
                catch (Exception e)
                {
                    // Unlike the other cheats, an exception here is only logged: no STATUS_FAILED
                    // response is sent and true is still returned.
                    Log.e("Error during process cheat command {0}, exception {1}", mData.CommandLine, e.Message);                    
                }

                return true;
            }
        }

        /// <summary>
        /// Ends the battle by killing one team's base unit. The Constructor finds which unit to
        /// target.
        /// </summary>
        protected class CheatForceWinn : AbstractCheatCode
        {
            public const string Name = "finishbattle";
            public class Constructor : AbstractCheatConstructor
            {

                public override AbstractCheatCode Construct(CheatCommand command, string[] cheatArgs, ITrustedWorldController world)
                {
                    // Only "self" and "enemy" set a team: "self" wins (the other team's base is
                    // taken), "enemy" wins for the other team (the caller's own base is taken), and
                    // any other argument leaves the team at 0.
                    if (cheatArgs.Length < 3)
                    {
                        return null;
                    }
                    // Stays 0 for any argument other than "self" or "enemy", so the search below
                    // then looks for a base on team id 0.
                    var teamForLoose = 0;
                    if (cheatArgs[2].Trim() == "self")
                    {
                        // Example: if the sender's TeamId is ETeamId.Left, the Right team's base
                        // is targeted, and the other way round.
                        teamForLoose = command.SourcePlayerRole.TeamId == (int)ETeamId.Left ? (int)ETeamId.Right : (int)ETeamId.Left;
                    }

                    if (cheatArgs[2].Trim() == "enemy")
                    {
                        teamForLoose = command.SourcePlayerRole.TeamId;
                    }

                    // Linear scan in repository order. The first unit on the losing team whose Tag
                    // contains the substring "Base" is chosen, so a tag like "LeftBaseTower" would
                    // also match.
                    var units = world.UnitRepository.All;
                    var unitsCount = units.Count;
                    for (var i = 0; i < unitsCount; i++)
                    {
                        var unit = units[i];
                        if (unit.Role.TeamId == teamForLoose && unit.Tag.Contains("Base"))
                        {
                            return new CheatForceWinn(command, world, unit.UnitId);
                        }
                    }

                    // Reached when no matching base exists for the chosen team; the cheat is then
                    // rejected.
                    Log.e("Invalid cheat command args {0}", command.CommandLine);
                    return null;
                }
            }

            public CheatForceWinn(CheatCommand data, ITrustedWorldController world, ID<IEntity> affectedEntityId) : base(data, world, affectedEntityId) { }

            public override bool Apply()
            {
                try
                {
                    var unitEnumerator = mWorld.Selector.SelectUnits(unit => unit.Id == mAffectedEntityId).GetEnumerator();
                    // The losing team's base is killed with the respawn flag set to true.
                    kill(unitEnumerator, true);
                    return base.Apply();
                }
                catch (Exception e)
                {
                    Log.e("Error during process cheat command {0}, exception {1}", mData.CommandLine, e.Message);
                    mWorld.SendBluePrint(mData.SourcePlayerRole,
                        CheatResponce.Construct(ID<IEntity>.Invalid, mData.SequenceId, CheatResponce.CHEAT_EXECUTION_STATUS.STATUS_FAILED, mData.CommandLine));
                }
                return false;
            }
        }

        /// <summary>
        /// Sets a team's experience as a percentage of the mission's maximum team experience.
        /// </summary>
        protected class CheatTeamProgress : AbstractCheatCode
	    {
            public const string Name = "progress";
            public class Constructor : AbstractCheatConstructor
            {
                /// <summary>
                /// Needs four tokens. GetTeamId picks the team, and a negative result means
                /// rejection; the fourth token must be a non-negative integer percentage.
                /// </summary>
                public override AbstractCheatCode Construct(CheatCommand command, string[] cheatArgs, ITrustedWorldController world)
                {
                    if (cheatArgs.Length < 4)
                    {
                        return null;
                    }
                    var teamId = GetTeamId(command, cheatArgs, world);
                    if (teamId < 0)
                    {
                        return null;
                    }

                    int newProgress;
                    if (int.TryParse(cheatArgs[3], out newProgress) && newProgress >= 0)
                    {
                        return new CheatTeamProgress(command, world, teamId, newProgress);
                    }
                    return null;
                }
            }

            /// <summary>
            /// The -1 defaults are always overwritten by the constructor, which takes its values
            /// from the validated Constructor input.
            /// </summary>
            private int mTeamId = -1;
            private int mNewProgress = -1;

	        public CheatTeamProgress(CheatCommand data, ITrustedWorldController world, int teamId, int newProgress) : base(data, world, ID<IEntity>.Invalid)
	        {
	            mTeamId = teamId;
	            mNewProgress = newProgress;
	        }

	        /// <summary>
	        /// A missing team summary gives STATUS_FAILED and false; otherwise the experience is
	        /// overwritten and OK is sent.
	        /// </summary>
	        public override bool Apply()
	        {
		        var summaryTeam = mWorld.StatSummary.GetSummaryTeam(mTeamId);
				if (summaryTeam != null)
				{
		            var maxExp = mWorld.MissionConstants.TeamProgress.MaximumTeamExperience;
		            // The percentage is scaled and then capped at the maximum. Example: with a
		            // maximum of 5000, an argument of 30 gives 1500, and 150 gives 7500, which is
		            // capped to 5000. The result is truncated to int.
		            summaryTeam.Experience = (int)Math.Min(maxExp, mNewProgress * maxExp / 100.0);
				    return base.Apply();
				}
				mWorld.SendBluePrint(mData.SourcePlayerRole, CheatResponce.Construct(ID<IEntity>.Invalid, mData.SequenceId, CheatResponce.CHEAT_EXECUTION_STATUS.STATUS_FAILED, mData.CommandLine));
				return false;
	        }
	    }

        /// <summary>
        /// Forces the creep level of every regular spawner belonging to one team.
        /// </summary>
        protected class CheatCreepLevel : AbstractCheatCode
        {
            public const string Name = "creeplevel";
            public class Constructor : AbstractCheatConstructor
            {
                /// <summary>
                /// Same argument shape as CheatTeamProgress: a team token chosen by GetTeamId, then
                /// a non-negative integer level in the fourth token.
                /// </summary>
                public override AbstractCheatCode Construct(CheatCommand command, string[] cheatArgs, ITrustedWorldController world)
                {
                    if (cheatArgs.Length < 4)
                    {
                        return null;
                    }
                    var teamId = GetTeamId(command, cheatArgs, world);
                    if (teamId < 0)
                    {
                        return null;
                    }

                    int newLevel;
                    if (int.TryParse(cheatArgs[3], out newLevel) && newLevel >= 0)
                    {
                        return new CheatCreepLevel(command, world, teamId, newLevel);
                    }
                    return null;
                }
            }

            private int mTeamId = -1;
            private int mNewLevel = -1;

            public CheatCreepLevel(CheatCommand data, ITrustedWorldController world, int teamId, int newLevel) : base(data, world, ID<IEntity>.Invalid)
            {
                mTeamId = teamId;
                mNewLevel = newLevel;
            }

            /// <summary>
            /// Success means no matching spawner reported failure. If no spawner belongs to the
            /// team, the flag stays true and OK is still sent.
            /// </summary>
            public override bool Apply()
            {
                bool creepIsLevelUp = true;
                foreach (var regularSpawner in mWorld.Spawners<RegularSpawner>())
                {
                    // All matching spawners are updated even after one fails; a negative return
                    // from ForceSetLevet only clears the success flag.
                    if (regularSpawner.TeamId == mTeamId)
                    {
                        //change spawned creeps level
                        if (regularSpawner.ForceSetLevet(mNewLevel) < 0)
                        {
                            creepIsLevelUp = false;
                        }
                    }
                }
                if (creepIsLevelUp)
                {
                    return base.Apply();
                }

                // On failure this returns the result of sending the blueprint, not a fixed false,
                // which differs from the other cheats.
                return mWorld.SendBluePrint(mData.SourcePlayerRole, CheatResponce.Construct(ID<IEntity>.Invalid, mData.SequenceId, CheatResponce.CHEAT_EXECUTION_STATUS.STATUS_FAILED, mData.CommandLine));
            }
        }

        /// <summary>
        /// Registers the sender as a listener through SubscribeListener and reports success or
        /// failure to them.
        /// </summary>
        protected class CheatSubscribe : AbstractCheatCode
        {
            public const string Name = "subscribe";
            public class Constructor : AbstractCheatConstructor
            {

                public override AbstractCheatCode Construct(CheatCommand command, string[] cheatArgs, ITrustedWorldController world)
                {
                    return new CheatSubscribe(command, world);
                }
            }

            public CheatSubscribe(CheatCommand data, ITrustedWorldController world) : base(data, world, ID<IEntity>.Invalid) { }

            /// <summary>
            /// On failure the method returns whether the STATUS_FAILED blueprint was sent, so a
            /// true result does not by itself mean the subscription worked.
            /// </summary>
            public override bool Apply()
            {
                var isSubscribed = mWorld.SubscribeListener(mData.SourcePlayerRole);
                if (isSubscribed)
                {
                    return base.Apply();
                }

                return mWorld.SendBluePrint(mData.SourcePlayerRole, CheatResponce.Construct(ID<IEntity>.Invalid, mData.SequenceId, CheatResponce.CHEAT_EXECUTION_STATUS.STATUS_FAILED, mData.CommandLine));
            }
        }

        protected class CheatUnsubscribe : AbstractCheatCode
        {
            public const string Name = "unsubscribe";
            public class Constructor : AbstractCheatConstructor
            {

                public override AbstractCheatCode Construct(CheatCommand command, string[] cheatArgs, ITrustedWorldController world)
                {
                    return new CheatUnsubscribe(command, world);
                }
            }

            public CheatUnsubscribe(CheatCommand data, ITrustedWorldController world) : base(data, world, ID<IEntity>.Invalid) { }

            /// <summary>
            /// Returns UnsubscribeListener's result directly; no CheatResponce is sent from here.
            /// </summary>
            public override bool Apply()
            {
                return mWorld.UnsubscribeListener(mData.SourcePlayerRole);
            }
        }

        protected class CheatResetDpsCounter : AbstractCheatCode
        {
            public const string Name = "resetdps";
            public class Constructor : AbstractCheatConstructor
            {
                public override AbstractCheatCode Construct(CheatCommand command, string[] cheatArgs, ITrustedWorldController world)
                {
                    return new CheatResetDpsCounter(command, world);
                }
            }

            public CheatResetDpsCounter(CheatCommand data, ITrustedWorldController world) : base(data, world, ID<IEntity>.Invalid) { }

            /// <summary>
            /// Passes the sender's role to ResetDpsCounter and returns its result, without sending
            /// a response blueprint.
            /// </summary>
            public override bool Apply()
            {
                return mWorld.ResetDpsCounter(mData.SourcePlayerRole);
            }
        }

        /// <summary>
        /// Pauses or resumes strategies world-wide through PauseStrategies.
        /// </summary>
        protected class CheatPauseStrategies : AbstractCheatCode
        {
            public const string Name = "stopstrategies";
            public class Constructor : AbstractCheatConstructor
            {
                public override AbstractCheatCode Construct(CheatCommand command, string[] cheatArgs, ITrustedWorldController world)
                {
                    bool pause;
                    // Exactly three tokens are required, and the third must parse with
                    // bool.TryParse, which accepts "true" or "false" in any letter case.
                    if (cheatArgs.Length == 3 && bool.TryParse(cheatArgs[2], out pause))
                    {
                        return new CheatPauseStrategies(command, world, pause);
                    }
                    return null;
                }
            }

            bool mIsPause = false;
            public CheatPauseStrategies(CheatCommand data, ITrustedWorldController world, bool pause) : base(data, world, ID<IEntity>.Invalid)
            {
                mIsPause = pause;
            }

            /// <summary>
            /// Always returns true and sends no CheatResponce.
            /// </summary>
            public override bool Apply()
            {
                mWorld.PauseStrategies(mIsPause);
                return true;
            }
        }

        /// <summary>
        /// Pauses or resumes AI strategies, either for every hero or for one unit given by id.
        /// </summary>
        protected class CheatStopAi : AbstractCheatCode
        {
            public const string Name = "stopai";
            public class Constructor : AbstractCheatConstructor
            {
                public override AbstractCheatCode Construct(CheatCommand command, string[] cheatArgs, ITrustedWorldController world)
                {
                    // Three tokens mean every hero, so the target is Invalid. Four tokens add a
                    // numeric unit id. Any other count, or a token that fails to parse, gives
                    // null.
                    if (cheatArgs.Length == 3)
                    {
                        bool stop;
                        if (bool.TryParse(cheatArgs[2], out stop))
                        {
                            return new CheatStopAi(command, world, stop, ID<IEntity>.Invalid);
                        }
                    }
                    else
                    {
                        bool stop;
                        int unitId;
                        if (cheatArgs.Length == 4 && bool.TryParse(cheatArgs[2], out stop) && int.TryParse(cheatArgs[3], out unitId))
                        {
                            return new CheatStopAi(command, world, stop, ID<IEntity>.DeserializeFrom(unitId));
                        }
                    }
                    return null;
                }
            }

            bool mIsStopped = false;
            public CheatStopAi(CheatCommand data, ITrustedWorldController world, bool stop, ID<IEntity> target) : base(data, world, target)
            {
                mIsStopped = stop;
            }

            /// <summary>
            /// Always returns true without a response blueprint, even when the single target is not
            /// found.
            /// </summary>
            public override bool Apply()
            {
                if (mAffectedEntityId.IsValid) //there is single target
                {
                    // A single target is paused whatever its class, while the broadcast branch
                    // below touches heroes only.
                    var target = mWorld.FindUnit(mAffectedEntityId);
                    if (target != null)
                    {
                        target.TrustedStrategy.Paused = mIsStopped;
                    }
                }
                else
                {
                    var units = mWorld.UnitRepository.All;
                    var unitsCount = units.Count;
                    for (var i = 0; i < unitsCount; i++)
                    {
                        // Only units matching UnitClassType.Hero are changed; minions and other
                        // units keep their current Paused state.
                        if (units[i].ClassType.Matches(UnitClassType.Hero))
                            units[i].TrustedStrategy.Paused = mIsStopped;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Finishes the battle at once, with the given team as winner.
        /// </summary>
        protected class CheatWin : AbstractCheatCode
        {
            public const string Name = "win";
            public class Constructor : AbstractCheatConstructor
            {
                public override AbstractCheatCode Construct(CheatCommand command, string[] cheatArgs, ITrustedWorldController world)
                {
                    // Accepts two or three tokens. Without a third token the sender's own team
                    // wins.
                    if (cheatArgs.Length == 2 || cheatArgs.Length == 3)
                    {
                        int winTeam = command.SourcePlayerRole.TeamId;

                        // int.TryParse sets its output to 0 when parsing fails, so a non-numeric
                        // third token makes team 0 the winner, not the sender's team.
                        if (cheatArgs.Length == 3)
                            int.TryParse(cheatArgs[2], out winTeam);

                        return new CheatWin(command, world, winTeam);
                    }

                    return null;
                }
            }

            int mTeamId;
            public CheatWin(CheatCommand data, ITrustedWorldController world, int teamId) : base(data, world, ID<IEntity>.Invalid)
            {
                mTeamId = teamId;
            }

            /// <summary>
            /// Passes the team straight to FinishBattle and always returns true, with no
            /// CheatResponce.
            /// </summary>
            public override bool Apply()
            {
                mWorld.FinishBattle(mTeamId);
                return true;
            }
        }

        protected static partial class ServerSideCommands
        {
            /// <summary>
            /// A null or invalid command gives null. A trusted command is used as it is, by
            /// casting. Otherwise the command's core is wrapped according to CommandType, and any
            /// type not listed leaves the result null. The assertion expects a valid result in
            /// every case, so those null results are meant to be caught by it.
            /// </summary>
            public static ITrustedCommand GetTrustedCommand(IServerWorld world, ICommand command)
            {
                ITrustedCommand result = null;
                if (command?.IsValid == true)
                {
                    if (command.IsTrusted)
                    {
                        // If a command claims to be trusted but does not implement
                        // ITrustedCommand, the cast gives null and the assertion below fails.
                        result = command as ITrustedCommand;
                    }
                    else
                    {
                        switch (command.Type)
                        {
                            case Command.CommandType.Move:
                                result = new MoveTo(command.GetCore<MoveToCommand>());
                                break;

                            case Command.CommandType.ActiveHero:
                                result = new SetActiveHero(command.GetCore<SetActiveHeroCommand>());
                                break;

                            case Command.CommandType.Cast:
                                // Client-issued casts are built with canCastNonPublicSlot set to
                                // false.
                                result = new TryCastAbility(command.GetCore<TryCastAbilityCommand>(),
                                    false);
                                break;

                            case Command.CommandType.CancelAbility:
                                // Passes false as the second argument, just as the cast case does.
                                result = new TryCancelAbility(command.GetCore<TryCancelAbilityCommand>(),
                                    false);
                                break;

                            case Command.CommandType.CheatCommand:
                                result = new TryExecuteCheat(command.GetCore<CheatCommand>());
                                break;

                            case Command.CommandType.UpdateAggroData:
                                result = new UpdateAggroData(command.GetCore<UpdateAggroDataCommand>());
                                break;

                            case Command.CommandType.Ping:
                                result = new Ping(command.GetCore<PingCommand>());
                                break;
                        }
                    }
                }
                
                Diagnostics.Assert(result?.IsValid == true);
                return result;
            }

            /// <summary>
            /// Adapts a plain Command data object to ICommand and ITrustedCommand by forwarding to
            /// Data, the boxed model. Subclasses supply only Apply.
            /// </summary>
            public abstract class CommandWrapper<T> : Protocol.ModelBox<T>, IDataStruct, ICommand, ITrustedCommand
                where T : Command, new()
            {
                /// <summary>
                /// A wrapper with no data, or with invalid data, is invalid. GetTrustedCommand's
                /// assertion relies on this check.
                /// </summary>
                public bool IsValid => Data != null && Data.IsValid;
                /// <summary>
                /// Always true, so a wrapper fed back into GetTrustedCommand is cast and used as it
                /// is, never wrapped twice.
                /// </summary>
                public bool IsTrusted => true;

                /// <summary>
                /// Parameterless form starts with a fresh T, so Data is never null when built this
                /// way.
                /// </summary>
                public CommandWrapper()
                    : base(new T())
                {
                }

                public CommandWrapper(T cmd)
                    : base(cmd)
                {
                }

                /// <summary>
                /// These accessors fall back to Invalid or Empty values when Data is null, instead
                /// of throwing.
                /// </summary>
                public Command.CommandType Type => Data?.Type ?? Command.CommandType.Invalid;
                public ID<IEntity> Target => Data?.Target ?? ID<IEntity>.Invalid;
                public TimeSpan Period => Data?.Period ?? TimeSpan.Empty;


                /// <summary>
                /// Returns Data only if it is of the requested type; any other type gives null
                /// through the as-cast.
                /// </summary>
                public TCommand GetCore<TCommand>()
                    where TCommand : class, ICommand
                {
                    return Data as TCommand;
                }

                public void Init(ICommandRoot root)
                {
                    Data?.Init(root);
                }

                public void ShiftTime(DeltaTime dTime)
                {
                    Data?.ShiftTime(dTime);
                }

                /// <summary>
                /// Unlike the accessors above, this dereferences Data with no null fallback.
                /// </summary>
                public bool Serialize(IBinarySerializer dst)
                {
                    return Data.Serialize(dst);
                }

                public abstract bool Apply(ITrustedWorldController world);
            }

            /// <summary>
            /// Moves the targeted unit by the command's Period and Delta, but only if the unit can
            /// move by itself.
            /// </summary>
            public class MoveTo : CommandWrapper<MoveToCommand>
            {
                public MoveTo()
                {
                }

                public MoveTo(MoveToCommand src)
                    : base(src)
                {
                }

                /// <summary>
                /// False when the unit is missing or cannot self-move; otherwise the result of
                /// unit.Move.
                /// </summary>
                public override bool Apply(ITrustedWorldController world)
                {
                    var unit = world.FindUnit(Data.Target);
                    if (unit != null && unit.UnitParams.CanSelfMove)
                    {
                        return unit.Move(Data.Period, Data.Delta);
                    }
                    return false;
                }
            }

            /// <summary>
            /// Sends ping markers to every player on the pinging unit's team. Apply returns false
            /// in every path.
            /// </summary>
            public class Ping : CommandWrapper<PingCommand>
            {
                public Ping()
                {
                }

                public Ping(PingCommand src)
                    : base(src)
                {
                }

                /// <summary>
                /// A PingNotification.Roshan ping points at a location: the live unit tagged
                /// "Monster_Roshan", or else its spawn point. Any other notification sends a
                /// PlayerPing for Data.Target. Nothing is sent if the pinging unit is not found.
                /// </summary>
                public override bool Apply(ITrustedWorldController world)
                {
                    var unitPinging = world.FindUnit(Data.Target);

                    if (Data.Notification == PingNotification.Roshan && unitPinging != null)
                    {
                        IUnitImpl unitToPing = null;
                        var units = world.UnitRepository.All;
                        var unitsCount = units.Count;
                        // Takes the first unit whose Tag equals "Monster_Roshan" exactly; later
                        // matches are ignored.
                        for (var i = 0; i < unitsCount; i++)
                        {
                            if (units[i].Tag == "Monster_Roshan")
                            {
                                unitToPing = units[i];   
                                break;
                            }
                        }

                        // A live unit's current position is sent. A missing or dead one falls
                        // through to the spawner lookup below.
                        if (unitToPing != null && unitToPing.IsAlive)
                        {
                            foreach (var playerWithUnitPinging in world.Topology.EnumerateTeam(unitPinging.Role.TeamId))
                            {
                                world.SendBluePrint(
                                    playerWithUnitPinging,
                                    PositionPing.Construct(
                                        unitToPing.Position,
                                        Data.Notification));
                            }
                        }
                        else
                        {
                            // Searches every UnitSpawner's spawn entries for a preset with the
                            // same tag. The first match is sent to the team, and the method
                            // returns at once, so at most one spawn position is pinged.
                            foreach (var spawner in world.Spawners<UnitSpawner>())
                            {
                                for (int i = 0; i < spawner.Data.SpawnData.Count; i++)
                                {
                                    if (spawner.Data.SpawnData[i].UnitPreset.Tag == "Monster_Roshan")
                                    {
                                        // The spawn point is the spawner's position plus the
                                        // preset's PositionOffset.
                                        var spawnPosition = spawner.Data.Position + spawner.Data.SpawnData[i].UnitPreset.PositionOffset;
                                        foreach (var playerWithUnitPinging in world.Topology.EnumerateTeam(unitPinging.Role.TeamId))
                                        {
                                            world.SendBluePrint(
                                                playerWithUnitPinging,
                                                PositionPing.Construct(
                                                    spawnPosition,
                                                    Data.Notification));
                                        }

                                        return false;
                                    }
                                }
                            }
                        }


                    }
                    else if (unitPinging != null)
                    {
                        // Non-Roshan pings reference the target entity by id, not by position.
                        foreach (var playerWithUnitPinging in world.Topology.EnumerateTeam(unitPinging.Role.TeamId))
                        {
                            world.SendBluePrint(
                                playerWithUnitPinging,
                                PlayerPing.Construct(
                                    Data.Target,
                                    Data.Notification));

                        }
                    }
                    

                    return false;
                }
            }

            /// <summary>
            /// Switches which hero slot the sending role controls.
            /// </summary>
            public class SetActiveHero : CommandWrapper<SetActiveHeroCommand>
            {
                public SetActiveHero()
                {
                }

                public SetActiveHero(SetActiveHeroCommand src)
                    : base(src)
                {
                }

                /// <summary>
                /// An invalid role is logged and rejected. Otherwise the slot switch is delegated
                /// to PlayerActivateControl, and its result is returned.
                /// </summary>
                public override bool Apply(ITrustedWorldController world)
                {
                    if (Data.SourcePlayerRole != PlayerRole.InvalidRole)
                    {
                        return world.PlayerActivateControl(Data.SourcePlayerRole, Data.SlotID);
                    }
                    Log.e("SetActiveHero contain invalid PlayerRole");
                    return false;
                }
            }

            public partial class TryCastAbility
                : CommandWrapper<TryCastAbilityCommand>
                    , IDynamicData
                    , IUnitProvider
                    , IAbilityDData
                    , IFatAlgorithmContextProvider
            {
                /// <summary>
                /// Stays -1 until Init finds a slot, so a cast with no resolved slot keeps the
                /// ability id -1.
                /// </summary>
                private int mAbilityId = -1;

                private IUnitImpl mCaster = null;
                private IAbilitySlotInfo mSlotInfo = null;
                private PrimalTarget mPrimalTarget;
                private FatAlgorithmContext mRootContext;

                /// <summary>
                /// The command itself serves as the caster provider, giving access to mCaster
                /// through the IUnitProvider members below.
                /// </summary>
                IUnitProvider IAbilityDData.Caster
                {
                    get { return this; }
                }

                IPrimalTargetDData IAbilityDData.PrimalTarget
                {
                    get { return mPrimalTarget; }
                }

                FatAlgorithmContext IFatAlgorithmContextProvider.DDataContext
                {
                    get { return mRootContext; }
                }

                /// <summary>
                /// Dereferences mCaster, so it needs Init to have found a caster first.
                /// </summary>
                ID<IEntity> IUnitProvider.UnitId
                {
                    get { return mCaster.Id; }
                }

                IUnitImpl IUnitProvider.Unit
                {
                    get { return mCaster; }
                }

                /// <summary>
                /// Set only by the two-argument constructor; client-built casts pass false.
                /// </summary>
                private readonly bool mCanCastNonPublicSlot;

                public TryCastAbility()
                {
                }

                public TryCastAbility(TryCastAbilityCommand src, bool canCastNonPublicSlot)
                    : base(src)
                {
                    mCanCastNonPublicSlot = canCastNonPublicSlot;
                }

                /// <summary>
                /// Resolves the caster and slot. Fails when the caster is missing or its ability
                /// use is locked, or when a requested AbilityId disagrees with the slot's. Example:
                /// request 7 with the slot holding 9 gives false. A request of -1 skips the check,
                /// so even a missing slot passes, with mAbilityId left at -1.
                /// </summary>
                private bool Init(IServerWorld world)
                {
                    mCaster = world.FindUnit(Data.Caster);
                    if (mCaster == null)
                    {
                        return false;
                    }

                    if (mCaster.TrustedUnitAbility.IsLocked)
                    {
                        return false;
                    }

                    mSlotInfo = mCaster.AbilitySet.GetSlotInfo(Data.SlotType, Data.SlotTypeId);
                    if (mSlotInfo != null)
                    {
                        mAbilityId = mSlotInfo.AbilityId;
                    }

                    if (Data.AbilityId >= 0 && mAbilityId != Data.AbilityId)
                    {
                        return false;
                    }

                    return true;
                }

                /// <summary>
                /// The cast itself happens in ApplyInternal. Afterwards the result is reported as a
                /// TryCastResult only for heroes casting from an Active or SummonersPower slot, and
                /// only when the caster is its role's current hero.
                /// </summary>
                public override bool Apply(ITrustedWorldController world)
                {
                    bool succeed = ApplyInternal(world);

                    if (mCaster != null)
                    {
                        if (mCaster.ClassType.Matches(UnitClassType.Hero))
                        {
                            if (Data.SlotType == AbilitySlotType.Active || Data.SlotType == AbilitySlotType.SummonersPower)
                            {
                                var availableHeroes = world.ClientDB.GetPlayerRoleControlledHeroSet(mCaster.Role);

                                // A role with no controlled hero set gives null here, which never
                                // equals mCaster, so no result is sent. The same holds when
                                // another hero is current.
                                if ((availableHeroes?.CurrentHero) == mCaster)
                                    world.SendBluePrint(mCaster.Role,
                                        TryCastResult.Construct(Data.AbilityTarget, Data.SlotType, Data.SlotTypeId, Data.Period.Start, succeed));
                            }
                        }
                    }

                    // Returns the cast result whether or not a TryCastResult blueprint was sent.
                    return succeed;
                }
            }
        }

    }
}
