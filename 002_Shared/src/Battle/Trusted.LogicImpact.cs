/*
 * Base for pooled battle effects held in a unit's LogicSet; subclasses implement Apply and may
 * list impact types they override.
 */
using Shared;
using Shared.Battle;
using Shared.Pool;
using System.Collections.Generic;

namespace Shared.Battle
{
    public partial class Trusted : Common
    {
        protected abstract partial class LogicImpact : Pool.Collectable
        {
            public enum LogicImpactState : byte
            {
                Constructed,
                Activated,
                Terminated,
                Collected
            }

            protected abstract void Apply();

            public virtual IEnumerable<int> RulesOverrides
            {
                get { return null; }
            }

            protected virtual bool NeedCheckRejectRules
            {
                get { return false; }
            }

            /// <summary>
            /// Returns ApplyAndRejectPrimary only when the subclass supplies RulesOverrides,
            /// enables NeedCheckRejectRules, and lists firstType's integer value; with the defaults
            /// the result is always Apply.
            /// </summary>
            public InteractionRule CanApplyRule(ImpactType firstType)
            {
                if (RulesOverrides != null && NeedCheckRejectRules)
                {
                    int type = (int) firstType;
                    foreach (int overridesForType in RulesOverrides)
                    {
                        if (type == overridesForType)
                        {
                            return InteractionRule.ApplyAndRejectPrimary;
                        }
                    }
                }
                return InteractionRule.Apply;
            }
        }
    }
}
