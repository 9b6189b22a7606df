using System.Collections.Generic;

namespace Shared.Battle
{
    public partial class Trusted : Common
    {
        /// <summary>
        /// The effects of an ability or a status, as DispatchObjectSet is for dispatches: each
        /// action creates its effect once its offset is reached. An effect that lives by its parent
        /// is kept until the set is destroyed; one created by the parent count is shown once per
        /// stack.
        /// </summary>
        protected class FxObjectSet
        {
            class FxAction
            {
                public FxAction(FxActionData data, string skinName, IActiveRunes activeRunes)
                {
                    Data = data;
                    FxIsEnabled = RuneParameterCommonFactory.Instance.BuidAndEvaluateBoolParameter(data.FxIsEnabled, activeRunes);
                    EffectId = DispatchObjectSet.GetSkinnedResourceId(data, skinName);
                    Offset = RuneParameterCommonFactory.Instance.BuidAndEvaluateDeltaTimeParameter(data.Offset, activeRunes);
                    Objects = new List<FxObject>();
                }

                public FxActionData Data { get; private set; }
                public bool FxIsEnabled { get; private set; }
                public ResourceID EffectId { get; private set; }
                public DeltaTime Offset { get; set; }
                public List<FxObject> Objects { get; private set; }
            }

            private readonly string mCastByAbility;
            private readonly IServerWorld mWorld;
            private readonly ID<IEntity> mOwnerId;
            private readonly IUnitImpl mCaster;
            private readonly IList<FxActionData> mFxActions;
            private readonly IActiveRunes mRunes;

            private FxAction[] mActions;
            private Time mStartTime;
            private int mLimitFxCount = 1;

            public FxObjectSet(string castByAbility, IServerWorld world, ID<IEntity> ownerId, IUnitImpl caster, IList<FxActionData> fxActions, IActiveRunes runes)
            {
                mCastByAbility = castByAbility;
                mWorld = world;
                mOwnerId = ownerId;
                mCaster = caster;
                mFxActions = fxActions;
                mRunes = runes;
                CreateActions();
            }

            private void CreateActions()
            {
                mActions = new FxAction[mFxActions.Count];
                for (int i = 0; i < mActions.Length; ++i)
                {
                    mActions[i] = new FxAction(mFxActions[i], mCaster.SkinName, mRunes);
                }
            }

            public void Setup()
            {
                mStartTime = mWorld.TickStart;
            }

            /// <summary>
            /// Setup must run first: the age of the set is measured from its tick.
            /// </summary>
            public void Update()
            {
                DeltaTime age = mWorld.TickStart - mStartTime;
                for (int i = 0; i < mActions.Length; ++i)
                {
                    FxAction action = mActions[i];
                    if (!action.FxIsEnabled || age < action.Offset)
                        continue;

                    int count = action.Data.CreateByParentCount ? mLimitFxCount : 1;
                    while (action.Objects.Count < count)
                    {
                        FxObject fx = mWorld.CreateFxObject(mCastByAbility, action.EffectId, mOwnerId, mCaster.Id,
                            action.Data.LifeTime, action.Data.LifeByParent);
                        if (fx == null)
                            break;
                        action.Objects.Add(fx);
                    }
                }
            }

            /// <summary>
            /// The effects created by the parent count follow the stack count: extra ones go at
            /// once, missing ones come on the next Update.
            /// </summary>
            public void SetLimitFxCount(int count)
            {
                mLimitFxCount = count;
                foreach (FxAction action in mActions)
                {
                    if (!action.Data.CreateByParentCount)
                        continue;
                    while (action.Objects.Count > count)
                    {
                        action.Objects[action.Objects.Count - 1].MarkForceDestroy(true);
                        action.Objects.RemoveAt(action.Objects.Count - 1);
                    }
                }
            }

            /// <summary>
            /// The effects that live by the parent always go; those with their own lifetime go
            /// only when forced (the parent was cancelled), else they play to their end.
            /// </summary>
            public void Destroy(bool force)
            {
                foreach (FxAction action in mActions)
                {
                    foreach (FxObject fx in action.Objects)
                    {
                        fx.MarkForceDestroy(force);
                    }
                    action.Objects.Clear();
                }
            }

            public void Restart()
            {
                Destroy(true);
                CreateActions();
                Setup();
            }

            /// <summary>
            /// A faster cast shows its effects sooner: speed 2 halves every offset.
            /// </summary>
            public void SpeedupOffset(float speed)
            {
                foreach (FxAction action in mActions)
                {
                    action.Offset = DeltaTime.FromSeconds(action.Offset.Seconds / speed);
                }
            }
        }
    }
}
