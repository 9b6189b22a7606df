using System;
using Shared.BinarySerializer;
using Shared.Pool;

namespace Shared.Protocol
{
	/// <summary>
	/// Wraps a received model of TModel in a pooled TWrapper box; a fresh wrapper gets a fresh
	/// pooled model.
	/// </summary>
	public class ModelWrapperWithPool<TModel, TWrapper> : IModelConstructor
		where TModel : class, IDataStruct, ICollectable, new()
		where TWrapper : ModelBox<TModel>, ICollectable, new()
	{
		Type IModelConstructor.FromType { get { return typeof(TModel); } }
		Type IModelConstructor.ToType { get { return typeof(TWrapper); } }

		object IModelConstructor.Construct()
		{
			return Wrap(ObjectPool<TModel>.Allocate());
		}

		object IModelConstructor.Construct(object src)
		{
			return Wrap((TModel)src);
		}

		private static TWrapper Wrap(TModel model)
		{
			var wrapper = ObjectPool<TWrapper>.Allocate();
			wrapper.Init(model);
			return wrapper;
		}
	}
}
