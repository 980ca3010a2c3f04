/*
 * Invoke runs an action only if more than Interval milliseconds have passed since construction,
 * Reset or the last accepted call, and restarts the timer before running it.
 */
using System;
using System.Diagnostics;

namespace TelbeZo.Core;

public class Limiter
{
    public int Interval;
    public bool InvokeAllowed => Stopwatch.ElapsedMilliseconds > Interval;

    private readonly Stopwatch Stopwatch = Stopwatch.StartNew();

    public Limiter(int interval) => Interval = interval;

    public void Reset() => Stopwatch.Restart();

    public bool Invoke(Action action)
    {
        if (!InvokeAllowed) return false;

        Stopwatch.Restart();
        action.Invoke();

        return true;
    }
}
