using System.Collections.Generic;

namespace Shared.Battle
{
	/// <summary>
	/// Named counters of a battle for monitoring: set, incremented, averaged or tracked as
	/// min/max.
	/// </summary>
	public interface IDashboard
	{
		void Clear();
		void SetParam(string name, int value);
		void IncParam(string name, int delta);
		void AvgParam(string name, double value);
		void MinMaxParam(string name, int value);
		bool GetMinMaxParam(string name, out int min, out int max);
		double GetDoubleParam(string name);
		int GetIntParam(string name);
	}

	/// <summary>
	/// Where an entity is drawn between two logic ticks.
	/// </summary>
	public interface IInterpolatedPosition
	{
		Geom2d.Vector InterpolatedPosition { get; }
		Geom2d.Vector InterpolatedDirection { get; }
		Geom2d.Vector InterpolatedSpeed { get; }
		DeltaTime InterpolationLag { get; }
	}

	/// <summary>
	/// What an entity of the world is.
	/// </summary>
	public enum EntityType : byte
	{
		Unit,
		Dispatch,
	}

	/// <summary>
	/// A dispatch (projectile, area effect) as logic and presentation see it.
	/// </summary>
	public interface IDispatch : IEntity
	{
		Common.IDispatchResData EffectData { get; }
		UniversalTarget From { get; }
		UniversalTarget To { get; }
		float Progress { get; }
	}

	/// <summary>
	/// The runes a unit has switched on.
	/// </summary>
	public interface IActiveRunes
	{
		bool IsRuneEnabled(int runeId);
	}

	/// <summary>
	/// A unit's abilities as seen from outside the logic.
	/// </summary>
	public interface IAbilitySet
	{
		int[] GetSlotTypeIds(Common.AbilitySlotType slotType);

		Common.IAbilitySlotInfo GetSlotInfo(Common.AbilitySlotType slotType, int slotTypeId);

		/// <summary>
		/// The slot standing in for the given one and till when, even when that time is past.
		/// </summary>
		int GetSynonimSlot(Common.AbilitySlotType slotType, int slotTypeId, out Time tillTime);
	}

	/// <summary>
	/// A shape or value of the logic shown for debugging, owned by the info OwnerId.
	/// </summary>
	public interface ILogicInfo : ILogicInfoUpdate
	{
		ID<ILogicInfo> OwnerId { get; }
		string Name { get; }
	}

	public interface ILogicGeometryUpdate : ILogicInfoUpdate
	{
		Geom2d.Vector Center { get; }
		Geom2d.Vector Direction { get; }
	}

	public interface ILogicGeometry : ILogicInfo, ILogicGeometryUpdate
	{
	}

	public interface IRectLogicGeometry : ILogicGeometry, IRectLogicGeometryUpdate
	{
	}

	public interface ICircleLogicGeometryUpdate : ILogicInfoUpdate, ILogicGeometryUpdate
	{
		Geom2d.Circle Circle { get; }
	}

	public interface ICircleLogicGeometry : ILogicGeometry, ICircleLogicGeometryUpdate
	{
	}

	public interface ICircleSectorLogicGeometryUpdate : ILogicInfoUpdate, ILogicGeometryUpdate
	{
		Geom2d.CircleSector Sector { get; }
	}

	public interface ICircleSectorLogicGeometry : ILogicGeometry, ICircleSectorLogicGeometryUpdate
	{
	}

	/// <summary>
	/// Kind of casting a unit is busy with.
	/// </summary>
	public enum AbilityCastType : byte
	{
		None,
		SimpleCasting,
	}
}

namespace Shared.Battle.Components
{
	public interface IPositionComponent
	{
	}

	public interface IUnitModelComponent
	{
	}

	public interface IUnitSpeedComponent
	{
	}

	public interface IVisualObjectSetComponent
	{
	}
}

namespace Shared.Constants
{
	/// <summary>
	/// Where on a unit an effect is attached.
	/// </summary>
	public enum AnchorType
	{
		Body,
		Mid,
		CHEST,
		CHARACTER_CENTER,
		HPBar,
		FlyOffText,
		Projectile,
		UtilsPointCast,
		UtilsPointGround,
		UtilsPointMid,
	}
}

namespace Shared.BinarySerializer
{
	/// <summary>
	/// A serializer that reads.
	/// </summary>
	public interface IBinaryReader : IBinarySerializer
	{
	}

	/// <summary>
	/// A serializer that writes.
	/// </summary>
	public interface IBinaryWriter : IBinarySerializer
	{
	}
}
