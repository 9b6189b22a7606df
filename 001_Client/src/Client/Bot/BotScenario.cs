/*
 * Runs one test cycle for many bots. process() starts the bots with a short wait between each;
 * every bot creates a guest account over HTTP, logs in, then schedules a meta disconnect, delayed
 * meta commands and an optional battle join. service(), called every fixed step, pumps meta
 * networks, battle networks, running battle AI boxes and the timed task list. Tasks from AddTask
 * wait in a staging list until the end of service, so a task added mid-tick starts counting on the
 * next tick. Disconnect, battle-end and HTTP-error callbacks prune the tracking lists and may set
 * IsFinished.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Network;

using Shared;
using Shared.Battle;
using static Shared.Battle.Common;
using Shared.Protocol;
using static Shared.Meta.Purchases;

using Time = Shared.Time;


namespace Client.Bot
{
	internal class BotScenario : IBotTaskQueue, IContextVariables
	{
		/// <summary>
		/// Pairs a command with a countdown; a zero offset means it runs on the first check.
		/// </summary>
		private class BaseBotMetaCommandTimered
		{
			private DeltaTime mOffset;

			private BaseBotMetaCommand mCommand;

			public BaseBotMetaCommandTimered(BaseBotMetaCommand cmd, DeltaTime offset)
			{
				this.mCommand = cmd;
				this.mOffset = offset;
			}

			/// <summary>
			/// Each call subtracts the tick and the task fires once the remainder reaches zero or
			/// below; a 1 s offset with 0.02 s ticks fires on about the 50th call.
			/// </summary>
			public bool CanProcess(DeltaTime dtm)
			{
				if (this.mOffset == DeltaTime.Zero)
					return true;
				this.mOffset -= dtm;
				return this.mOffset <= DeltaTime.Zero;
			}

			public void Process()
			{
				if (this.mCommand.CanProcess())
					this.mCommand.ProcessCommand();
			}
		}

		private List<MetaNetwork> mMetaService = new List<MetaNetwork>();

		private List<Client.Battle.BattleNest> mBattleService = new List<Client.Battle.BattleNest>();

		private List<BotBattleBlackBox> mBattles = new List<BotBattleBlackBox>();

		/// <summary>
		/// Holds CreateGuest and Login requests until their callbacks remove them.
		/// </summary>
		private List<object> mHttpTests = new List<object>();

		private LinkedList<BaseBotMetaCommandTimered> mBotTasks = new LinkedList<BaseBotMetaCommandTimered>();

		private List<BaseBotMetaCommandTimered> mTaskForRemove = new List<BaseBotMetaCommandTimered>(1024);

		private List<BaseBotMetaCommandTimered> mTaskForAdd = new List<BaseBotMetaCommandTimered>(1024);

		private Shared.Battle.MapData mMapData;

		private Shared.Battle.Common.Descriptions mDescriptions;

		/// <summary>
		/// Backing store for IContextVariables; GetVar returns null for unknown keys.
		/// </summary>
		private Dictionary<string, object> mVariables = new Dictionary<string, object>();

		private PlayerContextTestClass mPlayerContextTest;

		private int mTaskNum;

		private bool mFinished;

		private IStartupData mStartupData;

		public bool IsFinished {
			get{ return mFinished; }
		}

		public BotScenario(int taskNum, Shared.Battle.Common.Descriptions desc, IStartupData startupData)
		{
			Log.i("Started with {0} tasks num", taskNum);

			mDescriptions = desc;
			mStartupData = startupData;

			mTaskNum = taskNum;
		}

		public void SetVar(string var, object value)
		{
			this.mVariables[var] = value;
		}

		public object GetVar(string var)
		{
			object ret;
			if (this.mVariables.TryGetValue(var, out ret))
				return ret;
			return null;
		}

		public void AddTask(BaseBotMetaCommand cmd, DeltaTime offset)
		{
			this.mTaskForAdd.Add(new BaseBotMetaCommandTimered(cmd, offset));
		}

		/// <summary>
		/// Networks are serviced before battle boxes and tasks, so commands run after this tick's
		/// incoming traffic is handled.
		/// </summary>
		public void service(DeltaTime dt)
		{
			int i;
			for (i = 0; i < mMetaService.Count; i++)
				mMetaService[i].Service();

			int j;
			for (j = 0; j < mBattleService.Count; j++)
				mBattleService[j].Service();

			int k;
			for (k = 0; k < mBattles.Count; k++)
				mBattles[k].Service(dt);

			// The linked list cannot change during enumeration, so removals and additions are
			// collected and applied after the loop.
			LinkedList<BaseBotMetaCommandTimered>.Enumerator itrCommands = mBotTasks.GetEnumerator();
			while (itrCommands.MoveNext())
			{
				if (itrCommands.Current.CanProcess(dt))
				{
					// The finally marks a task for removal even if its command throws, so a
					// failing command is never retried.
					try
					{
						itrCommands.Current.Process();
					}
					finally
					{ 
						this.mTaskForRemove.Add(itrCommands.Current);
					}
				}
			}
            
			for (int m = 0; m < mTaskForRemove.Count; m++)
				mBotTasks.Remove(mTaskForRemove[m]);
			
			mTaskForRemove.Clear();

			// New tasks are appended only after the removal pass.
			for (int n = 0; n < mTaskForAdd.Count; n++)
				mBotTasks.AddLast(mTaskForAdd[n]);
			
			mTaskForAdd.Clear();
		}

		/// <summary>
		/// Tears down only the battle AI boxes; meta and battle networks are left as they are.
		/// </summary>
		public void Destroy()
		{
			for (int i = 0; i < mBattles.Count; i++)
			{
				mBattles[i].Destroy();
			}
		}

		/// <summary>
		/// Starts one bot per step with a 1 ms wait between them, so a large count spreads over
		/// several frames.
		/// </summary>
		public System.Collections.IEnumerator process()
		{
			for (int i = 0; i < mTaskNum; i++)
			{
				Log.i("Start taskNum {0}", i);
			
				this.EntryPoint();
				yield return new WaitForSeconds(0.001f);
			}
		}
			

		/// <summary>
		/// A failed request leaves the pending list, and the scenario ends once no HTTP request is
		/// pending.
		/// </summary>
		private void OnHttpErrorCallback(string error, object sender)
		{
			this.mHttpTests.Remove(sender);
			this.CheckFinishHttpScenario();
		}

		/// <summary>
		/// Dropping the network can end the scenario when battles are disabled.
		/// </summary>
		private void OnMetagameDisconnect(Network.Client.PhotonSystemMessage data, long playerId, MetaNetwork meta)
		{
			Log.e("Metagame disconnected for pid {0} with reason {1}", playerId, data.status);

			this.mMetaService.Remove(meta);
			this.CheckFinishMetaScenario();
		}

		/// <summary>
		/// A battle network's end can finish the whole scenario at once, whatever else remains. The
		/// index advances only when nothing is removed, so adjacent matching boxes are not skipped.
		/// </summary>
		private void OnEndBattleCallback(Client.Battle.IBattle battle, Client.Battle.BattleNest battleNet, Network.Core.CloseReason reason)
		{
			mBattleService.Remove(battleNet);
			CheckFinishBattleNetworkScenario();

			int index = 0;

			while (index < mBattles.Count)
			{
				if (mBattles[index].IsMyBattle(battle))
					mBattles.RemoveAt(index);
				else
					++index;
			}

			CheckFinishBattleScenario();
		}

		private void OnBeginBattleCallback(Client.Battle.IBattle battle, BotAICommandGenerator gen)
		{
			mBattles.Add(new BotBattleBlackBox(battle, gen));
		}
			
		//------------------------------------------

		private void CheckFinishBattleScenario()
		{
			if (mBattles.Count == 0 && !mStartupData.EnabledMeta)
				mFinished = true;
		}

		private void CheckFinishMetaScenario()
		{
			if (mMetaService.Count == 0 && !mStartupData.EnabledBattle)
				mFinished = true;
		}

		private void CheckFinishBattleNetworkScenario()
		{
			if (mBattleService.Count == 0)
				mFinished = true;
		}

		private void CheckFinishHttpScenario()
		{
			if (mHttpTests.Count == 0)
				mFinished = true;
		}

		/// <summary>
		/// On guest creation, the callback creates a meta network for the new player, keeps it for
		/// servicing, builds the bot's context and starts login.
		/// </summary>
		private void EntryPoint()
		{
			var createGuest = new CreateGuest(
				delegate(long playerId, string sessionId, object createSender)
				{
					Log.i("Guest account created: {0}, {1}", playerId, sessionId);

					mHttpTests.Remove(createSender);

					MetaNetwork meta = MonoSingleton<Network.NetworkLayer>.Instance.CreateMetaNetwork(playerId);
					// The closure captures this bot's playerId and meta, so the handler removes
					// exactly this network.
					meta.OnDisconnect = (data) => 
					{
						this.OnMetagameDisconnect(data, playerId, meta);
					};

					mMetaService.Add(meta);

					var context = new BotClientContext(playerId, meta, sessionId, this, this, mDescriptions, mStartupData);
					this.mPlayerContextTest = new PlayerContextTestClass(meta);

					ProcessLogin(context);
				}, 
				OnHttpErrorCallback
			);

			this.mHttpTests.Add(createGuest);
		}

		/// <summary>
		/// On login success, a meta disconnect is always scheduled, then meta tests and a battle
		/// join depending on the enabled stages.
		/// </summary>
		private void ProcessLogin(BotClientContext context)
		{
			var auth = new Login(
				context,
				(object loginSender) =>
				{
					mHttpTests.Remove(loginSender);
					ProcessDisconnect(context);

						if (context.StartupData.EnabledMeta)
							ProcessMetaTests(context);

						if (context.StartupData.EnabledBattle)
							ProcessJoinBattle(context);
						
						Log.i("Meta created for pid {0}", context.PlayerID);
				},
				OnHttpErrorCallback
			);

			this.mHttpTests.Add(auth);
		}

		/// <summary>
		/// Four separate chains, each delayed from login by its own step offset.
		/// </summary>
		private void ProcessMetaTests(BotClientContext context)
		{
			ProcessRenamePlayer(context);
			ProcessPurchase(context);
			ProcessRewardsTest(context);
			ProcessFriendsTest(context);
		}

		private void ProcessRenamePlayer(BotClientContext context)
		{
			var scenario = this;
			scenario.AddTask(new RenamePlayer(context, () => {}), this.mStartupData.TestOffset(BotStarter.DELAY_TEST.rename));
		}

		private void ProcessPurchase(BotClientContext context)
		{
			AddTask(
				new DoAllPurchases.GetAllPurchaseBoxes(
					context, 
					(boxes) => 
					{
						this.ProcessUnlockHeroes(context, boxes);
					}
				), 
				this.mStartupData.TestOffset(BotStarter.DELAY_TEST.purchase)
			);
		}

		/// <summary>
		/// Each purchased hero schedules its own rune purchase, and each rune reported there
		/// schedules a rune test for that hero; delay is 1, so the runes offset is used unchanged.
		/// </summary>
		private void ProcessUnlockHeroes(BotClientContext context, Box[] boxes)
		{
			int delay = 1;

			AddTask(
				new DoAllPurchases.PurchaseHeroes(
					context, 
					boxes,
					(short purchasedHeroId) =>
					{
						AddTask(
							new DoAllPurchases.PurchaseRunes(
								context, 
								boxes, 
								purchasedHeroId,
								(short runesOwnerHeroId, byte purchasedRuneId) => 
								{
									ProcessTestRunes(context, boxes, runesOwnerHeroId);
								}
							), 
							delay * this.mStartupData.TestOffset(BotStarter.DELAY_TEST.unlockrunes)
						);
					}
				), 
				this.mStartupData.TestOffset(BotStarter.DELAY_TEST.unlockhero)
			);
		}

		private void ProcessRewardsTest(BotClientContext context)
		{
			AddTask(
				new SaveBattleResult(context), 
				this.mStartupData.TestOffset(BotStarter.DELAY_TEST.battleresults)
			);
		}

		/// <summary>
		/// When the join is accepted, the callback builds an event listener, a visualizer and an AI
		/// generator. It creates a battle nest for this player, keeps it for servicing, and lets
		/// ConnectBattle route battle start and end back here. The ConnectBattle object is not
		/// stored; once connected, the nest's event handlers keep it reachable.
		/// </summary>
		private void ProcessJoinBattle(BotClientContext context)
		{
			AddTask(
				new JoinBattleBotCommand(
					context,
					delegate (Shared.Protocol.AcceptBattleResponse ja)
					{
						Log.i("+++Cool, JoinBattle proceeded, pid={2}, {0}, {1}", ja.battleHost, ja.battleNode, context.PlayerID);

						BotBattleEventListener eventListener = new BotBattleEventListener();
						BotLogicInfoVisualizer visualizer = new BotLogicInfoVisualizer();

						BotAICommandGenerator gen = new BotAICommandGenerator(ja.battleId, eventListener);
						Client.Battle.BattleNest battleNest = Client.Battle.Untrusted.CreateSyncBattleNest(
							Shared.IDLong<IClient>.DeserializeFrom(context.PlayerID), 
							ja.battleHost, 
							ja.battleNode,
							ja.token, 
							eventListener, 
							visualizer);

						mBattleService.Add(battleNest);

						ConnectBattle connectBattle = new ConnectBattle(
							gen, 
							context.PlayerID, 
							battleNest, 
							ja,
							OnBeginBattleCallback,
							OnEndBattleCallback);
					}
				), 
				this.mStartupData.TestOffset(BotStarter.DELAY_TEST.battle)
			);
		}

		private void ProcessFriendsTest(BotClientContext context)
		{
			AddTask(
				new FriendListTest(context),
				this.mStartupData.TestOffset(BotStarter.DELAY_TEST.friends)
			);
		}

		/// <summary>
		/// After the rune test finishes, it schedules the rune set purchase for the same hero and
		/// boxes.
		/// </summary>
		private void ProcessTestRunes(BotClientContext context, Box[] boxes, short heroId)
		{
			AddTask(
				new RunesTestClass(
					context, 
					heroId,
					() =>
					{
						AddTask(
							new DoAllPurchases.PurchaseRuneSets(
								context, 
								boxes,
								heroId,
								(short runeSetOwnerHeroId) => {}
							), 
							this.mStartupData.TestOffset(BotStarter.DELAY_TEST.runeset)
						);
					}
				), 
				this.mStartupData.TestOffset(BotStarter.DELAY_TEST.testrunes)
			);
		}

		/// <summary>
		/// Scheduled in every mode; with editor defaults it fires 300 s after login.
		/// </summary>
		private void ProcessDisconnect(BotClientContext context)
		{
			AddTask(new DisconnectFromMeta(context), this.mStartupData.TestOffset(BotStarter.DELAY_TEST.meta_disconnect));
		}
	}
}
