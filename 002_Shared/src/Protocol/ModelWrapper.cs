using System;
using Shared.BinarySerializer;

namespace Shared.Protocol
{
	/// <summary>
	/// Wraps a received model of TModel in a new TWrapper box; a fresh wrapper gets a fresh model.
	/// </summary>
	public class ModelWrapper<TModel, TWrapper> : IModelConstructor
		where TModel : class, IDataStruct, new()
		where TWrapper : ModelBox<TModel>, new()
	{
		Type IModelConstructor.FromType { get { return typeof(TModel); } }
		Type IModelConstructor.ToType { get { return typeof(TWrapper); } }

		object IModelConstructor.Construct()
		{
			return Wrap(new TModel());
		}

		object IModelConstructor.Construct(object src)
		{
			return Wrap((TModel)src);
		}

		private static TWrapper Wrap(TModel model)
		{
			var wrapper = new TWrapper();
			wrapper.Init(model);
			return wrapper;
		}
	}
}
