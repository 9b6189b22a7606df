/*
 * Cooldown state of one ability slot. StateUnit.GetSlotState resets stage to 0 and moves readiness
 * on once the stage's reset cooldown has passed.
 */
#region Using Directives

using Shared.Battle;

#endregion

namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected struct StateSlot
            {
                public int stage;
                public int readiness;

                public StateSlot(int stage, int readiness)
                {
                    this.stage = stage;
                    this.readiness = readiness;
                }
            }
        }
    }
}
