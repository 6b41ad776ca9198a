using System;
using System.Collections;
using System.Collections.Generic;


namespace user
{/// <summary>
     /// IComparer that compares keys and allows duplicate keys.
     /// </summary>
     /// <typeparam name="TKey">The type of key to be compared.</typeparam>
    public class DuplicateKeyComparerEx<TKey> : IComparer<TKey> where TKey : IComparable
    {


        /// <summary>
        /// Equal keys are reported as greater, so a sorted collection never sees two keys as equal
        /// and keeps duplicates instead of rejecting them.
        /// </summary>
        public int Compare(TKey x, TKey y)
        {
            int result = x.CompareTo(y);

            if (result == 0)
                return 1;   // Handle equality as beeing greater
            else
                return result;
        }
    }
}
