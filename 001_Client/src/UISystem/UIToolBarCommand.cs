namespace UISystem {
 
  /// <summary>
  /// Команда для UIToolbarController
  /// </summary>
  public class UIToolBarCommand
  {
    /// <summary>
    /// Handler for OnToggledSelected
    /// </summary>
    /// <param name="toggleId">ID выбранного тоггла</param>
    /// <param name="value">Значение</param>
    public delegate void OnToggledSelected(int toggleId, bool value);

    /// <summary>
    /// Handler for <see cref="Undo"/>
    /// </summary>
    public delegate void UndoHandler();

    /// <summary>
    /// Addon for supervision toggle events
    /// </summary>
    public OnToggledSelected Toggled;

    /// <summary>
    /// Undo at Cancel()
    /// </summary>
    public UndoHandler Undo;

    /// <summary>
    /// OnToggled event execute all subscribers and pass button 
    /// </summary>
    /// <param name="toggleId"> id </param>
    /// <param name="value">Значение</param>
    public virtual void OnToggled(int toggleId, bool value)
    {
      // The toggle id and state are passed through unchanged; with no subscribers the call does
      // nothing.
      if (Toggled != null)
      {
        Toggled(toggleId, value);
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
  }
}
