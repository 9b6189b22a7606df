/*
 * Describes one active ability slot for the AI as a series of stages. Stage k pairs the ability
 * description at index k with the reset cooldown at index k, and one global cooldown covers the
 * whole slot.
 */
namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected class AbilitySlot
            {
                public readonly int slotId;
                private readonly IAbilityDescription[] abilityList;
                private readonly int[] resetCooldown;
                public readonly int globalCooldown;

                public AbilitySlot(int slotId, IAbilityDescription[] abilityList, int[] resetCooldown, int globalCooldown)
                {
                    this.slotId = slotId;
                    this.abilityList = abilityList;
                    this.resetCooldown = resetCooldown;
                    this.globalCooldown = globalCooldown;
                }

                /// <summary>
                /// The stage count comes from the description list only; resetCooldown is indexed
                /// with the same stage numbers, and its length is not checked against it.
                /// </summary>
                public int GetStagesCount()
                {
                    return abilityList.Length;
                }

                public int GetResetCooldown(int stage)
                {
                    return resetCooldown[stage];
                }

                public IAbilityDescription GetAbilityDescription(int stage)
                {
                    return abilityList[stage];
                }
            }
        }
    }
}
