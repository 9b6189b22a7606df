using System;
using System.Collections.Generic;
using Shared.BinarySerializer;

namespace Shared.Protocol
{
	/// <summary>
	/// The protocol's model table. Append binds a message code (the model index written ahead of a
	/// data struct) to a constructor; a code appended again takes the new constructor. Extend adds
	/// a constructor that builds another type from a model of its FromType, found by
	/// FindConstructor. A type with no code is created by type, as the declared type of its field.
	/// </summary>
	public class ModelFactory : IDataStructFactory
	{
		static readonly Dictionary<int, IModelConstructor> sByIndex = new Dictionary<int, IModelConstructor>();
		static readonly Dictionary<Type, int> sIndexByType = new Dictionary<Type, int>();
		static readonly Dictionary<Type, IModelConstructor> sExtensions = new Dictionary<Type, IModelConstructor>();

		public static void Append(int index, IModelConstructor constructor)
		{
			lock (sByIndex)
			{
				IModelConstructor old;
				if (sByIndex.TryGetValue(index, out old))
					sIndexByType.Remove(old.FromType);
				sByIndex[index] = constructor;
				sIndexByType[constructor.FromType] = index;
			}
		}

		public static void Extend(IModelConstructor constructor)
		{
			lock (sByIndex)
			{
				sExtensions[constructor.FromType] = constructor;
			}
		}

		/// <summary>
		/// The extension for type, else the constructor appended for it, else null.
		/// </summary>
		public static IModelConstructor FindConstructor(Type type)
		{
			lock (sByIndex)
			{
				IModelConstructor constructor;
				if (sExtensions.TryGetValue(type, out constructor))
					return constructor;
				int index;
				if (sIndexByType.TryGetValue(type, out index))
					return sByIndex[index];
				return null;
			}
		}

		public bool SerialiseModelIndex()
		{
			return true;
		}

		public int? GetIndexForModel(Type modelType)
		{
			lock (sByIndex)
			{
				int index;
				if (modelType != null && sIndexByType.TryGetValue(modelType, out index))
					return index;
				return null;
			}
		}

		public object CreateDataStruct(int modelIndex)
		{
			IModelConstructor constructor;
			lock (sByIndex)
			{
				if (!sByIndex.TryGetValue(modelIndex, out constructor))
					return null;
			}
			return constructor.Construct();
		}

		public object CreateDataStruct(Type modelType)
		{
			if (modelType.IsAbstract || modelType.GetConstructor(Type.EmptyTypes) == null)
				return null;
			return Activator.CreateInstance(modelType);
		}
	}
}
