/*
 * Packs five strings into one comma-separated line and back. GetString joins STATUS, NEXTPAYMENT,
 * AMT, PAYPERIOD and PROFILENAME in that order, and GetFromString splits them back out in the same
 * order.
 */
using System;

namespace user
{
    public class RecurringParameter
    {
        public static RecurringParameter GetFromString(string str)
        {
            string[] subs = str.Split(new char[] { ',' });
            // Exactly five parts are required, so a field containing a comma makes the round trip
            // return null. For example, "a,b,c,d,e" parses but "a,b,c,d" does not.
            if (subs.Length != 5) return null;

            RecurringParameter para = new RecurringParameter();
            para.STATUS = subs[0];
            para.NEXTPAYMENT = subs[1];
            para.AMT = subs[2];
            para.PAYPERIOD = subs[3];
            para.PROFILENAME = subs[4];

            return para;
        }
        public string GetString()
        {
            // Null fields concatenate as empty text; with only STATUS set to "x" the result is
            // "x,,,,".
            string res = STATUS;
            res += ",";
            res += NEXTPAYMENT;
            res += ",";
            res += AMT;
            res += ",";
            res += PAYPERIOD;
            res += ",";
            res += PROFILENAME;
            return res;
        }
        public string STATUS = null;
        public string NEXTPAYMENT = null;
        public string AMT = null;
        public string PAYPERIOD = null;
        public string PROFILENAME = null;

    }
}
