namespace UISystem {

  /// <summary>
  /// Command class for using in toggle group events
  /// </summary>
  public class UIToggleGroupCommand
  {
    /// <summary>
    /// Handler for OnSelectHandler из <see cref="Selected"/>
    /// </summary>
    /// <param name="button">View that send event</param>
    public delegate void OnSelectHandler(View button);

    /// <summary>
    /// Handler for OnSelectHandler из <see cref="Clicked"/> and send toggle view with event transaction
    /// </summary>
    /// <param name="button">View that send event</param>
    public delegate void OnSelectHandlerToggle(UIToggleView button);

    /// <summary>
    /// Handler for <see cref="Undo"/>
    /// </summary>
    public delegate void UndoHandler();

    /// <summary>
    /// Addon for supervision toggleGroup events
    /// </summary>
    public OnSelectHandlerToggle Clicked;

    /// <summary>
    /// Undo at Cancel()
    /// </summary>
    public UndoHandler Undo;

    /// <summary>
    /// Supervision OnSelect event
    /// </summary>
    public OnSelectHandler Selected;

    /// <summary>
    /// OnClicked event execute all subscribers and pass toggle button
    /// </summary>
    /// <param name="toggle"> Toggle that send event </param>
    public virtual void OnClicked(UIToggleView toggle)
    {
      // Clicked is given the toggle view, while Selected is given a general View.
      if (Clicked != null)
      {
        Clicked(toggle);
      }
    }

    /// <summary>
    /// Cancel event execute all undo events
    /// </summary>
    public virtual void Cancel()
    {
      // Cancel only raises Undo and does not restore state itself.
      if (Undo != null)
      {
        Undo();
      }
    }

    /// <summary>
    /// OnSelect execute all subscribers when button is selected also event uses for switching toggle groups
    /// </summary>
    /// <param name="button"> View that send event transaction </param>
    public virtual void OnSelected(View button)
    {
      // With no subscribers the call does nothing.
      if (Selected != null)
      {
        Selected(button);
      }
    }
  }
}
