/*
 * A presenter receives logic geometry. An ILogicInfo is added, updates find it by ID<ILogicInfo>
 * and state a LogicInfoType, and the same id removes it. Rectangle updates carry a Geom2d.Quad,
 * and a proxy supplies the presenter.
 */
using Shared.BinarySerializer;

namespace Shared.Battle
{
    public enum LogicInfoType : byte
    {
        Unknown = 0,
        RectGeometry,
        CircleGeometry,
        CircleSectorGeometry
    }

    public interface ILogicInfoPresenter
    {
        void AddLogicVisualizer(ILogicInfo logic);
        void UpdateLogicVisualizer(ILogicInfoUpdate update);
        void RemoveLogicVisualizer(ID<ILogicInfo> id);
    }

    public interface ILogicInfoUpdate
    {
        ID<ILogicInfo> Id { get; }
        LogicInfoType InfoType { get; }
    }

    public interface IRectLogicGeometryUpdate : ILogicInfoUpdate, ILogicGeometryUpdate
    {
        Geom2d.Quad Quad { get; }
    }

    public interface ILogicInfoPresenterProxy
    {
        ILogicInfoPresenter Presenter { get; }
    }
}
