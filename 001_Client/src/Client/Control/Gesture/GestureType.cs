/*
 * Gesture kinds, with None at zero and the rest numbered after it.
 */
namespace Client.Control.Gesture
{
    public enum GestureType
    {
        None = 0,
        Meta,
        Tap,
        LongPress
    }
}
