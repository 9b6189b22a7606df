namespace Shared.Battle
{
	public abstract partial class Common
	{
		/////////
		/// Базовый интерфейс для работы с данными сущности, нужен для доступа к обобщенным свойствам
		/// и контейнерам данных
		public interface IComponent<out TOwner>
			where TOwner : IEntityData
		{
			TOwner Owner { get; }
		}

		/// Базовый интерфейс для доступа к данным сущностей
		public interface IEntityList
		{
			/// Поиск данных, если не найдено, то будет NullObject
			IDispatchData FindDispatch(ID<IDispatch> id);
			/// Поиск данных, если не найдено, то будет NullObject
			IUnitData FindUnit(ID<IUnit> id);
		}
		
		////////////
		/// Контейнер данных по отгрузкам
		public interface IDispatchDataProviderStatic : IDataBase
		{
			/// ResourceId эфекта отгрузки.
			ResourceID EffectId { get; }

			/// From Точка отправления отгрузки.
			UniversalTarget From { get; }
			/// To Точка приземления отгрузки.
			UniversalTarget To { get; }
		}

		////////////
		/// Базовый интерфейс для данных юнита: минимальный набор данных для построения обработчика юнита
		public interface IUnitDataProviderStatic : IDataBase
		{
			BattleTopology.PlayerRole Role { get; }
			UnitClassValue ClassType { get; }
			short DescriptionId { get; }
			short SkinId { get; }
			IAbilitySetData Abilities { get; }
			byte[] ActiveRunes { get; }
			short SummonersPowerId { get; }
		}

		////////////
		public interface IAbilitySetDataInternal
		{
			void Allocate();
			void Release();
			void SetData(int index, AbilityData data);
			void SetCallback(int index, AbilityCallback callback);
		}

		////////////
		public interface IVisualObjectBase
		{
			VisualType ObjectType { get; }
			ID<IVisualObject> Id { get; }
		}

		////////////
		public interface IVisualObjectUpdate : IVisualObjectBase
		{
		}

		////////////
		public interface IVisualObject : IVisualObjectBase, IVisualObjectUpdate
		{
			ID<IEntity> Owner { get; }
			ResourceID ResourceId { get; }
			bool IsChanged { get; }
			void SetChanged();
			void ClearChanged();

			VisualObjectUpdateData CreateUpdateData();
			bool Differ(IVisualObjectUpdate newObj);            
			void Update(IVisualObjectUpdate update);
		}

		////////////
		public interface IFxlObjectUpdate : IVisualObjectUpdate
		{
		}

		////////////
		/// Визуальные эффекты
		public interface IFxObject : IVisualObject, IFxlObjectUpdate
		{
			IFxObjectResData EffectData { get; }
			float DirectionToCaster { get; }
		}

		////////////
		public interface IUIObjectUpdate : IVisualObjectUpdate
		{
			Time LiveTillTime { get; }
			byte Count { get; }
		}

		////////////
		public interface IMovement
		{
			/// Add user to collision checking
			ID<IMovementUser> AddUser(int teamID, float radius, Geom2d.Vector position);

			/// Remove user by id
			void RemoveUser(ID<IMovementUser> id);

			/// Changes the users position to `newPosition` in archive data, because of a skill.
			void ForcedMove(ID<IMovementUser> id, Geom2d.Vector newPosition);

			/// Try to moving with sliding
			Geom2d.Vector Move(ID<IMovementUser> id, Geom2d.Vector newPosition, out bool hasCollision);

			/// Try to moving without sliding
			Geom2d.Vector MoveNoSlide(ID<IMovementUser> id, Geom2d.Vector newPosition, out bool hasCollision);

			/// Teleporting the user as close to `newPosition`as possible(from path/nav-mesh perspective).
			Geom2d.Vector Teleport(ID<IMovementUser> id, Geom2d.Vector newPosition, out bool cantTeleport);

			/// Getting the closest point to `position` that a user can move to(from path/nav-mesh perspective).
			Geom2d.Vector ClosestPassablePoint(int teamID, float radius, Geom2d.Vector position, out bool found);

			/// Getting the closest point to `point` that a user can move to, searching only from his place outwards(no further `range`).
			Geom2d.Vector ClosestPassablePointToPointNearUser(ID<IMovementUser> id, Geom2d.Vector newPosition, float maxDistance);

			/// Getting a heading for the user that showes how to to avoid collider obstacle inside `lookDistance` distance(from path/nav-mesh perspective).
			Geom2d.Vector LocalAvoidance(ID<IMovementUser> id, float lookDistance, Geom2d.Vector newPosition);

			/// Returns true if user is inside a bush. `bushId` reference on this bush if `true`, otherwise invalid
			bool IsInBush(ID<IMovementUser> id, out int bushID);

			/// Returns the user's area id
			int AreaID(ID<IMovementUser> id);

			/// Setups area passability flag
			void SetAreaPassability(int teamID, int areaId, bool value);
			/// <summary>
			/// Applies a bit mask to area passability for all teams at once; see
			/// SetAreaPassabilityMask in the navmesh implementation.
			/// </summary>
			void SetAreaPassabilityMask(int areaId, int value, int mask);

			/// Returns passability for a team
			bool IsPointPassable(int teamID, float radius, Geom2d.Vector position);
		}



		/** Компонент отвечает за группировку параметров юнита */
		protected interface IUnitParamSetComponentCore : IChangeableComponent
		{
			int MaxHealth { get; }

			float AttackSpeed { get; }

			float Speed { get; }

			float Size { get; }
		}
	}
}
