/*
 * Told when either the strong target unit or the attack target unit changes.
 */
using Shared.Battle;
namespace Client.Battle
{
    public interface ITargetListener
    {
        void StrongTargetChanged(IUnit target);
        void TargetToAttackChanged(IUnit target);
    }
}
