/*
 * Converts loosely typed database values into .NET primitives without throwing on bad data. Each
 * converter maps null and DBNull to a default (null, 0 or false). It unboxes when the object
 * already has the target type, and otherwise parses the object's text, using the default when
 * parsing fails.
 */
using System;
using System.Security.Cryptography;

namespace PelleNex
{
    public class DBUtils
    {
        public static String SafeConvertToString(Object o)
        {
            if (o == null || o.Equals(DBNull.Value))
            {
                return null;
            }
            return o.ToString();
        }
        public static Int64 SafeConvertToLong(Object o)
        {
            if (o == null || o.Equals(DBNull.Value))
            {
                return 0;
            }
            if (o is Int64)
            {
                return (Int64)o;
            }

            // TryParse leaves l at 0 on failure, so "abc" or "2.5" yields 0. A boxed Int32 5 is
            // parsed from "5" and yields 5.
            Int64 l = 0;
            Int64.TryParse(o.ToString(), out l);
            return l;
        }
        public static UInt64 SafeConvertToULong(Object o)
        {
            if (o == null || o.Equals(DBNull.Value))
            {
                return 0;
            }
            if (o is UInt64)
            {
                return (UInt64)o;
            }

            UInt64 l = 0;
            if (UInt64.TryParse(o.ToString(), out l))
            {
                return l;
            }

            // Text that is not an unsigned number, such as "-3", gets a signed try instead. The
            // result -3 is negative, so 0 is returned.
            Int64 n = SafeConvertToLong(o);
            if (n >= 0)
            {
                return (UInt64)n;
            }
            return 0;
        }
        public static Int32 SafeConvertToInt(Object o)
        {
            if (o == null || o.Equals(DBNull.Value))
            {
                return 0;
            }
            if (o is Int32)
            {
                return (Int32)o;
            }
            Int32 l = 0;
            Int32.TryParse(o.ToString(), out l);
            return l;
        }
        public static UInt32 SafeConvertToUInt32(Object o)
        {
            if (o == null || o.Equals(DBNull.Value))
            {
                return 0;
            }
            if (o is UInt32)
            {
                return (UInt32)o;
            }
            UInt32 l = 0;
            UInt32.TryParse(o.ToString(), out l);
            return l;
        }
        public static Boolean SafeConvertToBool(Object o)
        {
            if (o == null || o.Equals(DBNull.Value))
            {
                return false;
            }
            if (o is Boolean)
            {
                return (Boolean)o;
            }
            else
            {
                // Only "1" and "true" in any case count as true. The "True" produced by
                // Boolean.ToString matches, while "yes" or " true" do not.
                String s = o.ToString();
                return (s == "1" || String.Compare(s, "true", true) == 0);
            }
        }
    }
}
