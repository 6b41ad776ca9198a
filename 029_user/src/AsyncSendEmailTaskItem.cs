/*
 * Sends one customer email from a queue thread. DoWork first settles the sender address, then
 * delegates to EmailUtils.AsyncSendCustomerEmail and reports success only when that returns 0.
 */
using System;
using System.Web;
using System.Diagnostics;


namespace user
{
    public class AsyncSendEmailTaskItem : IAsyncTaskQueueItem
    {
        String m_SendTo, m_Subject, m_Comment, m_From, m_CC;
        bool m_IsHtml;

        Guid m_DomainId;

        public AsyncSendEmailTaskItem(Guid DomainId, String SendTo, String Subject, String Comment, bool isHtml, String from, String cc)
        {
            m_SendTo = SendTo;
            m_Subject = Subject;
            m_Comment = Comment;
            m_IsHtml = isHtml;
            m_From = from;
            m_DomainId = DomainId;

            m_CC = cc;
        }

        public bool DoWork()
        {
            // A sender address without '@' is replaced by an empty string instead of being passed
            // on.
            if (String.IsNullOrEmpty(m_From) == false && m_From.Contains("@") == false)
            {
                m_From = "";
            }

            String sDefValue = null;

            try
            {
                // The domain's AlwaysUseDefaultEmail setting wins, and the cluster-wide one is
                // read only when the domain value is empty or its lookup threw. A value of "true",
                // in any case, sets the sender to null.
                sDefValue = ClusterSettings.GetSingleUserSetting(m_DomainId, "AlwaysUseDefaultEmail", "SMTP");
            }
            catch (Exception)
            { }

            try
            {
                if (String.IsNullOrEmpty(sDefValue))
                    sDefValue = ClusterSettings.GetSingleSetting("AlwaysUseDefaultEmail", "SMTP");
            }
            catch (Exception)
            { }

            if (!String.IsNullOrEmpty(sDefValue) && String.Compare(sDefValue, "true", true) == 0)
                m_From = null;


            try
            {
                if (EmailUtils.AsyncSendCustomerEmail(m_DomainId, m_SendTo, m_Subject, m_Comment, m_IsHtml, m_From, m_CC) == 0)
                    return true;
            }
            catch (Exception excep)
            {
                Trace.WriteLine("[SendCustomerEmail]Async send excep:" + excep);
            }

            return false;
        }
    }
}
