namespace Shared.Battle
{
	public abstract partial class Common
	{
		/// Базовый интерфейс для доступа к данным сущностей
		public interface IEntityList
		{
			/// Поиск данных, если не найдено, то будет NullObject
			IDispatchData FindDispatch(ID<IDispatch> id);
			/// Поиск данных, если не найдено, то будет NullObject
			IUnitData FindUnit(ID<IUnit> id);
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
