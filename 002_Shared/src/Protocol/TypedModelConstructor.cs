/*
 * Implements IModelConstructor for one IDataStruct type T. FromType and ToType both report T.
 * Construct() makes an empty T through its parameterless constructor, and Construct(src) returns
 * src unchanged.
 */
using System;
using Shared.BinarySerializer;

namespace Shared.Protocol
{
	public class TypedModelConstructor<T> : IModelConstructor
		where T: IDataStruct, new()
	{
		private static readonly Type mType = typeof(T);
		
		Type IModelConstructor.FromType { get { return mType; } }
		Type IModelConstructor.ToType { get { return mType; } }

		object IModelConstructor.Construct()
		{
			return new T();
		}

		object IModelConstructor.Construct(object src)
		{
			return src;
		}
	}
}
