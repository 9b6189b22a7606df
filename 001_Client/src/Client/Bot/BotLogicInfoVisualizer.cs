/*
 * Empty logic-info presenter for bots. It serves as its own presenter through the proxy interface
 * and ignores every add, update and remove call, so battle code can report logic info without a
 * visual layer.
 */
using Client.Battle;
using Shared;
using Shared.Battle;

namespace Client.Bot {
    internal class BotLogicInfoVisualizer : ILogicInfoPresenterProxy, ILogicInfoPresenter {

        /// <summary>
        /// Returns this object, so callers that go through the proxy reach the empty handlers
        /// below.
        /// </summary>
        ILogicInfoPresenter Shared.Battle.ILogicInfoPresenterProxy.Presenter
        {
            get { return this; }
        }

        void Shared.Battle.ILogicInfoPresenter.AddLogicVisualizer(Shared.Battle.ILogicInfo logic)
        {
        }

        void Shared.Battle.ILogicInfoPresenter.UpdateLogicVisualizer(Shared.Battle.ILogicInfoUpdate update)
        {
        }

        void Shared.Battle.ILogicInfoPresenter.RemoveLogicVisualizer(ID<Shared.Battle.ILogicInfo> id)
        {
        }
    }
}
