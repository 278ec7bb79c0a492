/*
 * Adds a ForEach for arrays where a null array or null action does nothing instead of throwing.
 */
using System;

namespace Pull {
    public static class Extensions {
        public static void ForEach<T>(this T[] input, Action<T> action) {
            if(input == null) {
                return;
            }
            if(action == null) {
                return;
            }
            Array.ForEach(input, item => action(item));
        }
    }
}
