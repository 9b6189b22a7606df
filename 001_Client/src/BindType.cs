/// <summary>
/// Holds a value and calls subscribed callbacks when Set stores a different one. Set compares the
/// stored value with Equals, so an equal value raises nothing unless the forced overload gets true.
/// A null stored value always counts as changed. Reads go through Get or the implicit conversion to
/// T.
/// </summary>
public class BindType<T> : IReadOnlyBindType<T>
{
    protected T _value;
    protected event ValueChangedDelegate<T> _valueChanged;
    
    public void Set(T value)
    {
        if (_value == null || !_value.Equals(value))
        {
            _value = value;
            if (_valueChanged != null)
            {
                _valueChanged(_value);
            }
        }
    }

    public void Set(T value, bool forced)
    {
        if (_value == null || !_value.Equals(value) || forced)
        {
            _value = value;
            if (_valueChanged != null)
            {
                _valueChanged(_value);
            }
        }
    }

    public T Get()
    {
        return _value;
    }

    /// <summary>
    /// With force left true, the new callback also gets the current value at once, so a late
    /// subscriber starts in sync.
    /// </summary>
    public void Bind(ValueChangedDelegate<T> callback, bool force = true)
    {
        _valueChanged += callback;
        if (_valueChanged != null && force)
        {
            callback(_value);
        }
    }

    public void Detach(ValueChangedDelegate<T> callback)
    {
        _valueChanged -= callback;
    }

    public void DetachAll()
    {
        _valueChanged = null;
    }

    public static implicit operator T(BindType<T> bindType)
    {
        return bindType.Get();
    }
}
