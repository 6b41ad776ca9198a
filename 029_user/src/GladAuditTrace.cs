/*
 * Audit trace entry points that do nothing here: adding always reports false and searching always
 * returns null. PreTokenize appends to the input a copy with separators turned into spaces, so
 * "a.b@c" becomes "a.b@c a b c".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Web;

using System.Net.Sockets;


namespace user
{
    public class GladAuditTrace
    {
        public static bool AddAuditTrace(Guid DomainId, string UserId, string UserEmail, string FullName,
            string action, string Trace)
        {
            return false;
        }



        public static List<GladAuditEntry> Search(Guid DomainId, Guid UserId, string Field, string Filter,
                                            int StartPosition, int PageCount)
        {

            return null;
        }

        static string PreTokenize(string str)
        {


            string t = str + " ";

            t += str.Replace('/', ' ').Replace('@', ' ').Replace('.', ' ').Replace('_', ' ').Replace('-', ' ').Replace("<br/>", " ");

            return t;

        }


    }



}
