/*
 * Declares the nested contracts the battle logic is typed against. LogicInfo gives each info an id
 * drawn from a source and its owner's id. The handler interfaces reach their implementation only
 * through QueryImplementator. Most other interfaces are empty joins: they pair a public contract
 * from the Components namespace with IComponent typed by its owner kind, or they close the generic
 * rune data types over each value type a rune may hold.
 */
using System.Collections.Generic;
using Shared.BinarySerializer;

namespace Shared.Battle
{
	public abstract partial class Common
	{
		/// <summary>
		/// The kind of a mover's id in IMovement (ID&lt;IMovementUser&gt;).
		/// </summary>
		public interface IMovementUser
		{
		}

		/// <summary>
		/// A logic info with its id from the world's source (or none, for a stub).
		/// </summary>
		protected class LogicInfo : ILogicInfo
		{
			/// <summary>
			/// Stub form: both ids stay Invalid, so the info is not tied to any source or owner.
			/// </summary>
			protected LogicInfo(LogicInfoType infoType)
			{
				InfoType = infoType;
				Id = ID<ILogicInfo>.Invalid;
				OwnerId = ID<ILogicInfo>.Invalid;
			}

			protected LogicInfo(LogicInfoType infoType, IDSource<ILogicInfo> idSource, ID<ILogicInfo> ownerId)
			{
				InfoType = infoType;
				// Each construction draws a fresh id from the given source, so infos made from one
				// source get ids from that one sequence.
				Id = new ID<ILogicInfo>(idSource);
				OwnerId = ownerId;
			}

			public ID<ILogicInfo> Id { get; private set; }
			public ID<ILogicInfo> OwnerId { get; private set; }
			public LogicInfoType InfoType { get; private set; }
			/// <summary>
			/// Name is not set by either constructor; a derived class must fill it.
			/// </summary>
			public string Name { get; protected set; }
		}

		protected delegate void AbilityCallback();

		public interface IResourceData : IDataStruct
		{
		}

		/// <summary>
		/// Gives the object behind an opaque handle as the implementation the caller asks for, or
		/// null.
		/// </summary>
		public interface IBaseUnknown
		{
			TImplementation QueryImplementator<TImplementation>() where TImplementation : class;
		}

		/// <summary>
		/// These handlers carry no members of their own; callers reach the concrete object through
		/// QueryImplementator.
		/// </summary>
		public interface ISharedDataHandler : IBaseUnknown
		{
		}

		public interface IPredictorHandler : IBaseUnknown
		{
		}

		public interface ITrustedSideTransportHandler : IBaseUnknown
		{
		}

		/// <summary>
		/// Unlike the handlers above, this one does not derive from IBaseUnknown, so it offers no
		/// QueryImplementator.
		/// </summary>
		public interface IUntrustedSideTransportHandler
		{
		}

		public interface ISummonersPower : ISummonersPowerData
		{
		}

		public interface IGeometryManager
		{
			/// <summary>
			/// Each measure has forms taking ids, entities, units or a point, so callers can pass
			/// whatever they already hold.
			/// </summary>
			float Distance(ID<IEntity> u1, ID<IEntity> u2);
			float Distance(Geom2d.Vector position, ID<IEntity> unit);
			float Distance(Geom2d.Vector position, IEntity entity);
			float Distance2(Geom2d.Vector position, ID<IEntity> unit);
			float Distance2(Geom2d.Vector position, IEntity entity);
			float DistanceToUnitBody(ID<IEntity> u1, ID<IEntity> u2);
			float DistanceToUnitBody(IUnit u1, IUnit u2);
			float DistanceToUnitBody(Geom2d.Vector position, IUnit u2);
			IEnumerable<IUnit> SelectUnitsInRegion(Geom2d.Circle region);
			float MaxUnitSize { get; }
		}

		/// <summary>
		/// Joins change tracking with an owner-typed component; the owner must be entity data.
		/// </summary>
		protected interface IChangeableComponent<IOwner> : IChangeableComponent, IComponent<IOwner>
			where IOwner : IEntityData
		{
		}

		/// <summary>
		/// Each of these pairs an internal owner-typed component with its public Components
		/// contract, so one implementation serves both the logic and the viewer.
		/// </summary>
		protected interface IUnitClassTypeComponent : IComponent<IUnitData>, Components.IUnitClassTypeComponent
		{
		}

		protected interface IUnitHealthComponent : IComponent<IUnitData>, Components.IUnitHealthComponent
		{
		}

		protected interface IUnitParamSetComponent : IUnitParamSetComponentCore, IComponent<IUnitData>, Components.IUnitParamSetComponent
		{
		}

		protected interface IAbilitySetComponent : IComponent<IUnitData>, Components.IAbilitySetComponent
		{
		}

		protected interface IAggroComponent : IComponent<IUnitData>, Components.IAggroComponent
		{
		}

		protected interface IAutoattackAimComponent : IComponent<IUnitData>, Components.IAutoattackAimComponent
		{
		}

		protected interface IDispatchPositionComponent : IPositionComponent, IComponent<IDispatchData>
		{
		}

		/// <summary>
		/// Marker types for static data kinds; they add no members beyond the data-struct and
		/// static-data contracts.
		/// </summary>
		protected interface IImpactSData : IDataStruct, IStaticData
		{
		}

		protected interface IPredicateSData : IDataStruct, IStaticData
		{
		}

		protected interface IBaseGeomPredicateSData : IDataStruct, IStaticData
		{
		}

		protected interface ITrueGeomPredicateSData : IDataStruct, IBaseGeomPredicateSData, IStaticData
		{
		}

		protected interface IStatusSData : IDataStruct, IStaticData
		{
		}

		protected interface ISkillShotTDispatchSData : IMultiTargetTDispatchSData
		{
		}

		protected interface ITargetChaseTDispatchSData : IFixedTargetTDispatchSData
		{
		}

		protected interface ITDispatchMacroactionSData : IActionSetSData
		{
		}

		protected interface ITDispatchTickMacroactionSData : ITDispatchMacroactionSData
		{
		}

		protected interface IFDispatchMacroactionSData : IActionSetSData
		{
		}

		protected interface ITrajectoryNormalDDataSourceSData : ITrajectoryConstructorDDataSourceSData
		{
		}

		protected interface ITranslatedTrajectoryDDataSourceSData : ITrajectoryConstructorDDataSourceSData
		{
		}

		/// <summary>
		/// Closed rune types, one per value type, for static data here and resource data below.
		/// </summary>
		protected interface IBoolRuneStaticData : IRuneStaticData<bool> { }
		protected interface IByteRuneStaticData : IRuneStaticData<byte> { }
		protected interface IIntRuneStaticData : IRuneStaticData<int> { }
		protected interface IFloatRuneStaticData : IRuneStaticData<float> { }
		protected interface IDeltaTimeRuneStaticData : IRuneStaticData<DeltaTime> { }
		protected interface IStringRuneStaticData : IRuneStaticData<string> { }
		protected interface IVector3RuneStaticData : IRuneStaticData<Geom3d.Vector3> { }
		protected interface IBoolRuneResourceData : IRuneResourceData<bool> { }
		protected interface IByteRuneResourceData : IRuneResourceData<byte> { }
		protected interface IIntRuneResourceData : IRuneResourceData<int> { }
		protected interface IFloatRuneResourceData : IRuneResourceData<float> { }
		protected interface IDeltaTimeRuneResourceData : IRuneResourceData<DeltaTime> { }
		protected interface IStringRuneResourceData : IRuneResourceData<string> { }
		protected interface IVector3RuneResourceData : IRuneResourceData<Geom3d.Vector3> { }
	}
}
