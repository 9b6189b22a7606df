/*
 * Receives the rune set confirm view's save, discard and cancel taps.
 */
using UISystem;

public interface IRuneSetConfirmDelegate
{
	void OnClickBtnSave(View button);
	void OnClickBtnDiscard(View button);
	void OnClickBtnCancel(View button);
}
