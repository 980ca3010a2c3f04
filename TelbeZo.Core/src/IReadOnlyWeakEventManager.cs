/*
 * The subscribing side of the weak event managers: owners subscribe and unsubscribe, and only the
 * holder of the manager itself can raise it.
 */
namespace TelbeZo.Core;

public interface IReadOnlyWeakEventManagerDelegate<T> where T : Delegate
{
    void Subscribe(object obj, T action);

    void Unsubscribe(object obj, T action);
}

public interface IReadOnlyWeakEventManager : IReadOnlyWeakEventManagerDelegate<Action> { }

public interface IReadOnlyWeakEventManager<T> : IReadOnlyWeakEventManagerDelegate<Action<T>> { }

public interface IReadOnlyWeakEventManager<T1, T2> : IReadOnlyWeakEventManagerDelegate<Action<T1, T2>> { }
