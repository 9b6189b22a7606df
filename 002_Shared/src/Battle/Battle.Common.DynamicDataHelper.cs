namespace Shared.Battle
{
	using UInt32 = System.UInt32;
	using Type = System.Type;
	public abstract partial class Common
	{
		/// <summary>
		/// Helper class provide dynamic data registration and get operations.
		/// </summary>
		protected static class DynamicDataHelper
		{
			/// <summary>
			/// Register IDynamicData in Editor or DDataRegistrator. Usage in ICommandHandler.OnRegister.
			/// </summary>
			/// <typeparam name="TDData">IDynamicData derived type.</typeparam>
			/// <param name="registrator">DDataRegistrator.</param>
			/// <param name="implementor">Implementor instance.</param>
			/// <param name="guid">Data guid identification.</param>
			/// <param name="paramName">Type guid identification.</param>
			/// <param name="useCaseRestrictions">Usable restrictions in context.</param>
			public static void RegisterDData<TDData>(Common.IDDataRegistrator registrator, TDData implementor
				, string guid, string paramName, int useCaseRestrictions = 0)
				where TDData : Common.IDynamicData
			{
				// In the editor a descriptor with type, name and guid is registered instead of the
				// implementor itself.
				if (registrator.IsEditor)
				{
					registrator.Append<Common.DynamicDataInfo>(
						new Common.DynamicDataInfo(typeof(TDData), paramName, guid, useCaseRestrictions));
				}
				else
				{
					// At runtime only the implementor is appended; paramName, guid and
					// useCaseRestrictions are not used on this path.
					registrator.Append<TDData>(implementor);
				}
			}
			/// <summary>
			/// Prepare restriction in Editor mode.
			/// </summary>
			/// <param name="registrator">DDataRegistrator.</param>
			/// <param name="guid">Data guid to apply restrictions.</param>
			/// <param name="restrictions">Restrictions value.</param>
			public static void SetDDataRestriction(Common.IDDataRegistrator registrator, string guid, int restrictions)
			{
				// Restrictions are applied only in the editor; at runtime this call does nothing.
				if (registrator.IsEditor)
				{
					registrator.SetDDataRestriction(guid, restrictions);
				}
			}
		}

		/// <summary>
		/// Helper class provide dynamic data registration data and implementation.
		/// </summary>
		protected class DynamicDataInfo : Common.IDynamicData
		{
			/// <summary>
			/// Editor-side descriptor of a dynamic data type; it holds metadata only, no
			/// implementation.
			/// </summary>
			public DynamicDataInfo(Type type, string name, string guid, int restrictions)
			{
				this.Type = type;
				this.Name = name;
				this.Guid = guid;
				this.Restrictions = restrictions;
			}

			public override string ToString()
			{
				return string.Format("Type {0} Name {1} Guid {2} Restriction {3}", Type, Name, Guid, Restrictions);
			}

			/// <summary>
			/// Resource data type. Used to register atomic data or implementation.
			/// </summary>
			public Type Type { get; private set; }
			
			/// <summary>
			/// Guid as string. Unique string identification.
			/// </summary>
			public string Guid { get; private set; }
			
			/// <summary>
			/// Guid name. Represents context name.
			/// </summary>
			public string Name { get; private set; }
			
			/// <summary>
			/// Restrictions bits flags. Use out context of IDynamicData usage.
			/// </summary>
			public int Restrictions { get; private set; }

			/// <summary>
			/// Set restrictions bits flags. Use out context of IDynamicData usage.
			/// </summary>
			public void SetRestrictions(int restrictions)
			{
				this.Restrictions = restrictions;
			}

			/// <summary>
			/// Returns the same instance, so every clone shares one Restrictions value.
			/// </summary>
			public IDynamicData Clone()
			{
				return this;
			}
		}
	}
}
