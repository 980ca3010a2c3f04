using System.Collections;

namespace TelbeZo.Core;

public abstract class WeakEventManagerBase<T> : IReadOnlyWeakEventManagerDelegate<T> where T : Delegate
{
    private readonly Dictionary<WeakReference<object>, T> Dictionary = new();

    protected IEnumerable<T> GetCallbacks()
    {
        foreach (var key in Dictionary.Keys.ToArray())
        {
            if (key.TryGetTarget(out _) is false)
            {
                Dictionary.Remove(key);
        
                continue;
            }
        
            yield return Dictionary[key];
        }
    }

    public void Subscribe(object obj, T action)
    {
        Dictionary.Add(new WeakReference<object>(obj), action);
    }

    public void Unsubscribe(object obj, T action)
    {
        var (key, value) = Dictionary.FirstOrDefault(x => x.Value == action);
        if (key is not null && value is not null)
            Dictionary.Remove(key);
    }
}
public class WeakEventManager : WeakEventManagerBase<Action>, IReadOnlyWeakEventManager
{
    public void Invoke()
    {
        foreach (var callback in GetCallbacks())
            callback();
    }
}
public class WeakEventManager<T> : WeakEventManagerBase<Action<T>>, IReadOnlyWeakEventManager<T>
{
    public void Invoke(T value)
    {
        foreach (var callback in GetCallbacks())
            callback(value);
    }
}
public class WeakEventManager<T1, T2> : WeakEventManagerBase<Action<T1, T2>>, IReadOnlyWeakEventManager<T1, T2>
{
    public void Invoke(T1 value1, T2 value2)
    {
        foreach (var callback in GetCallbacks())
            callback(value1, value2);
    }
}
