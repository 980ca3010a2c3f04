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

            // Values can be duplicated..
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
                        return Un();
                }

                IEnumerator<T> Un()
                {
                    foreach (var item in Values)
                    {
                        Cache.Add(item);
                        yield return item;
                    }
                    Cached = true;
                }
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
