/*
 * Receives the name view's save tap with the entered name, or cancel.
 */
using UISystem;

public interface IRuneSetNameDelegate
{
	void OnBtnSaveClicked(View button, string name);
	void OnBtnCalcelClicked(View button);
}
