/*
 * Holds the predicate algorithms that the trusted battle logic builds through AlgoFactory. Boolean
 * predicates read the shared FatAlgorithmContext: variables, runes, formulas and distances between
 * targets. Not, And and Or combine child predicates that are built from an AlgorithmID on the
 * first evaluation. A separate geometric family enumerates units inside a circle, circle sector or
 * rectangle placed at a trajectory's position and heading, or simply all units. Each shape first
 * gathers candidates from a circle enlarged by the largest unit size, then keeps units whose own
 * circle intersects the shape. It also pushes the shape to a geometry object that
 * CreateLogicInformer must create before EnumerateUnits runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Shared.Battle
{
	public partial class Trusted
	{
		protected static partial class Predicates
		{
			/// <summary>
			/// Root of every boolean predicate; Evaluate is the only member the combinators and the
			/// logic call.
			/// </summary>
			[Guid("84785143-15F7-4BF6-BAA1-0CCD2025888A")]
			public abstract class BasePredicate : Algorithm
			{
				public abstract bool Evaluate();

				protected BasePredicate(IStaticData staticData, IFatAlgorithmContextProvider dynamicData) : base(staticData, dynamicData)
				{
				}
			}

			/// <summary>
			/// Keeps only the AlgorithmID of its child. The child is built on the first
			/// EvaluateLeftPredicate call and reused afterwards, so a child that is never evaluated
			/// is never built.
			/// </summary>
			[Guid("EFE0C5A3-CC6A-4CFD-8B98-90F906654997")]
			public abstract class SinglePredicate : BasePredicate
			{
				private readonly IFatAlgorithmContextProvider mContextProvider;
				private readonly AlgorithmID mPredicateId;
				private BasePredicate mPredicate;

				protected SinglePredicate(ISinglePredicateSData staticData, IFatAlgorithmContextProvider dynamicData) : base(staticData, dynamicData)
				{
					mContextProvider = dynamicData;
					mPredicateId = staticData.Predicate1;
				}

				protected bool EvaluateLeftPredicate()
				{
					// Built once and cached, so any state inside the child lasts across
					// evaluations of this predicate.
					if(mPredicate == null)
					{
						mPredicate = AlgoFactory.Instance.Build<BasePredicate>(mPredicateId, mContextProvider);
					}

					return mPredicate.Evaluate();
				}
			}

			/// <summary>
			/// These private fields repeat the base's names for the second child; the base's fields
			/// stay private, so each side builds and caches its own child on its own.
			/// </summary>
			[Guid("AFD5DE52-D7E5-41A9-9ACB-D56838875259")]
			public abstract class DoublePredicate : SinglePredicate
			{
				private readonly IFatAlgorithmContextProvider mContextProvider;
				private readonly AlgorithmID mPredicateId;
				private BasePredicate mPredicate;

				protected DoublePredicate(IDoublePredicateSData staticData, IFatAlgorithmContextProvider dynamicData) : base(staticData, dynamicData)
				{
					mContextProvider = dynamicData;
					mPredicateId = staticData.Predicate2;
				}

				protected bool EvaluateRigthPredicate()
				{
					if(mPredicate == null)
					{
						mPredicate = AlgoFactory.Instance.Build<BasePredicate>(mPredicateId, mContextProvider);
					}

					return mPredicate.Evaluate();
				}
			}

			[Guid("FB2E9073-1363-4983-A628-F71B20496BB0")]
			public abstract class FatContextEvaluator : BasePredicate
			{
				/// <summary>
				/// Captured once at construction, so subclasses read this same context object on
				/// every evaluation.
				/// </summary>
				protected FatAlgorithmContext mContext;

				protected FatContextEvaluator(IPredicateSData staticData, IFatAlgorithmContextProvider dynamicData) : base(staticData, dynamicData)
				{
					mContext = dynamicData.DDataContext;
				}
			}

			[Guid("E10DA10C-33F8-4C8A-9A05-1F9100C8A48F")]
			public partial class IsHero : UnitEvaluator
			{
				/// <summary>
				/// The MainCtor constructor forwards a null unit provider to the private
				/// constructor, which passes only the static and dynamic data on to UnitEvaluator.
				/// </summary>
				[MainCtor]
				public IsHero(IPredicate1SData staticData, IFatAlgorithmContextProvider dynamicData)
						: this(staticData, dynamicData, null)
				{
				}

				private IsHero(IPredicate1SData staticData, IFatAlgorithmContextProvider dynamicData, IUnitProvider unitProvider)
						: base(staticData, dynamicData)
				{
				}
			}

			[Guid("ABF29512-DDF6-44FF-AE56-D5715B128E86")]
			public class FormulaPredicate : BasePredicate
			{
				/// <summary>
				/// The unit provider is looked up in the context by UnitProviderId. The expression
				/// is compiled from FormulaId against that same context.
				/// </summary>
				[MainCtor]
				public FormulaPredicate(IFormulaPredicateSData staticData, IFatAlgorithmContextProvider dynamicData)
						: this(staticData, dynamicData, dynamicData.DDataContext.GetDData<IUnitProvider>(staticData.UnitProviderId), dynamicData.DDataContext.Functions)
				{
				}

				public FormulaPredicate(IFormulaPredicateSData staticData, IFatAlgorithmContextProvider dynamicData, IUnitProvider unitProvider, IFunctionSet funcSet)
						: base(staticData, dynamicData)
				{
					mUnitProvider = unitProvider;
					mExpression = new ExpressionCalculator(dynamicData.DDataContext, staticData.FormulaId);
				}

				/// <summary>
				/// A failed evaluation is logged and read as false, so a broken formula makes the
				/// predicate false rather than throwing. The unit is taken from the provider on
				/// each call, so it always reflects the provider's current unit.
				/// </summary>
				public override bool Evaluate()
				{
					bool result = false;

					if(!mExpression.Evaluate(mUnitProvider.Unit, out result))
					{
						Log.e("Failed evaluate in PredicateComplex");
						return false;
					}

                    return result;
				}

				private readonly IUnitProvider mUnitProvider;
				private readonly ExpressionCalculator mExpression;
			}

			[Guid("4443B6D9-2409-45B2-A309-CDE7E77BBD7B")]
			public class VariableIs : FatContextEvaluator
			{
				public VariableIs(IVariableIsSData staticData, IFatAlgorithmContextProvider dynamicData)
						: base(staticData, dynamicData)
				{
					mVariables = dynamicData.DDataContext.Variables;
					mStaticData = staticData;
				}

				/// <summary>
				/// The variable is read fresh on every call and compared with the configured Value
				/// using the configured Operation.
				/// </summary>
				public override bool Evaluate()
				{
					int variable = mVariables.GetVariable(mStaticData.VariableId);
					return CompareValues(mStaticData.Operation, variable, mStaticData.Value);
				}

				private readonly IVariablesSet mVariables;
				private readonly IVariableIsSData mStaticData;
			}

			[Guid("6D90FAA0-FD6D-4BD0-9E11-67FF6D3D03C9")]
			public class RuneIsEnabled : FatContextEvaluator
			{
				public RuneIsEnabled(IRuneIsEnabledSData staticData, IFatAlgorithmContextProvider dynamicData)
						: base(staticData, dynamicData)
				{
					mRuneId = staticData.RuneId;
					mUnitRunesData = dynamicData.DDataContext.Runes;
				}

				/// <summary>
				/// The rune id, a byte from the static data, is fixed at construction; whether it
				/// is enabled is checked against the context's runes on every call.
				/// </summary>
				public override bool Evaluate()
				{
					return mUnitRunesData.IsRuneEnabled(mRuneId);
				}

				private readonly byte mRuneId;

				private readonly IActiveRunes mUnitRunesData;
			}

			[Guid("1E01A573-7FEC-485C-A78B-1A94DB77B5D1")]
			public class Distance : BasePredicate
			{
				protected readonly IServerWorld mWorld;
				protected readonly IUniversalTargetProvider mTargetProvider1;
				protected readonly IUniversalTargetProvider mTargetProvider2;
				protected readonly IDistanceSData mStaticData;

				/// <summary>
				/// Both target providers are resolved from the context by DataSource and
				/// DataSource2; either may be missing, and Evaluate then handles the null.
				/// </summary>
				[MainCtor]
				public Distance(IDistanceSData staticData, IFatAlgorithmContextProvider dynamicData)
						: this(staticData, dynamicData, dynamicData.DDataContext.GetDData<IUniversalTargetProvider>(staticData.DataSource), dynamicData.DDataContext.GetDData<IUniversalTargetProvider>(staticData.DataSource2))
				{
				}

				private Distance(IDistanceSData staticData, IFatAlgorithmContextProvider dynamicData, IUniversalTargetProvider target1, IUniversalTargetProvider target2)
						: base(staticData, dynamicData)
				{
					mStaticData = staticData;
					mWorld = dynamicData.DDataContext.World;

					mTargetProvider1 = target1;
					mTargetProvider2 = target2;
				}

				public override bool Evaluate()
				{
					// A missing provider makes the distance test false whatever the Operation is.
					if(mTargetProvider1 == null || mTargetProvider2 == null)
					{
						return false;
					}
					Geom2d.Vector v = mTargetProvider1.Target.Position(mWorld) - mTargetProvider2.Target.Position(mWorld);
				    // A near-zero difference is snapped to exactly zero, so two coincident targets
				    // give a magnitude of 0. For example, targets at (3,4) and (0,0) give a
				    // magnitude of 5, which is then compared with Value.
				    if (v.NearZero())
				    {
                        v = Geom2d.Vector.Zero;
				    }

				    return CompareValues(mStaticData.Operation, v.Magnitude(), mStaticData.Value);
				}
			}

			public static class GeomPredicates
			{
				[Guid("1B3D63D4-1E07-4B5F-9F3F-D8DDB999EE05")]
				public class CircleGeomPredicate : TrajectoryGeomPredicate
				{
					[MainCtor]
					public CircleGeomPredicate(ICircleGeomPredicateSData staticData, IFatAlgorithmContextProvider dynamicData)
							: this(staticData, dynamicData, null)
					{
					}

					private CircleGeomPredicate(ICircleGeomPredicateSData staticData, IFatAlgorithmContextProvider dynamicData, ITrajectoryProvider trajectoryProvider)
							: base(staticData, dynamicData)
					{
						// The radius rune is evaluated once here, so the radius stays fixed for
						// this instance's lifetime.
						mRadius = AlgoFactory.Instance.Build<FloatRuneParameter>(staticData.Radius, dynamicData).Evaluate();
					}

					/// <summary>
					/// Creates the geometry object for this owner and binds it to the context.
					/// EnumerateUnits and CLearLogicInformer both dereference mLogic, so this must
					/// be called before either.
					/// </summary>
					public override void CreateLogicInformer(FatAlgorithmContext context, ID<ILogicInfo> ownerId)
					{
						mLogic = World.LogicInfoCollector.GetCircleGeometry(ownerId);
						mLogic.SetContext(context);
					}

					/// <summary>
					/// After this, mLogic is null, so enumerating again needs a new
					/// CreateLogicInformer call.
					/// </summary>
					public override void CLearLogicInformer()
					{
						mLogic.ReadyToDie();
						mLogic = null;
					}

					/// <summary>
					/// This is an iterator, so the geometry updates and the selection only happen
					/// as the caller enumerates the result.
					/// </summary>
					public override IEnumerable<IUnitImpl> EnumerateUnits(bool excludeCorpse)
					{
						float maxR = World.GeometryManager.MaxUnitSize;
						Geom2d.Vector pos = Position();
						var dir = Direction();
						mLogic.UpdateOrigin(pos, dir);
						Geom2d.Vector offset = mOffset;
						// The offset is rotated into the heading's frame, so dx and dy are
						// relative to the direction of travel. For example, an offset of (2,0)
						// with a heading along +y puts the centre 2 units ahead.
						if (!offset.NearZero())
						    offset = offset.RotateRadians(dir.ToRadiansAngle);

                        var c = pos + offset;
						var circle = new Geom2d.Circle(c, mRadius);
						mLogic.Update(circle);
						// The region is widened by the largest unit size so that no unit whose
						// circle touches the shape is missed. For example, radius 5 with a maximum
						// size of 1 gives a candidate circle of radius 6.
						var region = new Geom2d.Circle(c, mRadius + maxR);
						foreach(var unit in SelectUnitsInRegion(region, excludeCorpse))
						{
							if(circle.Intersect(new Geom2d.Circle(unit.Position, unit.Size)))
							{
								yield return unit;
							}
						}
					}

					protected float mRadius;
					private ITrustedCircleLogicGeometry mLogic;
				}

				[Guid("665FCA83-0F81-4FF2-B6C2-AA81D1C31A6D")]
				public class CircleSectorGeomPredicate : CircleGeomPredicate
				{
					[MainCtor]
					public CircleSectorGeomPredicate(ICircleSectorGeomPredicateSData staticData, IFatAlgorithmContextProvider dynamicData)
							: this(staticData, dynamicData, null)
					{
					}

					private CircleSectorGeomPredicate(ICircleSectorGeomPredicateSData staticData, IFatAlgorithmContextProvider dynamicData, ITrajectoryProvider trajectoryProvider)
							: base(staticData, dynamicData)
					{
						// Angle and rotation are authored in degrees and converted to radians; for
						// example, 90 becomes about 1.571.
						float angle = AlgoFactory.Instance.Build<FloatRuneParameter>(staticData.Angle, dynamicData).Evaluate();
						float rotation = AlgoFactory.Instance.Build<FloatRuneParameter>(staticData.Rotation, dynamicData).Evaluate();
						mAngle = (float)Math.PI*angle/180;
						mRotation = (float)Math.PI*rotation/180;
					}

					public override void CreateLogicInformer(FatAlgorithmContext context, ID<ILogicInfo> ownerId)
					{
						mLogic = World.LogicInfoCollector.GetCircleSectorGeometry(ownerId);
						mLogic.SetContext(context);
					}

					public override void CLearLogicInformer()
					{
						mLogic.ReadyToDie();
						mLogic = null;
					}

					public override IEnumerable<IUnitImpl> EnumerateUnits(bool excludeCorpse)
					{
						Geom2d.Vector pos = Position();
						var dir = Direction();
						// The geometry object receives the unrotated heading. The sector then uses
						// the heading turned by mRotation, and the offset is rotated by that
						// turned heading as well.
						mLogic.UpdateOrigin(pos, dir);
						if(mRotation != 0)
						{
							dir = dir.RotateRadians(mRotation);
						}

						Geom2d.Vector offset = mOffset;
						if (!offset.NearZero())
						    offset = offset.RotateRadians(dir.ToRadiansAngle);

                        var sec = new Geom2d.CircleSector(pos + offset,
                                                          mRadius, dir, mAngle);
						mLogic.Update(sec);
						// Candidates are taken around the sector's apex at the full radius plus
						// the largest unit size, which covers the whole sector whatever its angle.
						var region = new Geom2d.Circle(sec.Position, sec.Radius + World.GeometryManager.MaxUnitSize);
						foreach(var unit in SelectUnitsInRegion(region, excludeCorpse))
						{
							if(sec.Intersect(new Geom2d.Circle(unit.Position, unit.Size)))
							{
								yield return unit;
							}
						}
					}

					private readonly float mAngle;
					private readonly float mRotation;
					private ITrustedCircleSectorLogicGeometry mLogic;
				}

				[Guid("DF07D91F-2249-4865-8A3B-63B4BFB4A307")]
				public class RectGeomPredicate : TrajectoryGeomPredicate
				{
					[MainCtor]
					public RectGeomPredicate(IRectGeomPredicateSData staticData, IFatAlgorithmContextProvider dynamicData)
							: this(staticData, dynamicData, null)
					{
					}

					private RectGeomPredicate(IRectGeomPredicateSData staticData, IFatAlgorithmContextProvider dynamicData, ITrajectoryProvider trajectoryProvider)
							: base(staticData, dynamicData)
					{
						mWidth = AlgoFactory.Instance.Build<FloatRuneParameter>(staticData.Width, dynamicData).Evaluate();
						mHeight = AlgoFactory.Instance.Build<FloatRuneParameter>(staticData.Height, dynamicData).Evaluate();
						float rotation = AlgoFactory.Instance.Build<FloatRuneParameter>(staticData.Rotation, dynamicData).Evaluate();
						mRotation = (float)Math.PI*rotation/180;
					}

					public override void CreateLogicInformer(FatAlgorithmContext context, ID<ILogicInfo> ownerId)
					{
						mLogic = World.LogicInfoCollector.GetRectGeometry(ownerId);
						mLogic.SetContext(context);
					}

					public override void CLearLogicInformer()
					{
						mLogic.ReadyToDie();
						mLogic = null;
					}

					public override IEnumerable<IUnitImpl> EnumerateUnits(bool excludeCorpse)
					{
						Geom2d.Vector pos = Position();
						Geom2d.Vector dir = Direction();
						// As with the sector, the geometry object gets the unrotated heading
						// before mRotation is applied to the rectangle.
						mLogic.UpdateOrigin(pos, dir);
						if(mRotation != 0)
						{
							dir = dir.RotateRadians(mRotation);
						}

                        // Unlike the circle shapes, the offset is not rotated here; RectWithOffset
                        // receives it together with the rotated heading.
                        var quadRect = Geom2d.Quad.RectWithOffset(pos, mWidth, mHeight, dir, mOffset);
						mLogic.Update(quadRect);
						var quadBBox = quadRect.BBox;
						// The radius uses width plus height rather than the half-diagonal, which
						// over-covers the box. For example, a 4 by 3 box gives a radius of 7 plus
						// the largest unit size, where 2.5 would already reach its corners; the
						// exact Intersect test below trims the extra candidates.
						var region = new Geom2d.Circle(quadBBox.Center, quadBBox.Width + quadBBox.Height + World.GeometryManager.MaxUnitSize);
						foreach(var unit in SelectUnitsInRegion(region, excludeCorpse))
						{
							if(quadRect.Intersect(new Geom2d.Circle(unit.Position, unit.Size)))
							{
								yield return unit;
							}
						}
					}

					protected float mWidth;
					protected float mHeight;
					protected float mRotation;
					private ITrustedRectLogicGeometry mLogic;
				}

				[Guid("125EEDA1-01DC-47A8-A77A-C59E31A742B6")]
				public sealed class TrueGeomPredicate : BaseGeomPredicate
				{
					public TrueGeomPredicate(ITrueGeomPredicateSData staticData, IFatAlgorithmContextProvider dynamicData)
							: base(staticData, dynamicData)
					{
					}

					/// <summary>
					/// No shape, trajectory or geometry object is involved: every unit that matches
					/// UnitMask is returned.
					/// </summary>
					public override IEnumerable<IUnitImpl> EnumerateUnits(bool excludeCorpse)
					{
						return World.Selector.SelectUnits(UnitClassValue.UnitMask, excludeCorpse);
					}
				}

				[Guid("5C7B1652-0CFF-401D-8BC1-4E04A1640687")]
				public abstract class TrajectoryGeomPredicate : BaseGeomPredicate
				{
					/// <summary>
					/// The trajectory provider is resolved from the context by
					/// TrajectoryProviderId. The offset runes are evaluated once, so the offset is
					/// fixed for this instance.
					/// </summary>
					[MainCtor]
					protected TrajectoryGeomPredicate(ITrajectoryGeomPredicateSData staticData, IFatAlgorithmContextProvider dynamicData)
							: this(staticData, dynamicData, dynamicData.DDataContext.GetDData<ITrajectoryProvider>(staticData.TrajectoryProviderId))
					{
					}

					private TrajectoryGeomPredicate(ITrajectoryGeomPredicateSData staticData, IFatAlgorithmContextProvider dynamicData, ITrajectoryProvider trajectoryProvider)
							: base(staticData, dynamicData)
					{
						mTrajectoryProvider = trajectoryProvider;
						float dx = AlgoFactory.Instance.Build<FloatRuneParameter>(staticData.Dx, dynamicData).Evaluate();
						float dy = AlgoFactory.Instance.Build<FloatRuneParameter>(staticData.Dy, dynamicData).Evaluate();
						mOffset = new Geom2d.Vector(dx, dy);
					}

					public Geom2d.Vector Position() { return mTrajectoryProvider.Trajectory.Position; }

					public Geom2d.Vector Direction()
					{
						// A near-zero tangent is logged and replaced with Abscissa, so the shapes
						// still get a usable heading; any other tangent is normalized, so later
						// rotations work on a unit vector.
						var dir = mTrajectoryProvider.Trajectory.Tangent;
						if(dir.NearZero())
						{
							Log.e("Zero tangent");
							return Geom2d.Vector.Abscissa;
						}
						return dir.Normalized();
					}

					/// <summary>
					/// Reduces the geometry manager's candidates to units whose class type matches
					/// UnitMask under the excludeCorpse flag.
					/// </summary>
					protected IEnumerable<IUnitImpl> SelectUnitsInRegion(Geom2d.Circle region, bool excludeCorpse)
					{
						UnitClassValue mask = UnitClassValue.UnitMask;
						foreach(var unit in World.GeometryManager.SelectUnitsInRegion(region))
						{
							if(mask.Matches(unit.ClassType, excludeCorpse))
							{
								yield return unit;
							}
						}
					}

					protected ITrajectoryProvider mTrajectoryProvider;
					protected Geom2d.Vector mOffset;
				}

				[Guid("7EBC6E50-C9ED-4D6D-BA5A-EA65D6A5C8F2")]
				public abstract class BaseGeomPredicate : Algorithm
				{
					private readonly IServerWorld mWorld;

					protected BaseGeomPredicate(IBaseGeomPredicateSData staticData, IFatAlgorithmContextProvider dynamicData)
							: base(staticData, dynamicData)
					{
						// Every geometric predicate reads the world from the context once and
						// shares it through World.
						mWorld = dynamicData.DDataContext.World;
					}

					public abstract IEnumerable<IUnitImpl> EnumerateUnits(bool excludeCorpse);

					protected IServerWorld World { get { return mWorld; } }
				}
			}

			[Guid("570834DF-E836-4CE7-AD82-2C0B78008054")]
			public class Not : SinglePredicate
			{
				public Not(ISinglePredicateSData staticData, IFatAlgorithmContextProvider dynamicData)
						: base(staticData, dynamicData)
				{
				}

				public override bool Evaluate()
				{
					return !EvaluateLeftPredicate();
				}
			}

			[Guid("1C964E4A-CA2C-4249-8729-298218109C2D")]
			public class And : DoublePredicate
			{
				public And(IDoublePredicateSData staticData, IFatAlgorithmContextProvider dynamicData)
						: base(staticData, dynamicData)
				{
				}

				/// <summary>
				/// Short-circuits: the right child is neither built nor evaluated while the left
				/// child is false.
				/// </summary>
				public override bool Evaluate()
				{
					return EvaluateLeftPredicate() && EvaluateRigthPredicate();
				}
			}

			[Guid("C7B13A0B-2EE0-4867-870F-0F716CA242FB")]
			public class Or : DoublePredicate
			{
				public Or(IDoublePredicateSData staticData, IFatAlgorithmContextProvider dynamicData)
						: base(staticData, dynamicData)
				{
				}

				public override bool Evaluate()
				{
					// Short-circuits: the right child is built and evaluated only when the left
					// child is false.
					return EvaluateLeftPredicate() || EvaluateRigthPredicate();
				}
			}

			[Guid("6AF0AEFB-4E0C-4692-B024-1E3F8BD8F164")]
			public class True : BasePredicate
			{
				public True(IPredicateSData staticData, IFatAlgorithmContextProvider dynamicData)
						: base(staticData, dynamicData)
				{
				}

				public override bool Evaluate()
				{
					return true;
				}
			}
		}
	}
}
