/*
 * A value that tells its subscribers when it changes. Changed carries the old and the new value
 * and is raised only when the new value differs from the current one.
 */
namespace TelbeZo.Core;

public interface IReadOnlyBindable<T>
{
    T Value { get; }

    event Action<T, T> Changed;

    void SubscribeChanged(Action<T, T> action, bool invokeNow = false);
}

public class Bindable<T> : IReadOnlyBindable<T>
{
    private T _Value;

    public event Action<T, T> Changed = delegate { };

    public T Value
    {
        get => _Value;
        set
        {
            if (EqualityComparer<T>.Default.Equals(_Value, value)) return;

            var old = _Value;
            _Value = value;
            Changed(old, value);
        }
    }

    public Bindable(T value) => _Value = value;

    public void SetValue(T value) => Value = value;

    /// <summary>
    /// With invokeNow the action is called at once with the current value as both old and new.
    /// </summary>
    public void SubscribeChanged(Action<T, T> action, bool invokeNow = false)
    {
        Changed += action;
        if (invokeNow) action(_Value, _Value);
    }
}
