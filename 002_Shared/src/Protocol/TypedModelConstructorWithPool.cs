using System;
using Shared.BinarySerializer;
using Shared.Pool;

namespace Shared.Protocol
{
	/// <summary>
	/// Like TypedModelConstructor, but fresh models come from the object pool, so the receiver
	/// releases them when done.
	/// </summary>
	public class TypedModelConstructorWithPool<T> : IModelConstructor
		where T: class, IDataStruct, ICollectable, new()
	{
		private static readonly Type mType = typeof(T);

		Type IModelConstructor.FromType { get { return mType; } }
		Type IModelConstructor.ToType { get { return mType; } }

		object IModelConstructor.Construct()
		{
			return ObjectPool<T>.Allocate();
		}

		object IModelConstructor.Construct(object src)
		{
			return src;
		}
	}
}
