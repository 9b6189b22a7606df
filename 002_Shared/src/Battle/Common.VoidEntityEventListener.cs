/*
 * Supplies a shared listener that ignores refresh notifications for every entity component kind,
 * for places that need an IEntityEventListener but react to nothing.
 */
namespace Shared.Battle
{
    public abstract partial class Common
    {
        // Listens all events of all kinds of entities
        protected class VoidEntityEventListener : IEntityEventListener
        {
            public VoidEntityEventListener()
            {}


            /// <summary>
            /// A single shared instance; it holds no state, so one object can serve every caller.
            /// </summary>
            public static readonly VoidEntityEventListener Instance = new VoidEntityEventListener();


            public void RefreshComponent(IEntityCoreComponent component)
            {}

            public void RefreshComponent(IRegularPositionComponent component)
            {}

            public void RefreshComponent(IDispatchPositionComponent component)
            {}

            public void RefreshComponent(IAbilitySetComponent component)
            {}

            public void RefreshComponent(IDispatchProgressComponent component)
            {}

            public void RefreshComponent(IVisualObjectSetComponent component)
            {}

            public void RefreshComponent(IUnitHealthComponent component)
            {}

            public void RefreshComponent(IUnitSpeedComponent component)
            {}

            public void RefreshComponent(IUnitModelComponent component)
            {}

            public void RefreshComponent(IUnitAnimationStateComponent component)
            {}

            public void RefreshComponent(IUnitParamSetComponent component)
            {}

            public void RefreshComponent(IUnitClassTypeComponent component)
            {}

            public void RefreshComponent(IAggroComponent component)
            {}

            public void RefreshComponent(IAutoattackAimComponent component)
            {}
        }
    }
}
