/*
 * Part of a hook dispatch: its fields, constructor and GetHookPosition, which places the hook
 * relative to the caster's current position according to targetIndex.
 */
#region Using Directives

using System;
using Shared.Battle;

#endregion

namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected partial class DispatchCaptain1 : IDispatch
            {
                public const int OffsetTime = 400;
                const float MaxRange = 5f;
                const float Speed = 0.02f;
                public const int ForwardLifeTime = 250;
                public const float HookRadius = 1f;
                const float BackTimeScale = 0.83f;
                const int StunTime = 800;
                readonly int unitIndex;
                Vector2D direction;
                int targetIndex;
                int age;
                int hookAge;

                public DispatchCaptain1(int unitIndex, Vector2D direction, int age = 0, int hookAge = 0, int targetIndex = Int32.MinValue)
                {
                    this.unitIndex = unitIndex;
                    this.direction = direction;
                    this.age = age;
                    this.hookAge = hookAge;
                    this.targetIndex = targetIndex;
                }

                /// <summary>
                /// Three cases. Int32.MinValue keeps the hook on the caster. A negative index
                /// places it Speed * age along direction, so age 100 gives 2 units. Any other index
                /// places it Speed * (hookAge - age) out, so hookAge 250 and age 100 give 3 units.
                /// </summary>
                public Vector2D GetHookPosition(StateWorld state)
                {
                    var a = state.GetUnit(unitIndex).Position;
                    if (targetIndex == Int32.MinValue)
                    {
                        return a;
                    }
                    if (targetIndex < 0)
                    {
                        return a + direction*Speed*age;
                    }
                    return a + direction*Speed*(hookAge - age);
                }
            }
        }
    }
}
