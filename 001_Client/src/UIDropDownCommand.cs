/// <summary>
/// Command for DropdownView
/// </summary>
public class UIDropDownCommand
{
  /// <summary>
  /// Handler for OnDropDownHandler
  /// </summary>
  /// <param name="newValue">New Value that send event</param>
  public delegate void OnDropDownHandler(int newValue);

  /// <summary>
  /// Handler for UndoHandler
  /// </summary>
  public delegate void UndoHandler();

  /// <summary>
  /// These are public fields rather than events, so any holder can replace or invoke them.
  /// </summary>
  public OnDropDownHandler Selected;

  public UndoHandler Undo;

  /// <summary>
  /// OnSelected event execute all subscribers and pass selected value
  /// </summary>
  /// <param name="value"> Значение для передачи в подписчики </param>
  public virtual void OnSelected(int value)
  {
    if (Selected != null)
    {
      Selected(value);
    }
  }

  /// <summary>
  /// Cancel event execute all undo events
  /// </summary>
  public virtual void Cancel()
  {
    if (Undo != null)
    {
      Undo();
    }
  }
}
