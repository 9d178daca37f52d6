/*
 * Applies an action to each array element through a copied list.
 */
using System;
using System.Linq;

namespace PRIBETIX.Shared.Extensions {
    public static class ArrayExtensions {
        public static void ForEach<T>(this T[] value, Action<T> action) => value.ToList().ForEach(action);
    }
}
