using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Window for renaming a build; a name is accepted only at 3 to 16 characters.
/// </summary>
public class GUIHeroInfoRuneSetNameView : UISystem.View
{
	#region Editor interface

	[SerializeField]
	private UISystem.UIInputFieldView _inputView;

	[SerializeField]
	private UISystem.UIButtonView _btnSaveBuildName;

	[SerializeField]
	private UISystem.UIButtonView _btnCancel;

	#endregion

	#region Private variables

	/// <summary>
	/// Rune set name window delegate.
	/// </summary>
	private IRuneSetNameDelegate _delegate;

	/// <summary>
	/// Initial value for the input text.
	/// </summary>
	private string _initialValue;

	#endregion

	#region Public interface

	/// <summary>
	/// Shows the rune set name window with the given priority.
	/// </summary>
	public override void Show(int priority)
	{
		base.Show(priority);

		// Removing before adding keeps a single handler when Show is called again without Hide.
		_btnSaveBuildName.Command.Clicked -= OnBtnSaveClicked;
		_btnCancel.Command.Clicked -= OnBtnCancelClicked;

		_btnSaveBuildName.Command.Clicked += OnBtnSaveClicked;
		_btnCancel.Command.Clicked += OnBtnCancelClicked;

		// The input is reset from the value given to SetupView on every show, so earlier unsaved
		// edits are dropped.
		_inputView.Text = _initialValue;
	}

	/// <summary>
	/// Hides the rune set name window.
	/// </summary>
	public override void Hide()
	{
		_btnSaveBuildName.Command.Clicked -= OnBtnSaveClicked;
		_btnCancel.Command.Clicked -= OnBtnCancelClicked;

		base.Hide();
	}

	/// <summary>
	/// Initialize the rune set name window by given parameters.
	/// </summary>
	public void SetupView(string initialValue, IRuneSetNameDelegate del)
	{
		// Takes effect on the next Show, which copies the value into the input.
		_initialValue = initialValue;
		_delegate = del;
	}

	#endregion

	#region Input validation

	/// <summary>
	/// Performs a check for input correctness.
	/// </summary>
	private bool ValidateInput(string value)
	{
		bool isValid = false;

		// Length counts UTF-16 chars, so surrogate pairs count as two; "abc" passes, "ab" fails.
		if (value.Length >= 3 &&
			value.Length <= 16)
		{
			isValid = true;
		}

		return isValid;
	}

	/// <summary>
	/// Shows the alert view with the warning message.
	/// </summary>
	private void ShowWarning()
	{
		Client.UI.GUIAlertController controller = Client.UI.GUIAlertController.CreateWarningAlert(
			I2.Loc.ScriptLocalization.warnings.runset_name_failed_title,
			I2.Loc.ScriptLocalization.warnings.runset_name_failed_text,
			I2.Loc.ScriptLocalization.common.ok_button_text,
			null);

		MonoSingleton<UISystem.WindowsPool>.Instance.ShowWindow(
			controller,
			UISystem.Constants.WindowsPriority.Blocker);
	}

	#endregion

	#region Event handlers

	/// <summary>
	/// Processes the save button interactions.
	/// </summary>
	private void OnBtnSaveClicked(UISystem.View button)
	{
		// An invalid name keeps the window open behind a warning alert and does not reach the
		// delegate.
		if (!ValidateInput(_inputView.Text))
		{
			ShowWarning();

			return;
		}

		// "Save" option
		if (_delegate != null)
		{
			_delegate.OnBtnSaveClicked(button, _inputView.Text);
		}

		Hide();
	}

	/// <summary>
	/// Processes the cancel button interactions.
	/// </summary>
	private void OnBtnCancelClicked(UISystem.View button)
	{
		// "Cancel" option
		if (_delegate != null)
		{
			_delegate.OnBtnCalcelClicked(button);
		}

		Hide();
	}

	#endregion
}
