using System;

/// <summary>
/// Marks a member that must not call the engine, so it can run on a worker thread.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
public sealed class NoUnityAttribute : Attribute
{
}

/// <summary>
/// Marks a member that is safe to call from a worker thread although what it calls is not marked.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
public sealed class SwearNoUnityAttribute : Attribute
{
}
