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

		public interface IResourceData : IDataStruct
		{
		}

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

		protected interface ISkillShotTDispatchSData : IDataStruct, IStaticData
		{
		}

		protected interface ITargetChaseTDispatchSData : IDataStruct, IStaticData
		{
		}

		protected interface ITDispatchMacroactionSData : IDataStruct, IStaticData
		{
		}

		protected interface ITDispatchTickMacroactionSData : IDataStruct, IStaticData
		{
		}

		protected interface IFDispatchMacroactionSData : IDataStruct, IStaticData
		{
		}

		protected interface ITrajectoryNormalDDataSourceSData : IDataStruct, IStaticData
		{
		}

		protected interface ITranslatedTrajectoryDDataSourceSData : IDataStruct, IStaticData
		{
		}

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
