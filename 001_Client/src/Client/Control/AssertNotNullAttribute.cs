using System;

namespace Client.Control {
	/// <summary>
	/// Marks a serialized field that the prefab must fill.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class AssertNotNullAttribute : Attribute {
	}
}
