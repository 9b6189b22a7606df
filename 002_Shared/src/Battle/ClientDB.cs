/*
 * Tracks per-role client state for a battle server: connection status, the time up to which each
 * client's commands are accounted for, the time of its last activity, and the role's controllable
 * heroes. The constructor creates one entry for every role in the topology, and no entries are
 * added or removed afterwards. Connect and Disconnect switch the connection flag and notify the
 * monitor. ProcessCommandBlock and ProcessActivity advance the timestamps from the world's tick
 * end. Hero switches from each role's ControllableHeroes are passed on through the single
 * OnActiveHeroChanged event.
 */
using System.Collections.Generic;

namespace Shared.Battle
{
	public partial class Trusted
	{
		protected class ClientDB : ICheatSuppurtClientDB, IClientDB
		{
			private readonly IServerWorld mWorld;
			private BattleMonitor.IBattleServerMonitor mMonitor;

			/// <summary>
			/// Read-only view of one role's entry, as returned by Enumerate, EnumerateConnected and
			/// Find.
			/// </summary>
			public interface IClientInfo
			{
				BattleTopology.PlayerRole Role { get; }
				ControllableHeroes ControllableHeroes { get; }
				Time LastActivityTime { get; }
				Time DisconnectedTime { get; }
				bool IsConnected { get; }
				bool IsPlayerBot { get; }

			}

			/// <summary>
			/// Mutable entry for one role. ClientDB writes its m-prefixed fields directly, while
			/// outside callers see it only through IClientInfo.
			/// </summary>
			private class ClientInfo : IClientInfo
			{
				public BattleTopology.PlayerRole mRole;
				public bool mIsConnected;
				public Time mDisconnectedTime;
				/// <summary>
				/// Server time up to which this client's commands are accounted for. Connect sets
				/// it and ProcessCommandBlock advances it.
				/// </summary>
				public Time mLastCommandBlockTime;
				public Time mLastActivityTime;
				public bool Debug;
				private bool mIsPlayerBot;

				/// <summary>
				/// A new entry starts disconnected with every time at Time.Zero, and the role's
				/// ControllableHeroes set is created here.
				/// </summary>
				public ClientInfo(BattleTopology.PlayerRole role, bool isPlayerBot)
				{
					mRole = role;
					mIsConnected = false;
					mDisconnectedTime = Time.Zero;
					mLastCommandBlockTime = Time.Zero;
					mLastActivityTime = Time.Zero;
					ControllableHeroes = new ControllableHeroes(role);
					Debug = true;
					mIsPlayerBot = isPlayerBot;
				}

				bool IClientInfo.IsPlayerBot
				{
					get { return mIsPlayerBot; }
				}

				public ControllableHeroes ControllableHeroes { get; protected set; }
				public BattleTopology.PlayerRole Role { get { return mRole; } }
				public Time LastActivityTime { get { return mLastActivityTime; } }
				public Time DisconnectedTime { get { return mDisconnectedTime; } }
				public bool IsConnected { get { return mIsConnected; } }
			}


			/// <summary>
			/// Keyed by role and filled only in the constructor, so lookups for roles outside the
			/// topology find nothing.
			/// </summary>
			private Dictionary<BattleTopology.PlayerRole, ClientInfo> mClients =
				new Dictionary<BattleTopology.PlayerRole, ClientInfo>();

			/// <summary>
			/// Walks every team of the topology and creates one entry per role. Dictionary.Add
			/// throws if the topology yields the same role twice.
			/// </summary>
			public ClientDB(IServerWorld world, BattleTopology topology, BattleMonitor.IBattleServerMonitor monitor)
			{
				mWorld = world;
				mMonitor = monitor;

				for (int i = 0; i < topology.TeamsCount; i++)
				{
					foreach (var role in topology.EnumerateTeam(i))
					{
						bool isPlayerBot = topology.IsPlayerBot(role);

						ClientInfo clientInfo = new ClientInfo(role, isPlayerBot);
						clientInfo.ControllableHeroes.OnActiveHeroChanged += OnActiveHeroChangedInt;
						mClients.Add(role, clientInfo);
					}
				}
			}

			public event System.Action<BattleTopology.PlayerRole, IUnitImpl, IUnitImpl> OnActiveHeroChanged;
			/// <summary>
			/// Passes a role's hero switch on to subscribers of OnActiveHeroChanged, and does
			/// nothing when there are none.
			/// </summary>
			private void OnActiveHeroChangedInt(BattleTopology.PlayerRole role, IUnitImpl prevControlledUnit, IUnitImpl nextControlledUnit)
			{
				if (OnActiveHeroChanged != null)
					OnActiveHeroChanged(role, prevControlledUnit, nextControlledUnit);
			}

			/// <summary>
			/// An unknown role only triggers FindClient's assert and is otherwise ignored. Both
			/// timestamps start at lastCommandBlockTime, so a returning client resumes from the
			/// given time and not from its old values.
			/// </summary>
			public void Connect(BattleTopology.PlayerRole role, Time lastCommandBlockTime)
			{
				var client = FindClient(role);

				if (client != null)
				{
					DBG.Diagnostics.Assert(!client.mIsConnected, "Multiple reconnection for role {0}", role);

					client.mIsConnected = true;
					client.mLastCommandBlockTime = lastCommandBlockTime;
					client.mLastActivityTime = lastCommandBlockTime;

					mMonitor.OnClientConnect(role.TeamId, role.PlayerIdInTeam);
				}
			}

			/// <summary>
			/// Scans every entry on each read, so it costs one pass over all roles.
			/// </summary>
			public int ConnectedClientCount
			{
				get
				{
					var count = 0;
					foreach (var kv in mClients)
						if (kv.Value.mIsConnected)
							count++;
					return count;
				}
			}

			public IEnumerable<IClientInfo> Enumerate()
			{
				foreach (var kv in mClients)
					yield return kv.Value;
			}

			public IEnumerable<IClientInfo> EnumerateConnected()
			{
				foreach (var kv in mClients)
					if (kv.Value.mIsConnected)
						yield return kv.Value;
			}

			/// <summary>
			/// Returns the time last set by Connect or ProcessCommandBlock. An unknown role asserts
			/// and yields Time.Zero.
			/// </summary>
			public Time GetLastTickEnd(BattleTopology.PlayerRole clientRole)
			{
				var client = FindClient(clientRole);
				if (client != null)
					return client.mLastCommandBlockTime;

				DBG.Diagnostics.Assert(false);
				return Time.Zero;
			}

			public Time GetLastActivity(BattleTopology.PlayerRole clientRole)
			{
				var client = FindClient(clientRole);
				if (client != null)
					return client.mLastActivityTime;

				DBG.Diagnostics.Assert(false);
				return Time.Zero;
			}

			/// <summary>
			/// Stamps the role's activity with the world's current tick end, whether or not the
			/// client is connected.
			/// </summary>
			public void ProcessActivity(BattleTopology.PlayerRole role)
			{
				ClientInfo info = null;
				if (mClients.TryGetValue(role, out info))
				{
					info.mLastActivityTime = mWorld.TickEnd;
				}
				else
				{
					DBG.Diagnostics.Assert(false, "Can't refresh player role {0}", role);
				}
			}

			/// <summary>
			/// Advances the role's command-block clock and returns it. The old value is first
			/// raised to no more than 2000 ms behind the world tick end, then the block length is
			/// added, and the result is capped at the tick end. Example: with tick end 10000 ms,
			/// last 7000 ms and block 100 ms, the result is max(7000, 8000) + 100 = 8100. With last
			/// at 9950 ms the sum is 10050, which is logged and cut to 10000. A disconnected or
			/// unknown role keeps its state and gets the tick end back.
			/// </summary>
			public Time ProcessCommandBlock(BattleTopology.PlayerRole role, DeltaTime cmdBlockLength)
			{
				ClientInfo info = null;
				if (mClients.TryGetValue(role, out info))
				{
					DBG.Diagnostics.Assert(info.mIsConnected, "Attempt to refresh disconnected role {0}", role);

					if (info.mIsConnected)
					{
						var curTime = info.mLastCommandBlockTime;
						var worldTime = mWorld.TickEnd;
						var maxtDelta = DeltaTime.FromMiliseconds(2000);
						info.mLastCommandBlockTime = Time.Max(curTime, worldTime - maxtDelta);
						info.mLastCommandBlockTime += cmdBlockLength;

						if (info.mLastCommandBlockTime > worldTime)
						{
							global::Log.w("WARNING: server time is behind client time. Most probably something wrong with Cleint-Server time sync logic. Trying to fix this...");
							info.mLastCommandBlockTime = worldTime;
						}
						return info.mLastCommandBlockTime;
					}
				}
				else
				{
					DBG.Diagnostics.Assert(false, "Can't refresh player role {0}", role);
				}

				return mWorld.TickEnd;
			}

			/// <summary>
			/// Records when the role left. The other timestamps stay as they are until Connect
			/// overwrites them.
			/// </summary>
			public void Disconnect(BattleTopology.PlayerRole role, Time time)
			{
				var client = FindClient(role);

				if (client != null)
				{
					DBG.Diagnostics.Assert(client.mIsConnected, "Multiple disconnection for role {0}", role);

					client.mIsConnected = false;
					client.mDisconnectedTime = time;

					mMonitor.OnClientDisconnect(role.TeamId, role.PlayerIdInTeam);
				}
			}

			public bool IsConnected(BattleTopology.PlayerRole role)
			{
				var client = FindClient(role);

				if (client != null)
					return client.mIsConnected;

				return false;
			}

			public IClientInfo Find(BattleTopology.PlayerRole role)
			{
				return FindClient(role);
			}

			/// <summary>
			/// Shared lookup for the public methods. It asserts on a missing role and returns null,
			/// so callers have to handle null.
			/// </summary>
			private ClientInfo FindClient(BattleTopology.PlayerRole role)
			{
				ClientInfo result = null;
				mClients.TryGetValue(role, out result);

				DBG.Diagnostics.Assert(result != null, "Can't find role {0}", role);
				return result;
			}

			/// <summary>
			/// The role must be in the table, because the result of FindClient is used here without
			/// a null check. Returns the hero that is current after AssumeControl for the slot.
			/// </summary>
			public IUnitImpl ActivateControl(BattleTopology.PlayerRole role, int slotId)
			{
				var client = FindClient(role);

				client.ControllableHeroes.AssumeControl(slotId);

				return client.ControllableHeroes.CurrentHero;
			}

			/// <summary>
			/// Returns null for a role that is not in the table.
			/// </summary>
			public ControllableHeroes GetPlayerRoleControlledHeroSet(BattleTopology.PlayerRole role)
			{
				var client = FindClient(role);
				if (client == null)
					return null;
				
				return client.ControllableHeroes;
			}

			/// <summary>
			/// Adds the hero to the set of the role stored on the hero itself.
			/// </summary>
			public void RegistrateHero(IUnitImpl hero)
			{
				var client = FindClient(hero.Role);
				DBG.Diagnostics.Assert(client != null);
				if (client != null)
					client.ControllableHeroes.Registrate(hero);
			}
		}
	}
}
