/*
 * Holds battle static-data records, such as impacts, predicates, geometric area predicates and
 * statuses, plus a resource key and a respawn-time table, all nested in Common. The records read
 * and write themselves through a Serialize method that takes an IBinarySerializer, so one method
 * serves both loading and saving. The constructors that take a serializer pass it up to their base
 * constructors, and the StaticData and ResourceData constructors call the virtual Serialize, so
 * the most derived override runs. Each override calls base.Serialize first, so stream order runs
 * from the root class down to the most derived one. Enum fields travel through a numeric temporary
 * that is copied back after the call.
 */
namespace Shared.Battle
{
    using Shared;
    using Shared.BinarySerializer;
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    public abstract partial class Common
    {
        protected partial class ResetAbilityToCooldownSData : ImpactSData, IDataStruct, IImpactSData, IResetAbilityToCooldownSData, Common.IStaticData
        {
            /// <summary>
            /// Handles the inherited impact fields first, then SlotType, SlotTypeIds and Cooldown
            /// in that order. SlotType goes through an int temporary, so the int overload of Add
            /// sets its width in the stream. After the call the value is cut to a byte before the
            /// enum cast, so an int of 300 in the stream would come back as 44.
            /// </summary>
            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                int src = (byte) this.SlotType;
                dst.Add(ref src);
                this.SlotType = (AbilitySlotType) (byte) src;
                dst.Add(ref this.SlotTypeIds);
                dst.Add(ref this.Cooldown);
                return true;
            }
        }

        /// <summary>
        /// Impact record holding a slot type and a list of slot type ids but no cooldown value. Its
        /// stream layout is the base impact fields, then SlotType, then SlotTypeIds.
        /// </summary>
        [Guid("B3FD7CB6-5814-4621-BC35-C2B50A8BF2F9")]
        protected class ResetAbilityToGlobalCooldownSData : ImpactSData, IDataStruct, IImpactSData, IResetAbilityToGlobalCooldownSData, Common.IStaticData
        {
            public AbilitySlotType SlotType;
            public int[] SlotTypeIds;

            public ResetAbilityToGlobalCooldownSData(IBinarySerializer src) : base(src)
            {
            }

            AbilitySlotType IResetAbilityToGlobalCooldownSData.SlotType =>
                this.SlotType;

            /// <summary>
            /// Returns the array itself typed as IList&lt;int&gt;, so a null array shows as null.
            /// Element writes through the list change this record, and Add or Remove on it throw
            /// because arrays have a fixed size.
            /// </summary>
            IList<int> IResetAbilityToGlobalCooldownSData.SlotTypeIds =>
                this.SlotTypeIds;

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                // Uses the same int-then-byte round trip as the cooldown variant, so both records
                // store SlotType with the same width.
                int src = (byte) this.SlotType;
                dst.Add(ref src);
                this.SlotType = (AbilitySlotType) (byte) src;
                dst.Add(ref this.SlotTypeIds);
                return true;
            }
        }

        /// <summary>
        /// Five independent boolean flags serialized in declaration order. It has no serializer
        /// constructor; SummonSData carries it as its Restrictions field and serializes it through
        /// the generic Add after its own scalar fields.
        /// </summary>
        protected class InitRestrictions : IDataStruct, IInitRestrictions
        {
            public bool NoSelfMove;
            public bool NoForceMove;
            public bool Uncontrollable;
            public bool Untargetable;
            public bool Unaffectable;

            bool IInitRestrictions.NoSelfMove =>
                this.NoSelfMove;

            bool IInitRestrictions.NoForceMove =>
                this.NoForceMove;

            bool IInitRestrictions.Uncontrollable =>
                this.Uncontrollable;

            bool IInitRestrictions.Untargetable =>
                this.Untargetable;

            bool IInitRestrictions.Unaffectable =>
                this.Unaffectable;

            /// <summary>
            /// True as soon as any one of the five flags is set, and false only when all five are
            /// false.
            /// </summary>
            bool IInitRestrictions.HasRestrictions =>
                this.NoSelfMove || (this.NoForceMove || (this.Uncontrollable || (this.Untargetable || this.Unaffectable)));

            /// <summary>
            /// The order of these five Adds is the stream format. Reordering them or inserting a
            /// new flag in the middle would shift every later value when reading older data.
            /// </summary>
            public bool Serialize(IBinarySerializer dst)
            {
                dst.Add(ref this.NoSelfMove);
                dst.Add(ref this.NoForceMove);
                dst.Add(ref this.Uncontrollable);
                dst.Add(ref this.Untargetable);
                dst.Add(ref this.Unaffectable);
                return true;
            }
        }

        /// <summary>
        /// Impact record whose stream layout after the base impact fields is UnitDescriptionID
        /// (short), Strategy (byte), ViewDirection (byte), TimeToLife, TrajectoryProviderId and
        /// finally the nested Restrictions record.
        /// </summary>
        [Guid("BD1ECA2D-DEF4-4FA7-A4B6-D10CA60C52D9")]
        protected class SummonSData : ImpactSData, IDataStruct, IImpactSData, ISummonSData, Common.IStaticData
        {
            public short UnitDescriptionID;
            public StrategyType Strategy;
            public SpawnViewDirection ViewDirection;
            public AlgorithmID TimeToLife;
            public int TrajectoryProviderId;
            public InitRestrictions Restrictions;

            public SummonSData(IBinarySerializer src) : base(src)
            {
            }

            short ISummonSData.UnitDescriptionID =>
                this.UnitDescriptionID;

            StrategyType ISummonSData.Strategy =>
                this.Strategy;

            SpawnViewDirection ISummonSData.ViewDirection =>
                this.ViewDirection;

            AlgorithmID ISummonSData.TimeToLife =>
                this.TimeToLife;

            int ISummonSData.TrajectoryProviderId =>
                this.TrajectoryProviderId;

            InitRestrictions ISummonSData.Restrictions =>
                this.Restrictions;

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                dst.Add(ref this.UnitDescriptionID);
                // Strategy and ViewDirection use byte temporaries and so the byte overload of Add,
                // unlike SlotType in the reset records, which uses an int. The assignment back
                // after each Add is what stores a value that was read.
                byte src = (byte) this.Strategy;
                dst.Add(ref src);
                this.Strategy = (StrategyType) src;
                byte viewDirection = (byte) this.ViewDirection;
                dst.Add(ref viewDirection);
                this.ViewDirection = (SpawnViewDirection) viewDirection;
                dst.Add(ref this.TimeToLife);
                dst.Add(ref this.TrajectoryProviderId);
                // The nested record comes last, so any field added to InitRestrictions changes
                // only the tail of this record's layout.
                dst.Add<InitRestrictions>(ref this.Restrictions);
                return true;
            }
        }

        /// <summary>
        /// Impact record written as the base impact fields, then DeathAnimationId as one byte, then
        /// the Signal string.
        /// </summary>
        [Guid("883972E9-2538-415B-A72C-89E2B6240180")]
        protected class TerminateSData : ImpactSData, IDataStruct, IImpactSData, ITerminateSData, Common.IStaticData
        {
            public byte DeathAnimationId;
            public string Signal;

            public TerminateSData(IBinarySerializer src) : base(src)
            {
            }

            byte ITerminateSData.DeathAnimationId =>
                this.DeathAnimationId;

            string ITerminateSData.Signal =>
                this.Signal;

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                dst.Add(ref this.DeathAnimationId);
                dst.Add(ref this.Signal);
                return true;
            }
        }

        /// <summary>
        /// Wraps a VariableModifierSData record, which is serialized by the generic Add right after
        /// the base impact fields. The interface exposes it typed as IVariableModifierSData.
        /// </summary>
        [Guid("89C2231D-6849-42C2-ACAB-2DF6BB09F4F4")]
        protected class VariableModifierImpactSData : ImpactSData, IDataStruct, IImpactSData, IVariableModifierImpactSData, Common.IStaticData
        {
            public VariableModifierSData ModifyData;

            public VariableModifierImpactSData(IBinarySerializer src) : base(src)
            {
            }

            IVariableModifierSData IVariableModifierImpactSData.ModifyData =>
                this.ModifyData;

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                dst.Add<VariableModifierSData>(ref this.ModifyData);
                return true;
            }
        }

        /// <summary>
        /// Status filter made of a name list, a StatusState and a uint of tag bits. It is
        /// serialized as Names, then State as one byte, then Tags.
        /// </summary>
        protected class StatusCheckParamsData : IDataStruct, IStatusCheckParams
        {
            public string[] Names;
            public StatusState State;
            public uint Tags;

            StatusState IStatusCheckParams.State =>
                this.State;

            uint IStatusCheckParams.Tags =>
                this.Tags;

            /// <summary>
            /// Any nonzero bit counts. For example, Tags of 0x4 gives true and Tags of 0 gives
            /// false.
            /// </summary>
            public bool HasTags =>
                this.Tags != 0;

            /// <summary>
            /// A null array and an empty array both report no names, which lets HasName skip the
            /// loop in either case.
            /// </summary>
            public bool HasNames =>
                (this.Names != null) && (this.Names.Length > 0);

            /// <summary>
            /// Scans Names in order and returns at the first entry equal to name under string ==,
            /// which is an ordinal, case-sensitive comparison. For example, Names {"Stun","Root"}
            /// gives true for "Root" but false for "root". When there are no names the result is
            /// false for any input, and a null name matches only a null entry.
            /// </summary>
            public bool HasName(string name)
            {
                if (this.HasNames)
                {
                    int index = 0;
                    int length = this.Names.Length;
                    while (index < length)
                    {
                        if (name == this.Names[index])
                        {
                            return true;
                        }
                        index++;
                    }
                }
                return false;
            }

            /// <summary>
            /// The stream order here is Names, State, Tags. State is cast through a byte, so only
            /// values that fit a byte survive a round trip.
            /// </summary>
            public bool Serialize(IBinarySerializer dst)
            {
                dst.Add(ref this.Names);
                byte src = (byte) this.State;
                dst.Add(ref src);
                this.State = (StatusState) src;
                dst.Add(ref this.Tags);
                return true;
            }
        }

        /// <summary>
        /// Predicate whose stream holds DataSource and DataSource2 from its bases, then Operation
        /// as one byte, then Value as a float. For example, a record read as 1, 2, op byte, 3.5
        /// yields DataSource 1, DataSource2 2 and Value 3.5.
        /// </summary>
        [Guid("850C2AD6-D9E5-4015-A8B7-71D49AA40AD8")]
        protected class DistanceSData : Predicate2SData, IDataStruct, IDistanceSData, IPredicate1SData, IPredicate2SData, IPredicateSData, Common.IStaticData
        {
            public CompareOperation Operation;
            public float Value;

            public DistanceSData(IBinarySerializer src) : base(src)
            {
            }

            CompareOperation IDistanceSData.Operation =>
                this.Operation;

            float IDistanceSData.Value =>
                this.Value;

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                byte src = (byte) this.Operation;
                dst.Add(ref src);
                this.Operation = (CompareOperation) src;
                dst.Add(ref this.Value);
                return true;
            }
        }

        /// <summary>
        /// Adds Predicate2 after the Predicate1 of SinglePredicateSData. PredicateSData writes
        /// nothing, so the stream is just the two algorithm ids in order.
        /// </summary>
        [Guid("730479A0-7FD4-4966-8572-4064C59F0506")]
        protected class DoublePredicateSData : SinglePredicateSData, IDataStruct, IDoublePredicateSData, IPredicateSData, ISinglePredicateSData, Common.IStaticData
        {
            public AlgorithmID Predicate2;

            public DoublePredicateSData(IBinarySerializer src) : base(src)
            {
            }

            AlgorithmID IDoublePredicateSData.Predicate2 =>
                this.Predicate2;

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                dst.Add(ref this.Predicate2);
                return true;
            }
        }

        /// <summary>
        /// Stored as DataSource, then UnitProviderId, then FormulaId, all as plain ints. FormulaId
        /// stays raw and is converted through ID&lt;IFunctionSet&gt;.DeserializeFrom on every read
        /// through the interface.
        /// </summary>
        [Guid("4D774539-5AB8-433C-826C-DB313908131B")]
        protected class FormulaPredicateSData : Predicate1SData, IDataStruct, IFormulaPredicateSData, IPredicate1SData, IPredicateSData, Common.IStaticData
        {
            public int UnitProviderId;
            public int FormulaId;

            public FormulaPredicateSData(IBinarySerializer src) : base(src)
            {
            }

            int IFormulaPredicateSData.UnitProviderId =>
                this.UnitProviderId;

            /// <summary>
            /// The conversion runs on each access, so callers that read it often get a freshly
            /// built ID each time.
            /// </summary>
            ID<IFunctionSet> IFormulaPredicateSData.FormulaId =>
                ID<IFunctionSet>.DeserializeFrom(this.FormulaId);

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                dst.Add(ref this.UnitProviderId);
                dst.Add(ref this.FormulaId);
                return true;
            }
        }

        /// <summary>
        /// Root of the geometric predicates. It adds no fields and keeps the StaticData Serialize,
        /// so on its own it reads and writes nothing.
        /// </summary>
        [Guid("5DEF5D5F-ECC4-4694-B77A-4286274F89CC")]
        protected class BaseGeomPredicateSData : StaticData, IDataStruct, IBaseGeomPredicateSData, Common.IStaticData
        {
            public BaseGeomPredicateSData(IBinarySerializer src) : base(src)
            {
            }
        }

        /// <summary>
        /// Circle area. Its layout is TrajectoryProviderId, Dx and Dy from
        /// TrajectoryGeomPredicateSData, then Radius.
        /// </summary>
        [Guid("B0325598-CFA8-4711-B1AF-F1B4433E962D")]
        protected class CircleGeomPredicateSData : TrajectoryGeomPredicateSData, IDataStruct, IBaseGeomPredicateSData, ICircleGeomPredicateSData, ITrajectoryGeomPredicateSData, Common.IStaticData
        {
            public AlgorithmID Radius;

            public CircleGeomPredicateSData(IBinarySerializer src) : base(src)
            {
            }

            AlgorithmID ICircleGeomPredicateSData.Radius =>
                this.Radius;

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                dst.Add(ref this.Radius);
                return true;
            }
        }

        /// <summary>
        /// Circle sector that extends the circle. The full layout is TrajectoryProviderId, Dx, Dy,
        /// Radius, Angle, Rotation, so a sector and a circle share their first four values.
        /// </summary>
        [Guid("7AB38F9F-FDBF-42CE-9158-C6BE9235F07B")]
        protected class CircleSectorGeomPredicateSData : CircleGeomPredicateSData, IDataStruct, IBaseGeomPredicateSData, ICircleGeomPredicateSData, ICircleSectorGeomPredicateSData, ITrajectoryGeomPredicateSData, Common.IStaticData
        {
            public AlgorithmID Angle;
            public AlgorithmID Rotation;

            public CircleSectorGeomPredicateSData(IBinarySerializer src) : base(src)
            {
            }

            AlgorithmID ICircleSectorGeomPredicateSData.Angle =>
                this.Angle;

            AlgorithmID ICircleSectorGeomPredicateSData.Rotation =>
                this.Rotation;

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                dst.Add(ref this.Angle);
                dst.Add(ref this.Rotation);
                return true;
            }
        }

        /// <summary>
        /// Rectangle area. After the trajectory fields it stores Rotation, Width and Height, with
        /// Rotation first here, whereas the sector stores Rotation last.
        /// </summary>
        [Guid("11BA61F5-0184-4084-8146-154854CD1634")]
        protected class RectGeomPredicateSData : TrajectoryGeomPredicateSData, IDataStruct, IBaseGeomPredicateSData, IRectGeomPredicateSData, ITrajectoryGeomPredicateSData, Common.IStaticData
        {
            public AlgorithmID Rotation;
            public AlgorithmID Width;
            public AlgorithmID Height;

            public RectGeomPredicateSData(IBinarySerializer src) : base(src)
            {
            }

            AlgorithmID IRectGeomPredicateSData.Rotation =>
                this.Rotation;

            AlgorithmID IRectGeomPredicateSData.Width =>
                this.Width;

            AlgorithmID IRectGeomPredicateSData.Height =>
                this.Height;

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                dst.Add(ref this.Rotation);
                dst.Add(ref this.Width);
                dst.Add(ref this.Height);
                return true;
            }
        }

        /// <summary>
        /// Base of the shaped geometric predicates. Because BaseGeomPredicateSData writes nothing,
        /// TrajectoryProviderId, Dx and Dy are the first values of every circle, sector and
        /// rectangle record.
        /// </summary>
        [Guid("A70B7939-3127-4BCA-9AAA-4F5CB40AF0E0")]
        protected class TrajectoryGeomPredicateSData : BaseGeomPredicateSData, IDataStruct, IBaseGeomPredicateSData, ITrajectoryGeomPredicateSData, Common.IStaticData
        {
            public int TrajectoryProviderId;
            public AlgorithmID Dx;
            public AlgorithmID Dy;

            public TrajectoryGeomPredicateSData(IBinarySerializer src) : base(src)
            {
            }

            int ITrajectoryGeomPredicateSData.TrajectoryProviderId =>
                this.TrajectoryProviderId;

            AlgorithmID ITrajectoryGeomPredicateSData.Dx =>
                this.Dx;

            AlgorithmID ITrajectoryGeomPredicateSData.Dy =>
                this.Dy;

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                dst.Add(ref this.TrajectoryProviderId);
                dst.Add(ref this.Dx);
                dst.Add(ref this.Dy);
                return true;
            }
        }

        /// <summary>
        /// Geometric predicate with no data of its own. Its override only calls base, so its stream
        /// is identical to that of BaseGeomPredicateSData, which is empty.
        /// </summary>
        [Guid("A4DC7F35-4617-4A65-90FC-1CB4B6D5A1C3")]
        protected class TrueGeomPredicateSData : BaseGeomPredicateSData, IDataStruct, IBaseGeomPredicateSData, ITrueGeomPredicateSData, Common.IStaticData
        {
            public TrueGeomPredicateSData(IBinarySerializer src) : base(src)
            {
            }

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                return true;
            }
        }

        /// <summary>
        /// Predicate carrying two data sources from its bases followed by a nested
        /// StatusCheckParamsData, which is read last through the generic Add.
        /// </summary>
        [Guid("3BB5AED0-DFB6-48AB-945E-2DAF5B281125")]
        protected class HasStatusSData : Predicate2SData, IDataStruct, IHasStatusSData, IPredicate1SData, IPredicate2SData, IPredicateSData, Common.IStaticData
        {
            public StatusCheckParamsData StatusParams;

            public HasStatusSData(IBinarySerializer src) : base(src)
            {
            }

            IStatusCheckParams IHasStatusSData.StatusParams =>
                this.StatusParams;

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                dst.Add<StatusCheckParamsData>(ref this.StatusParams);
                return true;
            }
        }

        /// <summary>
        /// Adds one int, DataSource. Since PredicateSData adds nothing to StaticData, DataSource is
        /// the first value of every one-source and two-source predicate.
        /// </summary>
        [Guid("6C9DECD0-2559-48E6-A876-C440DB1259DE")]
        protected class Predicate1SData : PredicateSData, IDataStruct, IPredicate1SData, IPredicateSData, Common.IStaticData
        {
            public int DataSource;

            public Predicate1SData(IBinarySerializer src) : base(src)
            {
            }

            int IPredicate1SData.DataSource =>
                this.DataSource;

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                dst.Add(ref this.DataSource);
                return true;
            }
        }

        /// <summary>
        /// Extends the one-source predicate with DataSource2, written right after DataSource.
        /// </summary>
        [Guid("D71EA7C0-DCBD-4381-8186-8E2ACD164B96")]
        protected class Predicate2SData : Predicate1SData, IDataStruct, IPredicate1SData, IPredicate2SData, IPredicateSData, Common.IStaticData
        {
            public int DataSource2;

            public Predicate2SData(IBinarySerializer src) : base(src)
            {
            }

            int IPredicate2SData.DataSource2 =>
                this.DataSource2;

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                dst.Add(ref this.DataSource2);
                return true;
            }
        }

        /// <summary>
        /// Root of the predicate records. It has no fields, so it inherits the empty StaticData
        /// Serialize.
        /// </summary>
        [Guid("1B7E7C1D-1CCF-4C6E-8154-24797B0B85D1")]
        protected class PredicateSData : StaticData, IDataStruct, IPredicateSData, Common.IStaticData
        {
            public PredicateSData(IBinarySerializer src) : base(src)
            {
            }
        }

        /// <summary>
        /// Predicate holding one byte, RuneId, and nothing else beyond its empty base.
        /// </summary>
        [Guid("8A896A2D-BFE2-485D-8F24-F84F6465089C")]
        protected class RuneIsEnabledSData : PredicateSData, IDataStruct, IPredicateSData, IRuneIsEnabledSData, Common.IStaticData
        {
            public byte RuneId;

            public RuneIsEnabledSData(IBinarySerializer src) : base(src)
            {
            }

            byte IRuneIsEnabledSData.RuneId =>
                this.RuneId;

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                dst.Add(ref this.RuneId);
                return true;
            }
        }

        /// <summary>
        /// Holds one algorithm id, Predicate1. The double and triple variants append theirs after
        /// it.
        /// </summary>
        [Guid("EE8D0752-C62B-43CD-BB03-E0AC77AF1FC9")]
        protected class SinglePredicateSData : PredicateSData, IDataStruct, IPredicateSData, ISinglePredicateSData, Common.IStaticData
        {
            public AlgorithmID Predicate1;

            public SinglePredicateSData(IBinarySerializer src) : base(src)
            {
            }

            AlgorithmID ISinglePredicateSData.Predicate1 =>
                this.Predicate1;

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                dst.Add(ref this.Predicate1);
                return true;
            }
        }

        /// <summary>
        /// Three-part predicate whose stream is Predicate1, Predicate2, Predicate3, built up one
        /// field per level of the SinglePredicateSData to DoublePredicateSData to
        /// TriplePredicateSData chain.
        /// </summary>
        [Guid("9B88A0A9-72F7-4241-9D17-71DAFEA9E663")]
        protected class TriplePredicateSData : DoublePredicateSData, IDataStruct, IDoublePredicateSData, IPredicateSData, ISinglePredicateSData, ITriplePredicateSData, Common.IStaticData
        {
            public AlgorithmID Predicate3;

            public TriplePredicateSData(IBinarySerializer src) : base(src)
            {
            }

            AlgorithmID ITriplePredicateSData.Predicate3 =>
                this.Predicate3;

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                dst.Add(ref this.Predicate3);
                return true;
            }
        }

        /// <summary>
        /// Compares a variable against a value. The stream is VariableId as an int, Operation as
        /// one byte, then Value as an int. VariableId is kept raw and converted through
        /// ID&lt;IVariablesSet&gt;.DeserializeFrom on each interface read.
        /// </summary>
        [Guid("DF00E941-3420-47FD-846F-4D262E35421F")]
        protected class VariableIsSData : PredicateSData, IDataStruct, IPredicateSData, IVariableIsSData, Common.IStaticData
        {
            public int VariableId;
            public CompareOperation Operation;
            public int Value;

            public VariableIsSData(IBinarySerializer src) : base(src)
            {
            }

            ID<IVariablesSet> IVariableIsSData.VariableId =>
                ID<IVariablesSet>.DeserializeFrom(this.VariableId);

            CompareOperation IVariableIsSData.Operation =>
                this.Operation;

            int IVariableIsSData.Value =>
                this.Value;

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                dst.Add(ref this.VariableId);
                byte src = (byte) this.Operation;
                dst.Add(ref src);
                this.Operation = (CompareOperation) src;
                dst.Add(ref this.Value);
                return true;
            }
        }

        /// <summary>
        /// Abstract base for resource records. The parameterless constructor leaves the object
        /// empty, while the serializer constructor runs the virtual Serialize so that a derived
        /// override reads its fields.
        /// </summary>
        [Guid("3D629A78-70CC-4CF2-AD6F-F3E06A85B167"), IgnoreResourceData]
        public abstract class ResourceData : IDataStruct, Common.IResourceData
        {
            protected ResourceData()
            {
            }

            protected ResourceData(IBinarySerializer src)
            {
                this.Serialize(src);
            }

            /// <summary>
            /// The base contributes nothing to the stream and always reports success.
            /// </summary>
            public virtual bool Serialize(IBinarySerializer dst) => 
                true;
        }

        /// <summary>
        /// Value-type key made of a type id and a data id. Equality and hashing use both parts.
        /// </summary>
        public struct ResourceID : IEquatable<Common.ResourceID>
        {
            private int mTypeId;
            private int mResDataId;
            /// <summary>
            /// The invalid key is (0,0); IsValid compares against these zero fields.
            /// </summary>
            public static readonly Common.ResourceID Invalid = new Common.ResourceID(0, 0);
            public ResourceID(int typeId, int dataId)
            {
                this.mTypeId = typeId;
                this.mResDataId = dataId;
            }

            public int TypeId =>
                this.mTypeId;
            public int ResDataId =>
                this.mResDataId;
            /// <summary>
            /// Both parts must be nonzero, so (5,0) is not valid even though it is not equal to
            /// Invalid.
            /// </summary>
            public bool IsValid =>
                (this.mTypeId != Invalid.mTypeId) && (this.mResDataId != Invalid.mResDataId);
            /// <summary>
            /// Overwrites both parts in place. Because this is a struct, calling it on a copy such
            /// as a value returned from a property leaves the original unchanged.
            /// </summary>
            public void FromRawData(int typeId, int dataId)
            {
                this.mTypeId = typeId;
                this.mResDataId = dataId;
            }

            /// <summary>
            /// Formats the key as typeId:dataId, for example "3:17".
            /// </summary>
            public override string ToString() => 
                $"{this.mTypeId}:{this.mResDataId}";

            /// <summary>
            /// XOR of the two parts, so (1,2) and (2,1) both hash to 3 and any (n,n) hashes to 0.
            /// Equals still tells these apart.
            /// </summary>
            public override int GetHashCode() => 
                this.mTypeId.GetHashCode() ^ this.mResDataId.GetHashCode();

            /// <summary>
            /// Null and any boxed object that is not a ResourceID compare unequal. Otherwise it
            /// unboxes and uses the field-by-field operator.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is Common.ResourceID))
                {
                    return false;
                }
                return this.Equals((Common.ResourceID) obj);
            }

            public bool Equals(Common.ResourceID other) => 
                this == other;

            public static bool operator ==(Common.ResourceID id1, Common.ResourceID id2) => 
                (id1.mTypeId == id2.mTypeId) && (id1.mResDataId == id2.mResDataId);

            public static bool operator !=(Common.ResourceID id1, Common.ResourceID id2) => 
                id1.mTypeId != id2.mTypeId || (id1.mResDataId != id2.mResDataId);
        }

        /// <summary>
        /// Maps entity ids to a Time and keeps a dirty flag. OnUnitWillRespawn and a successful
        /// OnUnitRespawned set the flag, and MarkClean clears it. Serialize and UpdateFrom never
        /// touch the flag, so loaded or copied data does not count as a change.
        /// </summary>
        public class UnitRespawnTimes : IDataStruct
        {
            private bool changeFlag;
            private Dictionary<ID<IEntity>, Time> respawnTimes = new Dictionary<ID<IEntity>, Time>();

            public UnitRespawnTimes()
            {
            }

            public bool IsDirty =>
                this.changeFlag;

            public void MarkClean()
            {
                this.changeFlag = false;
            }

            public bool RespawnTimeForUnit(ID<IEntity> id, out Time t) => 
                this.respawnTimes.TryGetValue(id, out t);

            /// <summary>
            /// Adds or replaces the time for this id and always marks the table dirty, even when
            /// the new time equals the old one.
            /// </summary>
            public void OnUnitWillRespawn(ID<IEntity> id, Time time)
            {
                this.respawnTimes[id] = time;
                this.changed();
            }

            /// <summary>
            /// Removal of an id that is present marks the table dirty. An unknown id does nothing
            /// and leaves the flag as it was.
            /// </summary>
            public void OnUnitRespawned(ID<IEntity> id)
            {
                if (this.respawnTimes.ContainsKey(id))
                {
                    this.respawnTimes.Remove(id);
                    this.changed();
                }
            }

            public bool Serialize(IBinarySerializer saver)
            {
                // The same method loads or saves depending on isReader, and both branches start
                // with the entry count so that the two sides agree on the layout.
                if (saver.isReader())
                {
                    // storedCount starts at the current count, but the reading Add overwrites it
                    // with the stored count. The table is then cleared, so loading replaces every
                    // entry. Duplicate ids in the stream keep the last time read.
                    int storedCount = this.respawnTimes.Count;
                    saver.Add(ref storedCount);
                    this.respawnTimes.Clear();
                    for (int i = 0; i < storedCount; i++)
                    {
                        ID<IEntity> id = ID<IEntity>.Invalid;
                        Time time = new Time();
                        saver.Add<IEntity>(ref id);
                        saver.Add(ref time);
                        this.respawnTimes[id] = time;
                    }
                    return true;
                }
                // Writes the count, then one id and time pair per entry in dictionary enumeration
                // order. The pairs are copied to locals because Add takes them by ref.
                int count = this.respawnTimes.Count;
                saver.Add(ref count);
                using (Dictionary<ID<IEntity>, Time>.Enumerator enumerator = this.respawnTimes.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        ID<IEntity> key = enumerator.Current.Key;
                        Time time = enumerator.Current.Value;
                        saver.Add<IEntity>(ref key);
                        saver.Add(ref time);
                    }
                }
                return true;
            }

            /// <summary>
            /// Takes the other table's dictionary object itself rather than its entries, so later
            /// changes made through either instance show up in both. The dirty flag is left alone.
            /// </summary>
            public void UpdateFrom(Common.UnitRespawnTimes times)
            {
                this.respawnTimes = times.respawnTimes;
            }

            private void changed()
            {
                this.changeFlag = true;
            }
        }

        /// <summary>
        /// Root of the static records. Its constructor runs the virtual Serialize, so a derived
        /// override reads the stream before that derived constructor's own body runs.
        /// </summary>
        [Guid("1EBC9C86-AAAF-478D-912C-9F08997B0939")]
        protected class StaticData : IDataStruct, IStaticData
        {
            public StaticData(IBinarySerializer src)
            {
                this.Serialize(src);
            }

            public virtual bool Serialize(IBinarySerializer dst) => 
                true;

            /// <summary>
            /// Runtime data attached through SetUserData. It is not part of Serialize, so it is
            /// never written to or read from the stream.
            /// </summary>
            public object UserData { get; private set; }

            public void SetUserData(object data)
            {
                this.UserData = data;
            }
        }

        [Guid("0EC71BBF-12F3-4F54-B1B3-73D561AFD2D3")]
        protected class StatusSData : StaticData, IDataStruct, IStaticData, IStatusSData
        {
            public StatusSData(IBinarySerializer src) : base(src)
            {
            }
        }

        /// <summary>
        /// Status record built on FatAlgorithmSData. Its stream adds target and shared-status ids,
        /// lifetime data, three arrays of holders and actions, stack count, triggers and flags, in
        /// the order set by its Serialize.
        /// </summary>
        [Guid("E4E628B0-3976-4B43-BF8C-74CE896D1892")]
        protected class BaseStatusSData : FatAlgorithmSData, IDataStruct, IFatAlgorithmSData, Common.IStaticData, IBaseStatusSData
        {
            public int TargetDData;
            public int SharedStatusId;
            public AlgorithmID Ttl;
            public int TtlSourceId;
            public Common.AlgorithmIdsPair[] PredicatesAndImpactsHolders;
            public Common.FxActionData[] FxActions;
            public Common.UIActionData[] UIActions;
            public uint Flags;
            public AlgorithmID MaxStackCount;
            public AlgorithmID Triggers;

            public BaseStatusSData(IBinarySerializer src) : base(src)
            {
            }

            int IBaseStatusSData.TargetDData =>
                this.TargetDData;

            int IBaseStatusSData.SharedStatusId =>
                this.SharedStatusId;

            AlgorithmID IBaseStatusSData.Ttl =>
                this.Ttl;

            int IBaseStatusSData.TtlSourceId =>
                this.TtlSourceId;

            /// <summary>
            /// The arrays are exposed as they are, typed as IEnumerable or IList, so a null array
            /// surfaces as null to callers.
            /// </summary>
            IEnumerable<Common.AlgorithmIdsPair> IBaseStatusSData.PredicatesAndImpactsHolders =>
                this.PredicatesAndImpactsHolders;

            IList<Common.FxActionData> IBaseStatusSData.FxActions =>
                this.FxActions;

            IList<Common.UIActionData> IBaseStatusSData.UIActions =>
                this.UIActions;

            uint IBaseStatusSData.Flags =>
                this.Flags;

            AlgorithmID IBaseStatusSData.MaxStackCount =>
                this.MaxStackCount;

            AlgorithmID IBaseStatusSData.Triggers =>
                this.Triggers;

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                dst.Add(ref this.TargetDData);
                dst.Add(ref this.SharedStatusId);
                dst.Add(ref this.Ttl);
                dst.Add(ref this.TtlSourceId);
                dst.Add<Common.AlgorithmIdsPair>(ref this.PredicatesAndImpactsHolders);
                dst.Add<Common.FxActionData>(ref this.FxActions);
                dst.Add<Common.UIActionData>(ref this.UIActions);
                // Flags is written after MaxStackCount and Triggers, not in its declared position.
                // Reading and writing share this method, so they agree, but any other producer of
                // this data must follow this order.
                dst.Add(ref this.MaxStackCount);
                dst.Add(ref this.Triggers);
                dst.Add(ref this.Flags);
                return true;
            }
        }

        [Guid("3D0A120B-71CB-46E3-B45E-3A6F0E73D7EB")]
        protected partial class MoveStatusSData : BaseStatusSData, IDataStruct, IFatAlgorithmSData, Common.IStaticData, IBaseStatusSData, IMoveStatusSData
        {
            private int mMoveType;
            public int TrajectoryProviderId;
            public byte Animaton;
            public bool SlideOnCollisions;
            public bool DontRotate;
            public DeltaTime Offset;
            public bool FirstImpact;

            /// <summary>
            /// Passes the stream up to BaseStatusSData, so all inherited status fields are filled
            /// through the override chain before this constructor's body runs.
            /// </summary>
            public MoveStatusSData(IBinarySerializer src) : base(src)
            {
            }

            UnitMoveType IMoveStatusSData.MoveType =>
                this.MoveType;

            int IMoveStatusSData.TrajectoryProviderId =>
                this.TrajectoryProviderId;

            byte IMoveStatusSData.Animaton =>
                this.Animaton;

            bool IMoveStatusSData.SlideOnCollisions =>
                this.SlideOnCollisions;

            bool IMoveStatusSData.DontRotate =>
                this.DontRotate;

            DeltaTime IMoveStatusSData.Offset =>
                this.Offset;

            bool IMoveStatusSData.FirstImpact =>
                this.FirstImpact;
        }
    }
}
