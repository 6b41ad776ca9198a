/*
 * Orders keys by their own CompareTo but reports equal keys as greater, never zero, so a sorted
 * collection keeps duplicate keys as separate entries.
 */
using System;
using System.Collections.Generic;

namespace user
{
    public class DuplicateKeyComparer<TKey> 
        : IComparer<TKey> where TKey : IComparable
    {
        public int Compare(TKey x, TKey y)
        {
            int result = x.CompareTo(y);

            if (result == 0)
                return 1;   // Handle equality as being greater
            else
                return result;
        }
    }
}
