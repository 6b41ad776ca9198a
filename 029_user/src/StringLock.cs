/*
 * Keeps named reference counts in a static table whose keys ignore case, so "A/b" and "a/B" share
 * one entry. Each StringLock starts with one reference, and AddRef and Release change the count
 * under a lock on the instance. ReleaseLock drops a table entry once its count reaches zero.
 * GetLock always returns null.
 */
using System;
using System.Collections.Generic;

namespace user
{
    public class StringLock
    {
        /// <summary>
        /// Starts at 1 because the creator holds the first reference.
        /// </summary>
        int mRefCount = 1;

        string mLockString = null;

        public StringLock(string LockString)
        {
            mLockString = LockString;
        }

        public int AddRef()
        {
            lock (this)
            {
                mRefCount++;
                return mRefCount;
            }
        }

        public int Release()
        {
            lock (this)
            {
                mRefCount--;
                return mRefCount;
            }
        }

        /// <summary>
        /// Shared by all instances; every access in ReleaseLock happens under a lock on this
        /// dictionary.
        /// </summary>
        static Dictionary<string, StringLock> mStringLocks = new Dictionary<string,StringLock>(StringComparer.OrdinalIgnoreCase);

        public static StringLock GetLock(string LockString)
        {
            // DEPRECATED. We can have reference cycle due to multiple nodereads calling back into getting the lock for the same path
            return null;
        }

        /// <summary>
        /// Unknown names are ignored, and an entry stored as null is removed outright. Any
        /// exception, such as the one ContainsKey throws for a null name, is logged and swallowed.
        /// </summary>
        public static void ReleaseLock(string LockString)
        {
            StringLock lockResult = null;

            lock (mStringLocks)
            {
                try
                {
                    if (mStringLocks.ContainsKey(LockString))
                    {
                        lockResult = mStringLocks[LockString];
                        if (lockResult == null)
                        {
                            mStringLocks.Remove(LockString);
                            System.Diagnostics.Trace.WriteLine("[StringLock][ReleaseLock][null]" + LockString);
                            return;
                        }

                        // Release takes the instance lock while the dictionary lock is held, so
                        // the decrement and the removal at zero happen as one step for other
                        // ReleaseLock callers.
                        int refcount = lockResult.Release();

                        if (refcount == 0)
                        {
                            mStringLocks.Remove(LockString);
                            System.Diagnostics.Trace.WriteLine("[StringLock][ReleaseLock][remove]" + LockString);
                        }
                        else
                        {
                            System.Diagnostics.Trace.WriteLine("[StringLock][ReleaseLock][deref]" + LockString);
                        }
                    }
                }
                catch (Exception exp)
                {
                    System.Diagnostics.Trace.WriteLine("[StringLock][ReleaseLock]ex:" + LockString + "," + exp.ToString() );
                }
            }
        }
    }
}
