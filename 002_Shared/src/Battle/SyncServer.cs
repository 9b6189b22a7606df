/*
 * Holds part of SyncServer's state: its battle monitor, two profilers, the trusted logic and the
 * logic-info presenter.
 */
namespace Shared.Battle
{

	public partial class Trusted
	{
		protected partial class SyncServer : AnyBattle, ISupportProfile
		{
			private BattleMonitor.IBattleServerMonitor mMonitor;
			private Profiler mProfiler;
			private IGlobalProfiler mGlobalProfiler;
			private TrustedLogic mTrustedLogicImpl;
			private SynServerLogicInfoPresenterStub mLogicInfoPresenter;
		}
	}
}
