/*
 * Provides list helpers for batching. ChunkBy splits items by index into fixed-size groups, so 450
 * items by 200 give 200, 200 and 50. TakeLast keeps the final N items, or all of them when there
 * are fewer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BeldaRo
{
    public static class ListExtensions
    {
        public static List<List<T>> ChunkBy<T>(this List<T> source, int chunkSize)
        {
            return source
                .Select((x, i) => new { Index = i, Value = x })
                .GroupBy(x => x.Index / chunkSize)
                .Select(x => x.Select(v => v.Value).ToList())
                .ToList();
        }

        public static IEnumerable<T> TakeLast<T>(this IEnumerable<T> source, int N)
        {
            return source.Skip(Math.Max(0, source.Count() - N));
        }
    }
}
