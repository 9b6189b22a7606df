/*
 * Collects changes to logic visualizers on the server. It keeps a full list of live infos plus
 * per-tick lists of additions, updates and removals. SendTickData empties the per-tick lists each
 * tick while the full list persists. The stub base class supplies empty versions of both send
 * methods.
 */
using System.Collections.Generic;

namespace Shared.Battle
{
	public partial class Trusted
	{
		protected class SynServerLogicInfoPresenterStub
		{
			public SynServerLogicInfoPresenterStub()
			{
			}

			public virtual void SendTickData()
			{ }

			public virtual void SendFullData(BattleTopology.PlayerRole receiver)
			{ }
		}

		protected class SynServerLogicInfoPresenter : SynServerLogicInfoPresenterStub, ILogicInfoPresenter, ILogicInfoPresenterProxy
		{
			private Common.ITrustedSideTransport mTransport;

			private List<ILogicInfo> mInfo = new List<ILogicInfo>();
			private List<ILogicInfo> mNew = new List<ILogicInfo>();
			private List<ILogicInfoUpdate> mUpdates = new List<ILogicInfoUpdate>();
			private List<ID<ILogicInfo>> mRemoves = new List<ID<ILogicInfo>>();

			public SynServerLogicInfoPresenter(Common.ITrustedSideTransport transport)
			{
				mTransport = transport;
			}

			void ILogicInfoPresenter.AddLogicVisualizer(ILogicInfo logic)
			{
				mNew.Add(logic);
				mInfo.Add(logic);
			}

			void ILogicInfoPresenter.UpdateLogicVisualizer(ILogicInfoUpdate update)
			{
				mUpdates.Add(update);
			}

			/// <summary>
			/// Removes only the first info with a matching id. An info added and removed within the
			/// same tick appears in both the new list and the removed list.
			/// </summary>
			void ILogicInfoPresenter.RemoveLogicVisualizer(ID<ILogicInfo> id)
			{
				mRemoves.Add(id);

				var count = mInfo.Count;
				for (int i = 0; i < count; i++)
				{
					var info = mInfo[i];
					if (info.Id == id)
					{
						mInfo.RemoveAt(i);
						break;
					}
				}
			}

			public ILogicInfoPresenter Presenter
			{
				get { return this; }
			}

			public override void SendTickData()
			{
				CearTempData();
			}

			public override void SendFullData(BattleTopology.PlayerRole receiver)
			{
			}

			private void CearTempData()
			{
				mNew.Clear();
				mUpdates.Clear();
				mRemoves.Clear();
			}
		}
	}
}
