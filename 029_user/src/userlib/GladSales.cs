/*
 * Two plain data holders with no behavior. One groups per-user score counters with an email, trace
 * text and a timestamp. The other records an action by a user within a domain, with a full name,
 * trace text and a time.
 */
using System;

namespace userlib
{
    /// <summary>
    /// Members that are never set keep their type defaults: Guid.Empty, null strings, zero for
    /// every score and DateTime.MinValue.
    /// </summary>
    public class GladSalesFunnel
    {
        public Guid UserId
        {
            get;
            set;
        }

        public string UserEmail
        {
            get;
            set;
        }

        public string Trace
        {
            get;
            set;
        }

        public DateTime timestamp
        {
            get;
            set;
        }

        public long PortalScore
        {
            get;
            set;
        }

        public long DownloadPage
        {
            get;
            set;
        }

        public long DownloadScore
        {
            get;
            set;
        }

        public long InstallScore
        {
            get;
            set;
        }

        public long ConfigScore
        {
            get;
            set;
        }

        public string GceReady
        {
            get;
            set;
        }


        public long HoursOfWork
        {
            get;
            set;
        }


    }

    /// <summary>
    /// Nothing links this class to GladSalesFunnel or validates its values, so DomainId and UserId
    /// can stay Guid.Empty.
    /// </summary>
    public class GladSalesAudit
    {
        public Guid DomainId
        {
            get;
            set;
        }

        public Guid UserId
        {
            get;
            set;
        }


        public string UserEmail
        {
            get;
            set;
        }

        public string FullName
        {
            get;
            set;
        }

        public string Action
        {
            get;
            set;
        }

        public string Trace
        {
            get;
            set;
        }

        public DateTime TimeStamp
        {
            get;
            set;
        }
    }
}
