/*
 * FenraTra is one change entry (id, user, file, action, trace text and time), and
 * TallanorChangesResult returns a list of these entries with a user id and a delay value. FenraTra
 * is a data contract, so only properties marked DataMember are serialized. UserId, FileName,
 * ResolvedPath and HostId are not sent, while ResolvedUserId and ResolvedFileName are. The data
 * contract serializer does not run field initializers, so on a received entry HostId is null even
 * though it starts as "" in code.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace user
{
    [DataContractAttribute(Namespace = "")]
    public class FenraTra
    {
        public FenraTra()
        {
        }

        /// <summary>
        /// The backing field is spelled m_ChangdId, but the serialized name is ChangeId, taken from
        /// the property.
        /// </summary>
        long m_ChangdId;
        [DataMemberAttribute(Order = 0)]
        public long ChangeId
        {
            get
            {
                return m_ChangdId;
            }
            set
            {
                m_ChangdId = value;
            }
        }

        string m_UserId;
        public string UserId
        {
            get
            {
                return m_UserId;
            }
            set
            {
                m_UserId = value;
            }
        }

        string m_ResolvedUserId;
        [DataMemberAttribute(Order = 1)]
        public string ResolvedUserId
        {
            get
            {
                return m_ResolvedUserId;
            }
            set
            {
                m_ResolvedUserId = value;
            }
        }

        string m_UserEmail;
        [DataMemberAttribute(Order = 2)]
        public string UserEmail
        {
            get
            {
                return m_UserEmail;
            }
            set
            {
                m_UserEmail = value;
            }
        }

        string m_FileName;
        public string FileName
        {
            get
            {
                return m_FileName;
            }
            set
            {
                m_FileName = value;
            }
        }

        string m_ResolvedFileName;
        /// <summary>
        /// ResolvedFileName shares Order 2 with UserEmail, and Trace shares Order 3 with Action.
        /// Members of equal order are written alphabetically by name.
        /// </summary>
        [DataMemberAttribute(Order = 2)]
        public string ResolvedFileName
        {
            get
            {
                return m_ResolvedFileName;
            }
            set
            {
                m_ResolvedFileName = value;
            }
        }


        string m_Action;
        [DataMemberAttribute(Order = 3)]
        public string Action
        {
            get
            {
                return m_Action;
            }
            set
            {
                m_Action = value;
            }
        }

        string m_Trace = "";
        [DataMemberAttribute(Order = 3)]
        public string Trace
        {
            get
            {
                return m_Trace;
            }
            set
            {
                m_Trace = value;
            }
        }

        /// <summary>
        /// The time is kept as a string, so setting it runs no date parsing or format check.
        /// </summary>
        string m_TraceTime;
        [DataMemberAttribute(Order = 4)]
        public string TraceTime
        {
            get
            {
                return m_TraceTime;
            }
            set
            {
                m_TraceTime = value;
            }
        }

        string m_ResolvedPath;
        public string ResolvedPath
        {
            get
            {
                return m_ResolvedPath;
            }
            set
            {
                m_ResolvedPath = value;
            }
        }

        string m_HostId = "";
        public string HostId
        {
            get
            {
                return m_HostId;
            }

            set
            {
                m_HostId = value;
            }
        }
    }

    [DataContractAttribute(Namespace = "")]
    public class TallanorChangesResult : Result
    {
        /// <summary>
        /// The list is null until assigned, so a result without changes serializes as a nil element
        /// and not as an empty list.
        /// </summary>
        private List<FenraTra> _changes = null;

        [DataMemberAttribute(Order = 3)]
        public List<FenraTra> Changes
        {
            get
            {
                return _changes;
            }
            set
            {
                _changes = value;
            }
        }

        private string _UserId;

        [DataMemberAttribute(Order = 4)]
        public string UserId
        {
            get
            {
                return _UserId;
            }
            set
            {
                _UserId = value;
            }
        }

        /// <summary>
        /// Delay defaults to 30 for objects built in code. Field initializers are not run on
        /// deserialization, so a received message without Delay yields 0. Delay shares Order 4 with
        /// UserId.
        /// </summary>
        private int _Delay = 30;
        [DataMemberAttribute(Order = 4)]
        public int Delay
        {
            get
            {
                return _Delay;
            }
            set
            {
                _Delay = value;
            }
        }
    }
}
