/*
 * Extends Result with a token string, an endpoint string and an hour count, serialized at Orders 3
 * to 5.
 */
using System;
using System.Runtime.Serialization;

namespace user
{
    [DataContract(Namespace = "")]
    public class PartnerLoginResult : Result
    {
        string cookieOrTicket = "";
        string nsserver = "";
        /// <summary>
        /// Both strings start empty and Hours is 4 until a caller sets another value.
        /// </summary>
        int _hours = 4;

        [DataMember(Order = 3)]
        public String Token { get { return cookieOrTicket; } set { cookieOrTicket = value; } }

        [DataMember(Order = 4)]
        public String NSEndPoint { get { return nsserver; } set { nsserver = value; } }

        [DataMember(Order = 5)]
        public int Hours { get { return _hours; } set { _hours = value; } }

    }
}
