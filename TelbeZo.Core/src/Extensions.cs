/*
 * Wraps a sequence so that its source is enumerated on each pass until one pass reaches the end,
 * after which every later pass replays the stored list instead. The lock guards the stored list
 * and the flag between concurrent passes.
 */
using System.Collections;
using System.Collections.Generic;

namespace TelbeZo.Core
{
    public static class Extensions
    {
        public static CachedEnumerable<T> Cached<T>(this IEnumerable<T> enumerable)
        {
            return new CachedEnumerable<T>(enumerable);
        }

        public class CachedEnumerable<T> : IEnumerable<T>
        {
            public CachedEnumerable(IEnumerable<T> values) {
                Values = values;
            }

            // Filled by the first pass that reaches the end, so a partial pass adds nothing to it.
            private readonly List<T> Cache = new List<T>();
            private bool Cached;

            private readonly IEnumerable<T> Values;


            public IEnumerator<T> GetEnumerator()
            {
                lock (Cache)
                {
                    if (Cached)
                        return Cache.GetEnumerator();
                    else
                        return EnumerateAndCache();
                }

                // Each pass buffers into its own list and publishes only after the source ends.
                // Because this is an iterator, the source is not read until the first MoveNext,
                // outside the lock.
                IEnumerator<T> EnumerateAndCache()
                {
                    var values = new List<T>();
                    foreach (var item in Values)
                    {
                        values.Add(item);
                        yield return item;
                    }
                    lock (Cache)
                    {
                        // Two passes that both finish before either publishes would otherwise
                        // append the items twice, so only the first one's items are kept.
                        if (!Cached) Cache.AddRange(values);
                        Cached = true;
                    }
                }
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
