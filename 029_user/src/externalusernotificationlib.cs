/*
 * Collects change events for two kinds of share recipients and turns them into notification
 * emails. ExternalUserSubscribed holds events for an address known only as a string and drops
 * exact repeats. On SendChanges it renders them into an HTML table, which is mailed only when that
 * address still has received shares. ShareUserSubscribed sits in front of another subscriber. For
 * an internal user it forwards only events made by the share's ACL user. For an external one it
 * checks the share owner's permission and path mapping, the ACL's notification flags and the
 * operator, then passes on a copy renamed to the share.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Web;

using System.IO;
using System.Security.Cryptography;
using MySql.Data.MySqlClient;

namespace user
{
    public class ExternalUserSubscribed : FileChangeSubscriberUserInterface
    {
        public string mUser;   //need to send to which email address
        public Guid mDomainId;  //cache result


        /// <summary>
        /// Pending events, drained by GetChangeContent.
        /// </summary>
        public List<ChangeEntry> mFilesChanged = new List<ChangeEntry>();

        /// <summary>
        /// Drops purge_deleted_file in any letter case. An event counts as a repeat when its action
        /// (exact match), change time, path and operator (both ignoring case) equal those of a
        /// pending event; UserId is not compared.
        /// </summary>
        public void AddChange(ChangeEntry ce)
        {
            Trace.WriteLine("[Sub][AddChange][extenal]:" + mUser+ ","+ ce.UserId + "," + ce.Path);

            if (string.Compare(ce.Action, "purge_deleted_file", true) == 0)
                return;






            foreach (ChangeEntry tmp in mFilesChanged)
            {
                if (tmp.Action != ce.Action)
                    continue;

                if (tmp.ChangeTime != ce.ChangeTime)
                    continue;

                if (String.Compare(ce.Path, tmp.Path, true) != 0)
                    continue;

                if (String.Compare(ce.Oper, tmp.Oper, true) != 0)
                    continue;

                Trace.WriteLine("[Sub][AddChange][extenal][dup]" + mUser + "," + ce.UserId + "," + ce.Path);

                return;
            }


            mFilesChanged.Add(ce);

        }

       

        public string GetSubject()
        {
            string productName = GladBrandingMgr.GetProductName(this.mDomainId);
            string subject = "Share Change Notification";

            if (!String.IsNullOrEmpty(productName))
            {
                subject = productName + " Share Change Notification";
            }

            return subject;
        }

        /// <summary>
        /// Sends nothing when no events are pending or GetChangeContent returns null; otherwise
        /// mails the HTML table to mUser under mDomainId.
        /// </summary>
        public void SendChanges()
        {

            if (mFilesChanged.Count == 0)
            {
                Trace.WriteLine("[Sub][ex-SendChanges]empty:" + this.mUser);
                return;
            }
            String str = this.GetChangeContent();

            if (string.IsNullOrEmpty(str))
            {
                Trace.WriteLine("[Sub][ex-SendChanges]no shares:" + mUser);
                return;
            }


            string subject = GetSubject();

            EmailUtils.SendNotifyUploadNtification(this.mDomainId, this.mUser, str);
                            

        }


        /// <summary>
        /// Sets ChangeTime's kind to Local, which makes ToLocalTime return the stored value
        /// unchanged, so the Time cell shows the stored clock time as is; the two traces log the
        /// time before and after. Action, path and operator are HTML-encoded into their cells.
        /// </summary>
        public string GetCEString(ChangeEntry ce)
        {
            string path = ce.Path;

            try
            {
                Trace.WriteLine("[Sub][GetCEString]before:ce.Action:" + ce.Action + "|Path:" + path + "|ce.Oper:" + ce.Oper + "|ce.ChangeTime.ToString(\"s\"):" + ce.ChangeTime.ToString("s") + "|ce.ChangeTime.ToString(\"u\"):" + ce.ChangeTime.ToString("u") + "|ce.ChangeTime.ToLocalTime().ToString():" + ce.ChangeTime.ToLocalTime().ToString());

                ce.ChangeTime = DateTime.SpecifyKind(ce.ChangeTime, DateTimeKind.Local);

                Trace.WriteLine("[Sub][GetCEString]after:ce.Action:" + ce.Action + "|Path:" + path + "|ce.Oper:" + ce.Oper + "|ce.ChangeTime.ToString(\"s\"):" + ce.ChangeTime.ToString("s") + "|ce.ChangeTime.ToString(\"u\"):" + ce.ChangeTime.ToString("u") + "|ce.ChangeTime.ToLocalTime().ToString():" + ce.ChangeTime.ToLocalTime().ToString());
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine("[Sub][GetCEString]ex:" + ex.Message);
            }

            return "<tr><td style='padding:5px'>" + HttpUtility.HtmlEncode(ce.Action)  +
                   "</td><td style='padding:5px'>" + HttpUtility.HtmlEncode(path) +
                   "</td><td style='padding:5px'>" + HttpUtility.HtmlEncode(ce.Oper)  +
                   "</td><td style='padding:5px'>"+ce.ChangeTime.ToLocalTime().ToString();
        }

        /// <summary>
        /// Swaps the pending list for an empty one first, so the events are gone even when this
        /// returns null. Returns null when the address has no received shares or no row was built.
        /// Otherwise returns a header of Action, File/Folder, Shared By and Time, then one row per
        /// event.
        /// </summary>
        public string GetChangeContent()
        {

            StringBuilder htmlSb = new StringBuilder();
            htmlSb.AppendLine("\t<table>");
            htmlSb.AppendLine("\t\t<tr style='border-bottom:2px solid #cccccc;font-weight:800;'>");
            htmlSb.AppendLine("\t\t\t<td style='padding:5px;font-weight:800;'>Action</td><td style='padding:5px;font-weight:800;'>File/Folder</td><td style='padding:5px;font-weight:800;'>Shared By</td><td style='padding:5px;font-weight:800;'>Time</td>");
            htmlSb.AppendLine("\t</tr>");


            List<ChangeEntry> copyChanged = mFilesChanged;
            mFilesChanged = new List<ChangeEntry>();

            List<PeerShareReceived> listshare = GladPeerShare.EnumRecivedSharedObjects(this.mUser);
            if (listshare == null || listshare.Count == 0)
                return null;

            Trace.WriteLine("[Sub][SendChanges]shares:" + this.mUser + "," + listshare.Count);

            StringBuilder innersb = new StringBuilder();
            foreach (ChangeEntry ce in copyChanged)
            {
                string str = GetCEString(ce);

                if (string.IsNullOrEmpty(str))
                {
                    Trace.WriteLine("[Sub][ex-GetChangeContent]null str:" + mUser + "," + ce.Action + "," + ce.UserId + "," + ce.Path);
                    continue;
                }

                Trace.WriteLine("[Sub][ex-GetChangeContent]" + this.mUser + "," + ce.Action + "," + ce.UserId + "," + ce.Path);

                innersb.AppendLine(str);
            }

            if (innersb.Length == 0)
                return null;


            htmlSb.Append(innersb);
            htmlSb.AppendLine("\t</table>");


            return htmlSb.ToString();


        }
    }

    /// <summary>
    /// mShare and mShareAcl describe the share and the recipient's ACL on it; mUserSubscribed is
    /// the subscriber that finally holds the events.
    /// </summary>
    public class ShareUserSubscribed : FileChangeSubscriberUserInterface
    {
        public FileChangeSubscriberUserInterface mUserSubscribed;
        public PeerShareACL mShareAcl;

        public PeerShare mShare;
        public string mKey;
        public void AddChange(ChangeEntry ce)
        {
            // An exact type test, so only UserSubscribed itself takes this branch. An internal
            // recipient gets only events whose operator is the ACL's user, and its own AddChange
            // filters them again.
            if (mUserSubscribed.GetType() == typeof(UserSubscribed))   //simply add it if it is internalUser
            {
                Trace.WriteLine("[Sub][UserSubscribed][AddChange]:" + ((UserSubscribed)mUserSubscribed).GetRecipientEmail() + "," + ce.Action + "," + ce.UserId + "," + ce.Path);

                if (String.Compare(ce.Oper, mShareAcl.UserEmail, true) != 0)
                {
                    Trace.WriteLine("[Sub][UserSubscribed][AddChange][ignored]:" + ((UserSubscribed)mUserSubscribed).GetRecipientEmail() + "," + ce.Oper + "," + mShareAcl.UserEmail + "," + ce.Path);
                    return;
                }

                mUserSubscribed.AddChange(ce);
                return;
            }
            // External branch: without an ACL nothing is delivered.
            if (mShareAcl == null)
                return;

            Trace.WriteLine("[Sub][ShareUserSubscribed][AddChange]:" + mShareAcl.UserEmail + "," + ce.Action + "," + ce.UserId + "," + ce.Path);

            // Permission and path mapping are judged from the share owner's view, through the
            // owner's UserSubscribed.
            UserSubscribed owner = SubscriptionTable.GetOrCreateUserSubscribed(mShare.OwnerUid.ToString());
            if (owner == null)
            {
                Trace.WriteLine("[Sub][ShareUserSubscribed][AddChange]owner doesn't exist:" + mShareAcl.UserEmail + "," + ce.Action + "," + ce.UserId + "," + ce.Path);
                return;
            }

            if (!owner.HasPermission(ce.UserId, ce.Path))
            {
                Trace.WriteLine("[Sub][ShareUserSubscribed][AddChange]owner doesn't have permission:" + mShareAcl.UserEmail + "," + ce.Action + "," + ce.UserId + "," + ce.Path);
                return;
            }

            // The owner's own paths come back unchanged; paths of others come back only when they
            // lie under one of the owner's team folders.
            string path = owner.TranslatePath(ce.UserId, ce.Path);   //return null if not translated
            if (String.IsNullOrEmpty(path))
            {
                Trace.WriteLine("[Sub][ShareUserSubscribed][AddChange]translate path failed:" + mShareAcl.UserEmail + "," + ce.Action + "," + ce.UserId + "," + ce.Path);
                return;
            }

            if (string.Compare(ce.Action, "accessfile", true) == 0)
            {
                if (this.mShareAcl.DownloadNotification == false)
                {
                    Trace.WriteLine("[Sub][ShareUserSubscribed][AddChange]not subscribed, access file:" + mShareAcl.UserEmail + "," + ce.Action + "," + ce.UserId + "," + ce.Path);
                    return;
                }
                Trace.WriteLine("[Sub][ShareUserSubscribed][AddChange]subscribed, access file:" + mShareAcl.UserEmail + "," + ce.Action + "," + ce.UserId + "," + ce.Path);
            }
            else
            {
                // Any action other than accessfile needs at least one of the two upload flags.
                if (this.mShareAcl.UploadNotification == false && this.mShareAcl.NotifyUpload == false)
                {
                    Trace.WriteLine("[Sub][UserSubscribed][AddChange]not subscribed upload:" + mShareAcl.UserEmail + "," + ce.Action + "," + ce.UserId + "," + ce.Path);
                    return;
                }
            }

            //AND it is not generated from this...
            try
            {


                // If the wrapped subscriber is not ExternalUserSubscribed the cast throws, the
                // exception is swallowed, and this self-check is skipped; otherwise events made by
                // the recipient are dropped.
                ExternalUserSubscribed ex = (ExternalUserSubscribed)(mUserSubscribed);

                if (String.Compare(ce.Oper, ex.mUser, true) == 0)
                    return;

            }
            catch (System.Exception)
            {

            }

            // A new entry is built so the incoming event keeps its own path and operator. The
            // operator becomes the owner's email, which fills the Shared By column.
            ChangeEntry cec = new ChangeEntry();
            cec.UserId = ce.UserId;
            cec.Action = ce.Action;
            cec.ChangeTime = ce.ChangeTime;

            cec.Oper = owner.mUser.Email;
            path = path.Replace(" (Team Folder)", "");

            // Strips the team folder suffix from both sides, then replaces the share's location
            // with its name. Example: 'Docs (Team Folder)/plans/a.txt' becomes 'Docs/plans/a.txt',
            // and a PathLocation of 'Docs/plans' with share name 'Plans' turns that into
            // 'Plans/a.txt'.
            cec.Path = path.Replace(this.mShare.PathLocation.Replace(" (Team Folder)", ""), this.mShare.ShareName);

            mUserSubscribed.AddChange(cec);


            return;


        }

        /// <summary>
        /// Sends nothing; events accepted by AddChange are held by the wrapped subscriber.
        /// </summary>
        public void SendChanges()
        {
        
        }

    }
}
