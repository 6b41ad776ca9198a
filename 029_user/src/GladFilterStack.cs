/*
 * Runs one transfer through the configured filters. Initialize records the domain, user, target
 * and type, then loads the filter named by the AntivirusEngine setting. StartSession, OnData and
 * EndSession are each passed to the filters in list order and stop at the first filter that
 * returns false, while exceptions thrown by a filter reach the caller. With no engine configured
 * the list is empty, so those calls return true. Dispose disposes the filters and makes later
 * calls return false.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Data.SqlClient;
using System.Diagnostics;


namespace user
{
    public class GladFilterStack : IDisposable
    {
        /// <summary>
        /// These fields are set before any filter is loaded, because filters read mTargetType in
        /// CanAddToFilterStack.
        /// </summary>
        public Guid mDomainId;
        public Guid mUserId;
        public string mTarget;
        public string mTargetType;

        /// <summary>
        /// Null before Initialize and after Dispose; empty when no filter was accepted.
        /// </summary>
        List<IGladFilterInterface> mFilters = null;

        /// <summary>
        /// Every filter receives the same block. A false from one filter ends the loop, so later
        /// filters never see that block.
        /// </summary>
        public bool OnData(byte[] data, long offset, long size)
        {
            if (mFilters == null)
                return false;

            foreach (var filter in mFilters)
            {
                if (!filter.OnData(data, offset, size))
                    return false;
            }

            return true;
        }
        public bool Initialize(Guid DomainId, Guid UserId, string Target, string Type)
        {
            mDomainId = DomainId;
            mUserId = UserId;
            mTarget = Target;
            mTargetType = Type;
            // The list is created before LoadFilters, which adds to it.
            this.mFilters = new List<IGladFilterInterface>();
            System.Diagnostics.Trace.WriteLine("[Filter][Initialize Stack]" + mDomainId + "," + mTarget);
            LoadFilters();
            return true;
        }
        /// <summary>
        /// A filter joins only when it accepts the stack's target type and its Initialize succeeds.
        /// Otherwise it is dropped, and the transfer proceeds without it.
        /// </summary>
        public void AddFilter(IGladFilterInterface igfi)
        {
            if (igfi.CanAddToFilterStack(this) == false)
            {
                System.Diagnostics.Trace.WriteLine("[Filter][AddFilter]can not add to filter stack:" + mDomainId + "," + mTarget + "," + igfi.GetFilterName+"," + mTargetType);
                return;
            }

            if (igfi.Initialize(this))
            {
                System.Diagnostics.Trace.WriteLine("[Filter][AddFilter]initialized filter:" + mDomainId + "," + mTarget + "," + igfi.GetFilterName);
                mFilters.Add(igfi);
            }
        }
        public  void LoadFilters()
        {
                        
            System.Diagnostics.Trace.WriteLine("[Filter][LoadFilters]"+mDomainId+","+mTarget);
            // The setting holds a filter id that GetFilter turns into an instance, so at most one
            // filter is loaded.
            string FilterName = ClusterSettings.GetSingleSetting("AntivirusEngine", "group_policy");

            if (String.IsNullOrEmpty(FilterName))
            {
                System.Diagnostics.Trace.WriteLine("[Filter][LoadFilters]no filter confihgured" + mDomainId + "," + mTarget);
                return;
            }

            IGladFilterInterface igf =  GladFilterMgr.GetFilter(FilterName);
            if (igf != null)
            {
                System.Diagnostics.Trace.WriteLine("[Filter][LoadFilters] find the filter:" + mDomainId + "," + mTarget+","+FilterName);
                AddFilter(igf);
                return;
            }
            else
            {
                System.Diagnostics.Trace.WriteLine("[Filter][LoadFilters]can not find the filter:" + mDomainId + "," + mTarget +","+ FilterName);
                return;
            }
          
        }

        public bool StartSession()
        {
            System.Diagnostics.Trace.WriteLine("[Filter][StartSession]Start session");
            if (mFilters == null)
            {
                System.Diagnostics.Trace.WriteLine("[Filter][StartSession]Start session: no filters");
                return false;
            }

            foreach (var filter in mFilters)
            {
                if (!filter.StartSession())
                {
                    System.Diagnostics.Trace.WriteLine("[Filter][StartSession]Start session, filter failed:" + filter.GetFilterName);
                    return false;
                }
            }

            return true;
        }

        public bool EndSession()
        {
            System.Diagnostics.Trace.WriteLine("[Filter][StartSession]End session");
            if (mFilters == null)
            {
                System.Diagnostics.Trace.WriteLine("[Filter][StartSession]End session, no fileters");
                return false;
            }

            foreach (var filter in mFilters)
            {
                if (!filter.EndSession())
                {
                    System.Diagnostics.Trace.WriteLine("[Filter][StartSession]End session, failed:" + filter.GetFilterName);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Setting mFilters to null makes a second Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            if (mFilters == null)
                return;

            foreach (var filter in mFilters)
            {
                filter.Dispose();
            }

            mFilters = null;
        }
        
    }
}
