/*
 * Provides null-tolerant emptiness checks, a last-element test and a per-item action loop over any
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRIBETIX.Shared.Extensions {
    public static class IEnumerableExtensions {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> value) => value == null || !value.Any();
        public static bool IsNotNullOrEmpty<T>(this IEnumerable<T> value) => value != null && value.Any();
        public static bool IsLast<T>(this IEnumerable<T> items, T item) {
            T? lastItem = items.LastOrDefault();
            // An empty sequence of reference types, or a null last element, returns false even
            // when item is null.
            if (lastItem == null) return false;
            return lastItem.Equals(item);
        }
        public static void ForEach<T>(this IEnumerable<T> enumerable, Action<T> action) {
            foreach (T item in enumerable) {
                action(item);
            }
        }
    }
}
