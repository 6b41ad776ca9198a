/*
 * Creates filter stacks and filter instances: GetFilterStack builds and initializes a
 * GladFilterStack, and GetFilter maps a configured filter id to a new filter object.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;

namespace user
{
    public class GladFilterMgr
    {
        public static string TYPE_UPLOAD = "upload";
        public static string TYPE_DOWNLOAD = "download";
        public static string TYPE_ANTIVIRUS = "antivirus";

        /// <summary>
        /// Returns null if Initialize reports failure or anything throws.
        /// </summary>
        public static GladFilterStack GetFilterStack(Guid DomainId, Guid UserId, string Target, string Type)
        {
            try
            {
                System.Diagnostics.Trace.WriteLine("[Filter][GetFilterStack]" + DomainId + "," + Target);

                GladFilterStack v = new GladFilterStack();
                if (!v.Initialize(DomainId, UserId, Target, Type))
                {
                    System.Diagnostics.Trace.WriteLine("[Filter][GetFilterStack]failed to initialize filter stack" + DomainId + "," + Target);
                    return null;
                }

                return v;
            }
            catch (Exception exp )
            {
            }

            return null;
        }

        /// <summary>
        /// Returns a new instance of each of the two filter classes.
        /// </summary>
        public static List<IGladFilterInterface> GetFilterList(string Type)
        {
            List<IGladFilterInterface> mfilters = new List<IGladFilterInterface>();
           
            mfilters.Add(new FilterAlvovio());
            mfilters.Add(new FilterESET());

            return mfilters;
        }

        /// <summary>
        /// These ids match the GetFilterId values of the two filters. Any other id, including null,
        /// gives null.
        /// </summary>
        public static IGladFilterInterface GetFilter(string FilterId)
        {
            if (FilterId == "D22F1E36-C4F3-497B-8018-B61A3E94F677")
                return new FilterAlvovio();

            if (FilterId == "B33DC58D-DD87-4635-8919-2ACA96E5D865")
                return new FilterESET();

            return null;
        }

    }
}
