/*
 * Receives taps on rune level buttons, given the tapped view.
 */
using UISystem;

public interface IRuneLevelDelegate
{
	void OnRuneButtonTapped(View button);
}
