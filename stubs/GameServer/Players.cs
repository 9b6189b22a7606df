// Stand-in for the game's servers: the players, kept in memory.
using System;
using System.Collections.Generic;

namespace GameServer
{
	public class Player
	{
		public long Id;
		public string SessionId;
		public string Device;
		/// <summary>
		/// The secret handed out by the last login; the meta connection must acknowledge with it.
		/// </summary>
		public string Key;
		public string Name;
	}

	public class Players
	{
		readonly Dictionary<long, Player> mById = new Dictionary<long, Player>();
		readonly Dictionary<string, Player> mBySession = new Dictionary<string, Player>();
		long mLastId;

		/// <summary>
		/// Everything that reads or changes players holds this lock.
		/// </summary>
		public readonly object Sync = new object();

		public Player CreateGuest(string device)
		{
			lock (Sync)
			{
				var p = new Player();
				p.Id = ++mLastId;
				p.SessionId = NewSecret();
				p.Device = device;
				p.Name = "Guest" + p.Id;
				mById.Add(p.Id, p);
				mBySession.Add(p.SessionId, p);
				return p;
			}
		}

		public Player BySession(string sessionId)
		{
			lock (Sync)
			{
				Player p;
				return sessionId != null && mBySession.TryGetValue(sessionId, out p) ? p : null;
			}
		}

		public Player ById(long id)
		{
			lock (Sync)
			{
				Player p;
				return mById.TryGetValue(id, out p) ? p : null;
			}
		}

		public static string NewSecret()
		{
			return Guid.NewGuid().ToString("N");
		}
	}
}
