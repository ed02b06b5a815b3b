/*
 * Copies the sorted list's keys into an array and runs Array.BinarySearch on it, so the result is
 * the key's index if found, or else the bitwise complement of where it would be inserted.
 */
using System;
using System.Collections.Generic;

namespace MSAna.Core
{
    public static class SortedListExtensions
    {
        public static int BinarySearch<TKey, TValue>(this SortedList<TKey, TValue> sortedList, 
            TKey keyToFind, IComparer<TKey> comparer = null)
        {
            IList<TKey> keys = sortedList.Keys;

            var keyArray = new TKey[keys.Count];

            for (int keyIdx = 0; keyIdx < keyArray.Length; keyIdx++)
            {
                keyArray[keyIdx] = keys[keyIdx];
            }

            // Without a comparer, the list's own comparer is used, so the search follows the same
            // order the keys are sorted by.
            if (comparer == null)
            {
                comparer = sortedList.Comparer;
            }

            return Array.BinarySearch<TKey>(keyArray, keyToFind, comparer);
        }
    }
}
