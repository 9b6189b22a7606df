/*
 * Short-lived UI effects: updates carry a LiveTillTime and a byte Count, and the full object adds
 * the effect type, its data and a MaxCount.
 */
namespace Shared.Battle
{
	public interface IUIObjectUpdate : IVisualObjectBase, IVisualObjectUpdate
	{
		Time LiveTillTime { get; }
		byte Count { get; }
	}

	public interface IUIObject : IVisualObjectBase, IVisualObject, IVisualObjectUpdate, IUIObjectUpdate
	{
		Common.UIEffectType EffectType { get; }
		Common.IUIObjectResData EffectData { get; }
		byte MaxCount { get; }
	}
}
