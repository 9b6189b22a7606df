/*
 * Converts objects from FromType to ToType, either fresh or built from a source object.
 */
using System;

namespace Shared.Protocol
{
	public interface IModelConstructor
	{
		Type FromType { get; }
		Type ToType { get; }

		object Construct();
		object Construct(object src); 	
	}
}
