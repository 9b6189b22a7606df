namespace Shared.Battle
{
	public abstract partial class Common
	{
		/// Базовый интерфейс для доступа к данным сущностей
		protected interface IEntityList
		{
			/// Поиск данных, если не найдено, то будет NullObject
			IDispatchData FindDispatch(ID<IDispatch> id);
			/// Поиск данных, если не найдено, то будет NullObject
			IUnitData FindUnit(ID<IUnit> id);
		}
		
		////////////
		protected interface IAbilitySetDataInternal
		{
			void Allocate();
			void Release();
			void SetData(int index, AbilityData data);
			void SetCallback(int index, AbilityCallback callback);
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
