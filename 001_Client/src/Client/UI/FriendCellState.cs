namespace Client.UI
{
    /// <summary>
    /// Full shows the buttons that the relationship allows; Invite shows only the invite button.
    /// </summary>
    public enum FriendCellState
    {
        Full,
        Invite
    }
}
