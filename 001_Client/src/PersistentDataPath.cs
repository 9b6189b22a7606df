using UnityEngine;

/// <summary>
/// Application.persistentDataPath read once, so code off the main thread can use it.
/// </summary>
public static class PersistentDataPath
{
    public static readonly string persistentDataPath = Application.persistentDataPath;
}
