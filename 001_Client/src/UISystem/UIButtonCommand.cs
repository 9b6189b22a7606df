namespace UISystem {

  /// <summary>
  /// Command class for using in <see cref="UIButtonView"/>
  /// </summary>
  public class UIButtonCommand
  {
    /// <summary>
    /// Handler for <see cref="Clicked"/>
    /// </summary>
    /// <param name="button">View that send event</param>
    public delegate void OnClickedHandler(View button);

    /// <summary>
    /// Handler for <see cref="Undo"/>
    /// </summary>
    public delegate void UndoHandler();

    /// <summary>
    /// Handler for <see cref="Selected"/>
    /// </summary>
    /// <param name="button">View that send event</param>
    public delegate void OnSelectHandler(View button);

    /// <summary>
    /// Addon for supervision button events
    /// </summary>
    public event OnClickedHandler Clicked;

    /// <summary>
    /// Undo at Cancel()
    /// </summary>
    public event UndoHandler Undo;

    /// <summary>
    /// Supervision OnSelect event
    /// </summary>
    public event OnSelectHandler Selected;

    /// <summary>
    /// OnClicked event execute all subscribers and pass button 
    /// </summary>
    /// <param name="button"> View для передачи в подписчики </param>
    public virtual void OnClicked(View button)
    {
      // Handlers run in order of subscription; if none are subscribed nothing happens.
      if (Clicked != null)
      {
        Clicked(button);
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
    /// OnSelect execute all subscribers subscribed to Selected and pass button
    /// </summary>
    /// <param name="button">View для передачи в подписчики OnSelected</param>
    public virtual void OnSelected(View button)
    {
      // Selected is separate from Clicked, so selection does not count as a click.
      if (Selected != null)
      {
        Selected(button);
      }
    }
  }
}
