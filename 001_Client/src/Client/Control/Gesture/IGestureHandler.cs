namespace Client.Control.Gesture
{
	/// <summary>
	/// What a gesture reports to; each kind of gesture casts it to its own handler interface.
	/// </summary>
	public interface IGestureHandler
	{
	}
}
