/*
 * Turns an AlgorithmID into a live battle algorithm object. Each builder switches on the id's
 * TypeId, asks the per-thread StaticDataFactory for the static data record of the matching type,
 * and passes that record with the runtime providers to the algorithm's constructor. The type ids
 * are split across three builders: plain algorithms built from one context provider, fat
 * algorithms that are also registered in a FatAlgorithmContext and finished by LateConstruct, and
 * impacts that also need status, unit and world providers. StaticDataFactory reads records through
 * a data constructor fed by a shared BlobDataProvider and caches them by id, so repeated builds of
 * one id reuse the same static data object.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;


namespace Shared.Battle
{
    public partial class Trusted : Common
    {

        protected partial class AlgoFactory
        {
            /// <summary>
            /// Builds a plain algorithm for TypeId 4–18, 20–28, 30–34, 78–107, 122 or 123. Each
            /// constructor gets only the record and dData0. The result goes through an as cast, so
            /// it is null both for an unhandled id and when the built object is not a TAlgorithm;
            /// callers have to check for null. Example: an id with TypeId 87 builds Predicates.Not
            /// over a SinglePredicateSData, and Build&lt;X&gt; on that id returns it only if
            /// Predicates.Not is an X.
            /// </summary>
            public TAlgorithm Build<TAlgorithm>(AlgorithmID id, IFatAlgorithmContextProvider dData0, bool suppressAssert = false) where TAlgorithm: Algorithm
            {
                // Stays null when no case matches, and the final cast passes that null through.
                Algorithm algo = null;

                // Only TypeId chooses the class. The whole id is still passed to GetSData, which
                // uses it as the lookup and cache key for the record.
                switch (id.TypeId)
                {
                // Cases 4–10 build action sets and macroactions, each with its own record type
                // except where noted.
                case 4:
                    algo = new ActionSets.AbilityMacroaction(StaticDataFactory.Instance.GetSData<ActionSetsSData.AbilityMacroactionSData>(id), dData0);
                    break;
                case 5:
                    algo = new ActionSets.FDispatchMacroaction(StaticDataFactory.Instance.GetSData<ActionSetsSData.FDispatchMacroactionSData>(id), dData0);
                    break;
                case 6:
                    algo = new ActionSets.SimpleActionSet(StaticDataFactory.Instance.GetSData<ActionSetSData>(id), dData0);
                    break;
                case 7:
                    algo = new ActionSets.SlotActionSet(StaticDataFactory.Instance.GetSData<ActionSetsSData.SlotActionSetSData>(id), dData0);
                    break;
                case 8:
                    algo = new ActionSets.TDispatchMacroaction(StaticDataFactory.Instance.GetSData<ActionSetsSData.TDispatchMacroactionSData>(id), dData0);
                    break;
                case 9:
                    algo = new ActionSets.TDispatchTickMacroaction(StaticDataFactory.Instance.GetSData<ActionSetsSData.TDispatchTickMacroactionSData>(id), dData0);
                    break;
                case 10:
                    // TriggerMacroaction reads the same generic ActionSetSData record type as
                    // SimpleActionSet in case 6.
                    algo = new ActionSets.TriggerMacroaction(StaticDataFactory.Instance.GetSData<ActionSetSData>(id), dData0);
                    break;
                case 11:
                    algo = new CancelFatAlgorithm(StaticDataFactory.Instance.GetSData<CancelFatAlgorithmSData>(id), dData0);
                    break;
                // Cases 12–15 all read a CreateFatAlgorithmSData and differ only in the class they
                // construct.
                case 12:
                    algo = new Actions.CreateFDispatch(StaticDataFactory.Instance.GetSData<ActionsSData.CreateFatAlgorithmSData>(id), dData0);
                    break;
                case 13:
                    algo = new Actions.CreateStatus(StaticDataFactory.Instance.GetSData<ActionsSData.CreateFatAlgorithmSData>(id), dData0);
                    break;
                case 14:
                    algo = new Actions.CreateTDispatch(StaticDataFactory.Instance.GetSData<ActionsSData.CreateFatAlgorithmSData>(id), dData0);
                    break;
                case 15:
                    algo = new Actions.CreateTrigger(StaticDataFactory.Instance.GetSData<ActionsSData.CreateFatAlgorithmSData>(id), dData0);
                    break;
                case 16:
                    algo = new Actions.LogMessage(StaticDataFactory.Instance.GetSData<ActionsSData.LogMessageSData>(id), dData0);
                    break;
                case 17:
                    algo = new VariableModifierAction(StaticDataFactory.Instance.GetSData<VariableModifierActionSData>(id), dData0);
                    break;
                // Function (123), Variable (122) and BaseConstant (18) share BaseConstantSData.
                // The order of cases in a switch does not affect matching, so 123 and 122 sitting
                // above 18 changes nothing.
                case 123:
                    algo = new Function(StaticDataFactory.Instance.GetSData<BaseConstantSData>(id), dData0);
                    break;
                case 122:
                    algo = new Variable(StaticDataFactory.Instance.GetSData<BaseConstantSData>(id), dData0);
                    break;
                case 18:
                    algo = new BaseConstant(StaticDataFactory.Instance.GetSData<BaseConstantSData>(id), dData0);
                    break;
                case 20:
                    algo = new MoveToTargetTrajectoryDDataSource(StaticDataFactory.Instance.GetSData<MoveToTargetTrajectoryDDataSourceSData>(id), dData0);
                    break;
                case 21:
                    algo = new PointTrajectoryDDataSource(StaticDataFactory.Instance.GetSData<PointTrajectoryDDataSourceSData>(id), dData0);
                    break;
                case 22:
                    algo = new TrajectoryNormalDDataSource(StaticDataFactory.Instance.GetSData<TrajectoryNormalDDataSourceSData>(id), dData0);
                    break;
                case 23:
                    algo = new TranslatedTrajectoryDDataSource(StaticDataFactory.Instance.GetSData<TranslatedTrajectoryDDataSourceSData>(id), dData0);
                    break;
                case 24:
                    algo = new TwoPointsTrajectoryDDataSource(StaticDataFactory.Instance.GetSData<TwoPointsTrajectoryDDataSourceSData>(id), dData0);
                    break;
                case 25:
                    algo = new UniversalTargetConstructorDDataSource(StaticDataFactory.Instance.GetSData<UniversalTargetConstructorDDataSourceSData>(id), dData0);
                    break;
                case 26:
                    algo = new DDataCopy(StaticDataFactory.Instance.GetSData<DDataCopySData>(id), dData0);
                    break;
                // DDataSource asks for the base StaticData type, so the cached record for this id
                // is returned to it whatever its concrete type.
                case 27:
                    algo = new DDataSource(StaticDataFactory.Instance.GetSData<StaticData>(id), dData0);
                    break;
                case 28:
                    algo = new HPChangeByConstantsDDataSource(StaticDataFactory.Instance.GetSData<HPChangeByConstantsDDataSourceSData>(id), dData0);
                    break;
                // The numbering skips 29, which none of the three builders handles, so an id with
                // TypeId 29 falls to the default branch here.
                case 30:
                    algo = new HPChangeByValueDDataSource(StaticDataFactory.Instance.GetSData<HPChangeByValueDDataSourceSData>(id), dData0);
                    break;
                case 31:
                    algo = new SpawnOwnerDDataSource(StaticDataFactory.Instance.GetSData<SpawnOwnerDDataSourceSData>(id), dData0);
                    break;
                case 32:
                    algo = new TimeDDataSource(StaticDataFactory.Instance.GetSData<TimeDDataSourceSData>(id), dData0);
                    break;
                case 33:
                    algo = new UniversalTargetDDataSource(StaticDataFactory.Instance.GetSData<UniversalTargetDDataSourceSData>(id), dData0);
                    break;
                // FatAlgorithmContext is built here as a plain algorithm, through this
                // single-provider path and not through BuildFat.
                case 34:
                    algo = new FatAlgorithmContext(StaticDataFactory.Instance.GetSData<FatAlgorithmContextSData>(id), dData0);
                    break;
                case 78:
                    algo = new Predicates.And(StaticDataFactory.Instance.GetSData<DoublePredicateSData>(id), dData0);
                    break;
                case 79:
                    algo = new Predicates.Distance(StaticDataFactory.Instance.GetSData<DistanceSData>(id), dData0);
                    break;
                case 80:
                    algo = new Predicates.RuneIsEnabled(StaticDataFactory.Instance.GetSData<RuneIsEnabledSData>(id), dData0);
                    break;
                case 81:
                    algo = new Predicates.VariableIs(StaticDataFactory.Instance.GetSData<VariableIsSData>(id), dData0);
                    break;
                case 82:
                    algo = new Predicates.FormulaPredicate(StaticDataFactory.Instance.GetSData<FormulaPredicateSData>(id), dData0);
                    break;
                case 83:
                    algo = new Predicates.GeomPredicates.CircleGeomPredicate(StaticDataFactory.Instance.GetSData<CircleGeomPredicateSData>(id), dData0);
                    break;
                case 84:
                    algo = new Predicates.GeomPredicates.CircleSectorGeomPredicate(StaticDataFactory.Instance.GetSData<CircleSectorGeomPredicateSData>(id), dData0);
                    break;
                case 85:
                    algo = new Predicates.GeomPredicates.RectGeomPredicate(StaticDataFactory.Instance.GetSData<RectGeomPredicateSData>(id), dData0);
                    break;
                case 86:
                    algo = new Predicates.GeomPredicates.TrueGeomPredicate(StaticDataFactory.Instance.GetSData<TrueGeomPredicateSData>(id), dData0);
                    break;
                case 87:
                    algo = new Predicates.Not(StaticDataFactory.Instance.GetSData<SinglePredicateSData>(id), dData0);
                    break;
                case 88:
                    algo = new Predicates.Or(StaticDataFactory.Instance.GetSData<DoublePredicateSData>(id), dData0);
                    break;
                case 89:
                    algo = new Predicates.True(StaticDataFactory.Instance.GetSData<PredicateSData>(id), dData0);
                    break;
                // Cases 90–95 are one-argument predicates sharing Predicate1SData. Cases 97–100
                // below are two-argument ones sharing Predicate2SData.
                case 90:
                    algo = new Predicates.IsHero(StaticDataFactory.Instance.GetSData<Predicate1SData>(id), dData0);
                    break;
                case 91:
                    algo = new Predicates.IsMinion(StaticDataFactory.Instance.GetSData<Predicate1SData>(id), dData0);
                    break;
                case 92:
                    algo = new Predicates.IsNeutral(StaticDataFactory.Instance.GetSData<Predicate1SData>(id), dData0);
                    break;
                case 93:
                    algo = new Predicates.IsSpawn(StaticDataFactory.Instance.GetSData<Predicate1SData>(id), dData0);
                    break;
                case 94:
                    algo = new Predicates.IsTower(StaticDataFactory.Instance.GetSData<Predicate1SData>(id), dData0);
                    break;
                case 95:
                    algo = new Predicates.IsUntargetable(StaticDataFactory.Instance.GetSData<Predicate1SData>(id), dData0);
                    break;
                case 96:
                    algo = new Predicates.HasStatus(StaticDataFactory.Instance.GetSData<HasStatusSData>(id), dData0);
                    break;
                case 97:
                    algo = new Predicates.IsAlly(StaticDataFactory.Instance.GetSData<Predicate2SData>(id), dData0);
                    break;
                case 98:
                    algo = new Predicates.IsEnemy(StaticDataFactory.Instance.GetSData<Predicate2SData>(id), dData0);
                    break;
                case 99:
                    algo = new Predicates.IsSpawnedBy(StaticDataFactory.Instance.GetSData<Predicate2SData>(id), dData0);
                    break;
                case 100:
                    algo = new Predicates.Self(StaticDataFactory.Instance.GetSData<Predicate2SData>(id), dData0);
                    break;
                // Cases 101–107 build rune parameters, one class and one record type for each
                // value type.
                case 101:
                    algo = new BoolRuneParameter(StaticDataFactory.Instance.GetSData<BoolRuneStaticData>(id), dData0);
                    break;
                case 102:
                    algo = new ByteRuneParameter(StaticDataFactory.Instance.GetSData<ByteRuneStaticData>(id), dData0);
                    break;
                case 103:
                    algo = new DeltaTimeRuneParameter(StaticDataFactory.Instance.GetSData<DeltaTimeRuneStaticData>(id), dData0);
                    break;
                case 104:
                    algo = new FloatRuneParameter(StaticDataFactory.Instance.GetSData<FloatRuneStaticData>(id), dData0);
                    break;
                case 105:
                    algo = new IntRuneParameter(StaticDataFactory.Instance.GetSData<IntRuneStaticData>(id), dData0);
                    break;
                case 106:
                    algo = new StringRuneParameter(StaticDataFactory.Instance.GetSData<StringRuneStaticData>(id), dData0);
                    break;
                case 107:
                    algo = new Vector3RuneParameter(StaticDataFactory.Instance.GetSData<Vector3RuneStaticData>(id), dData0);
                    break;
                default:
                    // An unhandled TypeId trips the debug assertion unless suppressAssert is true.
                    // That includes the ids BuildFat owns (19, 108–121) and those the impact Build
                    // owns (35–77). Either way algo stays null and null is returned, so with
                    // suppressAssert set a caller can try an id here and move on to another
                    // builder without an assertion.
                    DBG.Diagnostics.Assert(suppressAssert);
                    break;
                }

                // A mismatched TAlgorithm yields null here instead of throwing, as a direct cast
                // would.
                return algo as TAlgorithm;
            }

            /// <summary>
            /// Builds a fat algorithm for TypeId 19 or 108–121, then finishes it in a fixed order.
            /// First it is registered with context, then dData0's DData context loads its external
            /// DData providers, and only then does LateConstruct run with dData0. The constructor
            /// runs before registration and before the provider load, so work that needs either of
            /// them can only happen in LateConstruct.
            /// </summary>
            public TAlgorithm BuildFat<TAlgorithm>(FatAlgorithmContext context, AlgorithmID id, IFatAlgorithmContextProvider dData0, bool suppressAssert = false) where TAlgorithm : FatAlgorithm
            {
                // Typed as FatAlgorithm, because Registrate and LateConstruct below are called on
                // it.
                FatAlgorithm algo = null;

                switch (id.TypeId)
                {
                // FDispatch is the only fat algorithm outside the 108–121 block.
                case 19:
                    algo = new FDispatch(StaticDataFactory.Instance.GetSData<FDispatchSData>(id), dData0);
                    break;
                // Cases 108 and 109 build statuses; MoveStatus has its own record type, and
                // BaseStatus uses BaseStatusSData.
                case 108:
                    algo = new BaseStatus(StaticDataFactory.Instance.GetSData<BaseStatusSData>(id), dData0);
                    break;
                case 109:
                    algo = new MoveStatus(StaticDataFactory.Instance.GetSData<MoveStatusSData>(id), dData0);
                    break;
                // Cases 110–115 build targeted dispatches. Each one has a dedicated record type
                // matching its class.
                case 110:
                    algo = new TDispatches.ContiniousFixedTargetTDispatch(StaticDataFactory.Instance.GetSData<ContiniousFixedTargetTDispatchSData>(id), dData0);
                    break;
                case 111:
                    algo = new TDispatches.ContiniousMultiTargetTDispatch(StaticDataFactory.Instance.GetSData<ContiniousMultiTargetTDispatchSData>(id), dData0);
                    break;
                case 112:
                    algo = new TDispatches.InstantaneousFixedTargetTDispatch(StaticDataFactory.Instance.GetSData<InstantaneousFixedTargetTDispatchSData>(id), dData0);
                    break;
                case 113:
                    algo = new TDispatches.InstantaneousMultiTargetTDispatch(StaticDataFactory.Instance.GetSData<InstantaneousMultiTargetTDispatchSData>(id), dData0);
                    break;
                case 114:
                    algo = new TDispatches.SkillShotTDispatch(StaticDataFactory.Instance.GetSData<SkillShotTDispatchSData>(id), dData0);
                    break;
                case 115:
                    algo = new TDispatches.TargetChaseTDispatch(StaticDataFactory.Instance.GetSData<TargetChaseTDispatchSData>(id), dData0);
                    break;
                // VisualTDispatch reads the base TDispatchSData rather than a dedicated record
                // type.
                case 116:
                    algo = new VisualTDispatch(StaticDataFactory.Instance.GetSData<TDispatchSData>(id), dData0);
                    break;
                // Cases 117–121 build event triggers. ApplyStatus, Killing and LethalDamage
                // triggers share LogicEventTriggerSData; ChangeHPTrigger has its own record type,
                // and LevelUpTrigger reads the base BaseEventTriggerSData.
                case 117:
                    algo = new ApplyStatusTrigger(StaticDataFactory.Instance.GetSData<LogicEventTriggerSData>(id), dData0);
                    break;
                case 118:
                    algo = new ChangeHPTrigger(StaticDataFactory.Instance.GetSData<ChangeHPTriggerSData>(id), dData0);
                    break;
                case 119:
                    algo = new KillingTrigger(StaticDataFactory.Instance.GetSData<LogicEventTriggerSData>(id), dData0);
                    break;
                case 120:
                    algo = new LethalDamageTrigger(StaticDataFactory.Instance.GetSData<LogicEventTriggerSData>(id), dData0);
                    break;
                case 121:
                    algo = new LevelUpTrigger(StaticDataFactory.Instance.GetSData<BaseEventTriggerSData>(id), dData0);
                    break;
                default:
                    // As in Build, this asserts unless suppressAssert is set and leaves algo null.
                    // Unlike Build, execution then continues into registration and the provider
                    // load.
                    DBG.Diagnostics.Assert(suppressAssert);
                    break;
                }

                // Only LateConstruct is guarded by a null check, so after an unhandled id
                // Registrate is still called, with null.
                context.Registrate(algo);
                // Runs on every call after registration, whether or not a case matched. The load
                // therefore happens with the new algorithm already in context.
                dData0.DDataContext.LoadExtDDataProvidersFromSDataLokingToCurrentContext();

                // Skips LateConstruct when no case matched, since there is no object to finish.
                if (algo != null)
                {
                    // The last construction step; it runs after the algorithm is registered and
                    // the providers are loaded.
                    algo.LateConstruct(dData0);
                }

                // The cast comes after registration and LateConstruct. A mismatched TAlgorithm
                // therefore hands the caller null while the built algorithm stays registered in
                // context.
                return algo as TAlgorithm;
            }

            /// <summary>
            /// Builds an impact or impact holder for TypeId 35–77. Each constructor receives the
            /// context provider, status info, unit provider and server world provider in that fixed
            /// order. Like the single-provider Build, it does no registration or late construction,
            /// and it returns null for an unhandled id or a type mismatch.
            /// </summary>
            public TAlgorithm Build<TAlgorithm>(AlgorithmID id, IFatAlgorithmContextProvider dData0, IStatusInfo dData1, IUnitProvider dData2, IServerWorldProvider dData3, bool suppressAssert = false) where TAlgorithm : Algorithm
            {
                Algorithm algo = null;

                switch (id.TypeId)
                {
                // Charm, Fear and Taunt share ControllerSlaveStrategySData; Panic in case 37 has
                // its own PanicStrategySData.
                case 35:
                    algo = new Impacts.Charm(StaticDataFactory.Instance.GetSData<ControllerSlaveStrategySData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 36:
                    algo = new Impacts.Fear(StaticDataFactory.Instance.GetSData<ControllerSlaveStrategySData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 37:
                    algo = new Impacts.Panic(StaticDataFactory.Instance.GetSData<PanicStrategySData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 38:
                    algo = new Impacts.Taunt(StaticDataFactory.Instance.GetSData<ControllerSlaveStrategySData>(id), dData0, dData1, dData2, dData3);
                    break;
                // Many impacts here read the plain ImpactSData and carry no extra configuration in
                // their record. These are Blind, CatchLethalDamage, Hide, Invisibility,
                // Invulnerability, Knockup, Root, Silence, Stasis, Stun, Unaffectable,
                // Uncontrollable, Untargetable, VisibleInBush and ResetAbilitySlotsReplacement.
                case 39:
                    algo = new Impacts.Blind(StaticDataFactory.Instance.GetSData<ImpactSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 40:
                    algo = new Impacts.CatchLethalDamage(StaticDataFactory.Instance.GetSData<ImpactSData>(id), dData0, dData1, dData2, dData3);
                    break;
                // DamageAmplify and DamageReduce read the same DamageModifySData record type.
                case 41:
                    algo = new Impacts.DamageAmplify(StaticDataFactory.Instance.GetSData<DamageModifySData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 42:
                    algo = new Impacts.DamageReduce(StaticDataFactory.Instance.GetSData<DamageModifySData>(id), dData0, dData1, dData2, dData3);
                    break;
                // Singularity reads a position-based force field record, while Wind in case 44
                // reads a direction-based one.
                case 43:
                    algo = new Impacts.Singularity(StaticDataFactory.Instance.GetSData<PositionForceFieldSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 44:
                    algo = new Impacts.Wind(StaticDataFactory.Instance.GetSData<DirectionForceFieldSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 45:
                    algo = new Impacts.HealReduce(StaticDataFactory.Instance.GetSData<HealModifySData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 46:
                    algo = new Impacts.Hide(StaticDataFactory.Instance.GetSData<ImpactSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 47:
                    algo = new Impacts.Immunity(StaticDataFactory.Instance.GetSData<ImmunitySData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 48:
                    algo = new Impacts.Invisibility(StaticDataFactory.Instance.GetSData<ImpactSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 49:
                    algo = new Impacts.Invulnerability(StaticDataFactory.Instance.GetSData<ImpactSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 50:
                    algo = new Impacts.Knockup(StaticDataFactory.Instance.GetSData<ImpactSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 51:
                    algo = new Impacts.PlayAnimation(StaticDataFactory.Instance.GetSData<PlayAnimationSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 52:
                    algo = new Impacts.Polymorph(StaticDataFactory.Instance.GetSData<PolymorphSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 53:
                    algo = new Impacts.Root(StaticDataFactory.Instance.GetSData<ImpactSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 54:
                    algo = new Impacts.Rotate(StaticDataFactory.Instance.GetSData<RotateSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 55:
                    algo = new Impacts.RpgParameterModifier(StaticDataFactory.Instance.GetSData<RpgParameterModifierSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 56:
                    algo = new Impacts.Shield(StaticDataFactory.Instance.GetSData<ShieldSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 57:
                    algo = new Impacts.Silence(StaticDataFactory.Instance.GetSData<ImpactSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 58:
                    algo = new Impacts.Stasis(StaticDataFactory.Instance.GetSData<ImpactSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 59:
                    algo = new Impacts.StatusImmunity(StaticDataFactory.Instance.GetSData<StatusImmunitySData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 60:
                    algo = new Impacts.Stun(StaticDataFactory.Instance.GetSData<ImpactSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 61:
                    algo = new Impacts.Unaffectable(StaticDataFactory.Instance.GetSData<ImpactSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 62:
                    algo = new Impacts.Uncontrollable(StaticDataFactory.Instance.GetSData<ImpactSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 63:
                    algo = new Impacts.Untargetable(StaticDataFactory.Instance.GetSData<ImpactSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 64:
                    algo = new Impacts.VisibleInBush(StaticDataFactory.Instance.GetSData<ImpactSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 65:
                    algo = new Impacts.AbilityCooldownModifier(StaticDataFactory.Instance.GetSData<AbilityCooldownModifierSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 66:
                    algo = new Impacts.AbilitySignalAndComplete(StaticDataFactory.Instance.GetSData<AbilitySignalAndCompleteSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 67:
                    algo = new Impacts.AbilitySlotReplace(StaticDataFactory.Instance.GetSData<AbilitySlotReplaceSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 68:
                    algo = new Impacts.ChangeHP(StaticDataFactory.Instance.GetSData<ChangeHPSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 69:
                    algo = new Impacts.Dispell(StaticDataFactory.Instance.GetSData<DispellSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 70:
                    algo = new Impacts.ResetAbilitySlotsReplacement(StaticDataFactory.Instance.GetSData<ImpactSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 71:
                    algo = new Impacts.ResetAbilityToCooldown(StaticDataFactory.Instance.GetSData<ResetAbilityToCooldownSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 72:
                    algo = new Impacts.ResetAbilityToGlobalCooldown(StaticDataFactory.Instance.GetSData<ResetAbilityToGlobalCooldownSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 73:
                    algo = new Impacts.Summon(StaticDataFactory.Instance.GetSData<SummonSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 74:
                    algo = new Impacts.Terminate(StaticDataFactory.Instance.GetSData<TerminateSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 75:
                    algo = new Impacts.VariableModifierImpact(StaticDataFactory.Instance.GetSData<VariableModifierImpactSData>(id), dData0, dData1, dData2, dData3);
                    break;
                // The two impact holders are built through this same four-provider path, although
                // their classes are outside the Impacts namespace.
                case 76:
                    algo = new ContinuousImpactHolder(StaticDataFactory.Instance.GetSData<ContinuousImplactHolderSData>(id), dData0, dData1, dData2, dData3);
                    break;
                case 77:
                    algo = new InstantaneousImpactHolder(StaticDataFactory.Instance.GetSData<InstantaneousImpactHolderSData>(id), dData0, dData1, dData2, dData3);
                    break;
                default:
                    // Same handling as the other builders: asserts unless suppressAssert is set,
                    // and returns null.
                    DBG.Diagnostics.Assert(suppressAssert);
                    break;
                }

                // Null for an unhandled id or when the built impact is not a TAlgorithm.
                return algo as TAlgorithm; 
            }
        }

        protected partial class StaticDataFactory
        {
            /// <summary>
            /// Static but not ThreadStatic, so every thread sees the same value. SetDataProvider
            /// writes it, and a thread's factory reads it once, in its constructor.
            /// </summary>
            private static BlobDataProvider mDataProvider;

            /// <summary>
            /// Built once per instance from the provider's data and never replaced. The ability
            /// lookups below forward straight to it.
            /// </summary>
            private readonly AlgorythmDataConstructor mDataConstructor;

            /// <summary>
            /// Keyed by AlgorithmID alone, not by the requested record type. It lives as long as
            /// this thread's instance and is emptied only by SetDataProvider on the thread that
            /// owns it.
            /// </summary>
            private readonly Dictionary<AlgorithmID, StaticData> mCachedStaticDatas = new Dictionary<AlgorithmID, StaticData>();

            /// <summary>
            /// ThreadStatic gives each thread that reads Instance its own factory, data constructor
            /// and cache, built on that thread's first access. The null initializer matches the
            /// default value every thread starts with.
            /// </summary>
            [ThreadStatic]
            private static StaticDataFactory mInstance = null;

            /// <summary>
            /// Private, so Instance is the only place a factory is created.
            /// </summary>
            private StaticDataFactory()
            {
                // Fires when no provider has been set before this thread's first Instance access.
                DBG.Diagnostics.Assert(mDataProvider != null, "BlobDataProvider is null");

                // With no provider, the data constructor is given null data instead of the
                // construction failing here.
                mDataConstructor = new AlgorythmDataConstructor( mDataProvider != null ? mDataProvider.GetData() : null );
            }

            public static StaticDataFactory Instance
            {
                // Creates the factory lazily on first access; it is per thread, so no cross-thread
                // check is involved.
                get { return mInstance ?? (mInstance = new StaticDataFactory()); }
            }

            public static void SetDataProvider(BlobDataProvider dataProvider)
            {
                // Must come before the Instance access below. If this thread has no factory yet,
                // that access constructs one, and it has to see the new provider; with the order
                // reversed it would read the old, possibly null, provider.
                mDataProvider = dataProvider;

                // Clears only the calling thread's cache. mDataConstructor is readonly, so an
                // existing instance keeps the constructor built from whatever provider was set
                // when it was created. Instances on other threads keep their caches too.
                Instance.mCachedStaticDatas.Clear();
            }

            /// <summary>
            /// Forwards to the data constructor without caching; the bool reports whether the
            /// lookup succeeded, and both ids come back through the out parameters.
            /// </summary>
            public bool GetAbilityAlgorithmId(int id, out AlgorithmID abilityId, out AlgorithmID abilityContexId)
            {
                return mDataConstructor.GetAbilityAlgorithmId(id, out abilityId, out abilityContexId); 
            }

            /// <summary>
            /// Name-to-id lookup, forwarded uncached.
            /// </summary>
            public int GetAbilityId(string name)
            {
                return mDataConstructor.GetAbilityId(name);
            }

            /// <summary>
            /// Id-to-name lookup, forwarded uncached.
            /// </summary>
            public string GetAbilityName(int id)
            {
                return mDataConstructor.GetAbilityName(id);
            }

            /// <summary>
            /// Forwards the flags lookup; the bool reports whether flags were found for the id.
            /// </summary>
            public bool GetAbilityFlags(int id, out uint flags)
            {
                return mDataConstructor.GetAbilityFlags(id, out flags); 
            }

            /// <summary>
            /// Returns the static data record for id, building it at most once per thread and id.
            /// Because the cache key ignores TSData, a later request for the same id with a
            /// different type gets the cached object through an as cast. Example: if id A was first
            /// built as ImpactSData, GetSData&lt;ImpactSData&gt;(A) and
            /// GetSData&lt;StaticData&gt;(A) both return that object, while
            /// GetSData&lt;ShieldSData&gt;(A) returns null unless that object is a ShieldSData.
            /// </summary>
            public TSData GetSData<TSData>(AlgorithmID id) where TSData: StaticData
            {
                StaticData staticData;
                if ( mCachedStaticDatas.TryGetValue(id, out staticData))
                {
                    // A cached entry is returned as stored, never rebuilt for the new TSData.
                    return staticData as TSData;
                }

                // On a miss, the record is built for the requested TSData.
                staticData = BuildInternal<TSData>(id);

                // Whatever is built, null included, is stored and returned on later hits without
                // rebuilding. Add cannot meet an existing key here because TryGetValue just missed
                // on this thread's own dictionary.
                mCachedStaticDatas.Add(id,staticData);

                // Same as cast as on a hit, so the first caller also gets null if the built record
                // is not a TSData.
                return staticData as TSData;
            }
        }
    }
}
