namespace Client.UI
{
    /// <summary>
    /// How the player left a changed rune set: saved, discarded, cancelled, or nothing to save.
    /// </summary>
    public enum RuneSetUpdateResult
    {
        None,
        Save,
        Discard,
        Cancel
    }
}
