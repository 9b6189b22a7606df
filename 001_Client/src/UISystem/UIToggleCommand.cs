namespace UISystem {
 
  /// <summary>
  ///  Command class for using in <see cref="UIToggleView"/>
  /// </summary>
  public class UIToggleCommand
  {
    /// <summary>
    /// Handler for <see cref="Toggled"/>
    /// </summary>
    /// <param name="isSelected">Is toggle now switched on</param>
    public delegate void OnToggledHandler(bool isSelected);

    /// <summary>
    /// Handler for <see cref="Undo"/>
    /// </summary>
    public delegate void UndoHandler();

    /// <summary>
    /// Addon for supervision toggle events
    /// </summary>
    public OnToggledHandler Toggled;

    /// <summary>
    /// Undo at Cancel()
    /// </summary>
    public UndoHandler Undo;

    /// <summary>
    /// OnToggled execute all subscribers and pass toggle state
    /// </summary>
    /// <param name="isSelected"> Is toggle switch on </param>
    public virtual void OnToggled(bool isSelected)
    {
      // With no subscribers the call does nothing.
      if (Toggled != null)
      {
        Toggled(isSelected);
      }
    }

    /// <summary>
    /// Undo execute all undo events
    /// </summary>
    public virtual void Cancel()
    {
      // Cancel only raises Undo and does not restore state itself.
      if (Undo != null)
      {
        Undo();
      }
    }
  }
}
