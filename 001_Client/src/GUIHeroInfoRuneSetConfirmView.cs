using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Save, discard and cancel buttons each call the delegate and then close the window.
/// </summary>
public class GUIHeroInfoRuneSetConfirmView : UISystem.View
{
	#region Editor interface

	[SerializeField]
	private UISystem.UIButtonView _btnSaveBuild;

	[SerializeField]
	private UISystem.UIButtonView _btnDiscardBuild;

	[SerializeField]
	private UISystem.UIButtonView _btnCancelBuild;

	#endregion

	#region Private variables

	/// <summary>
	/// Rune set confirmation delegate.
	/// </summary>
	private IRuneSetConfirmDelegate _delegate;

	#endregion

	#region Public interface

	/// <summary>
	/// Sets the current rune confirm delegate.
	/// </summary>
	public IRuneSetConfirmDelegate Delegate
	{
		set
		{
			// Unsubscribes the old delegate first so replacing it never fires both.
			if (_delegate != null)
			{
				_btnSaveBuild.Command.Clicked -= _delegate.OnClickBtnSave;
				_btnDiscardBuild.Command.Clicked -= _delegate.OnClickBtnDiscard;
				_btnCancelBuild.Command.Clicked -= _delegate.OnClickBtnCancel;
			}

			_delegate = value;

			if (_delegate != null)
			{
				_btnSaveBuild.Command.Clicked += _delegate.OnClickBtnSave;
				_btnDiscardBuild.Command.Clicked += _delegate.OnClickBtnDiscard;
				_btnCancelBuild.Command.Clicked += _delegate.OnClickBtnCancel;
			}
		}
	}

	#endregion

	#region Public interface

	/// <summary>
	/// Shows the rune set confirmation window with the given priority.
	/// </summary>
	public override void Show(int priority)
	{
		base.Show(priority);

		// Hide removes these again, so each Show adds one close handler per button; showing twice
		// without hiding would add two.
		_btnSaveBuild.Command.Clicked += OnBtnClicked;
		_btnDiscardBuild.Command.Clicked += OnBtnClicked;
		_btnCancelBuild.Command.Clicked += OnBtnClicked;
	}

	/// <summary>
	/// Hides the rune set confirmation window.
	/// </summary>
	public override void Hide()
	{
		_btnSaveBuild.Command.Clicked -= OnBtnClicked;
		_btnDiscardBuild.Command.Clicked -= OnBtnClicked;
		_btnCancelBuild.Command.Clicked -= OnBtnClicked;

		base.Hide();
	}

	#endregion

	#region Event handlers

	/// <summary>
	/// Processes the UI buttons interactions.
	/// </summary>
	private void OnBtnClicked(UISystem.View button)
	{
		Hide();
	}

	#endregion
}
