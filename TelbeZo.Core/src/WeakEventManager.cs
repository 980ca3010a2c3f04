/*
 * Event managers for zero, one or two arguments that share one weakly keyed subscription table.
 * Invoke enumerates snapshots of the table and of each callback list, so callbacks can subscribe
 * or unsubscribe while an event is being raised without breaking the enumeration.
 */
using System.Collections;
using System.Runtime.CompilerServices;

namespace TelbeZo.Core;

public abstract class WeakEventManagerBase<T> : IReadOnlyWeakEventManagerDelegate<T> where T : Delegate
{
    // The table holds an owner's callbacks only while the owner lives, even when they refer to it.
    private readonly ConditionalWeakTable<object, List<T>> Dictionary = new();

    protected IEnumerable<T> GetCallbacks()
    {
        foreach (var (_, callbacks) in Dictionary.ToArray())
        {
            foreach (var callback in callbacks.ToArray())
                yield return callback;
        }
    }

    public void Subscribe(object obj, T action)
    {
        // GetOrCreateValue creates an empty list on an owner's first subscription; adding the same
        // callback twice stores it, and invokes it, twice.
        Dictionary.GetOrCreateValue(obj).Add(action);
    }

    public void Unsubscribe(object obj, T action)
    {
        // List.Remove drops only one occurrence, and nothing happens for an owner that never
        // subscribed.
        if (Dictionary.TryGetValue(obj, out var callbacks))
            callbacks.Remove(action);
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
