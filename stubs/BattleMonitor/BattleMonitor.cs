// Stand-in for the battle monitor, the outside tool that watches a battle (ticks, units, commands,
// clients) on the server or the client side. It only observes and gives nothing back to the
// battle, so this stand-in is a plain no-op: not valid, no log sink.
namespace BattleMonitor
{
	public interface IBattleMonitor
	{
		bool IsValid { get; }
		Log.ILogConsumer LogSink { get; }
		void Tick(long tickId, long startMs, long lengthMs);
		void Destroy();
	}

	public interface IBattleServerMonitor : IBattleMonitor
	{
		void OnClientConnect(int teamId, int playerIdInTeam);
		void OnClientDisconnect(int teamId, int playerIdInTeam);
		void AddClientCommandBlock(int teamId, int playerIdInTeam, long lastTickEndMs, long lengthMs);
		void UnitAdd(int teamId, int playerIdInTeam, long unitId);
		void UnitRemove(long unitId);
		void UnitCommand(long unitId, string command, long startMs, long lengthMs, bool applied);
	}

	public interface IBattleClientMonitor : IBattleMonitor
	{
	}

	public static class Manager
	{
		public static IBattleServerMonitor AssumeServerRole()
		{
			return new VoidMonitor();
		}

		public static IBattleClientMonitor AssumeClientRole()
		{
			return new VoidMonitor();
		}

		private class VoidMonitor : IBattleServerMonitor, IBattleClientMonitor
		{
			public bool IsValid { get { return false; } }
			public Log.ILogConsumer LogSink { get { return null; } }
			public void Tick(long tickId, long startMs, long lengthMs) { }
			public void Destroy() { }
			public void OnClientConnect(int teamId, int playerIdInTeam) { }
			public void OnClientDisconnect(int teamId, int playerIdInTeam) { }
			public void AddClientCommandBlock(int teamId, int playerIdInTeam, long lastTickEndMs, long lengthMs) { }
			public void UnitAdd(int teamId, int playerIdInTeam, long unitId) { }
			public void UnitRemove(long unitId) { }
			public void UnitCommand(long unitId, string command, long startMs, long lengthMs, bool applied) { }
		}
	}
}
