public delegate void ValueChangedDelegate<T>(T value);

/// <summary>
/// The reading side of a BindType: its value and its change listeners. Binding through it does not
/// call the new listener at once unless asked to.
/// </summary>
public interface IReadOnlyBindType<T>
{
    T Get();
    void Bind(ValueChangedDelegate<T> callback, bool executeCallbackOnBinding = false);
    void Detach(ValueChangedDelegate<T> callback);
}
