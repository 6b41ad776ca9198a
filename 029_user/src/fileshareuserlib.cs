/*
 * Routes folder change events to subscribers and builds the internal users' notification emails.
 * DomainSubscription maps a lower-cased owner user id to a UserPathSubscription, which maps each
 * subscribed path to a PathSubscription holding the subscribers. OnChange flows from domain to the
 * owner named by the event's UserId, then to every path subscription of that owner.
 * FileChangeSubscriberUser is the base for internal recipients: AddChange filters and collects
 * events, and SendChanges drains them through GetChangeContent. That method renders one HTML row
 * for each event whose path TranslatePath can show, with times shifted to the recipient's chosen
 * UTC offset.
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
    /// <summary>
    /// Subscriptions of one owner user, keyed by the exact path string.
    /// </summary>
    public class UserPathSubscription
    {
        public string mUserId;
        public Dictionary<string, PathSubscription> mPathSubscriptions = new Dictionary<string, PathSubscription>();

        public void AddSubscription(string path,
            FileChangeSubscriberUserInterface usb)
        {
            // Add, remove, OnChange and RemoveShareSubscription all lock the dictionary.
            lock (mPathSubscriptions)
            {
                try
                {
                    PathSubscription ps = null;

                    if (mPathSubscriptions.ContainsKey(path))
                    {
                        ps = mPathSubscriptions[path];
                    }
                    else
                    {
                        // A path is registered on its first subscriber and stores the path both
                        // bare and with a trailing '/'.
                        ps = new PathSubscription();
                        ps.mPath = path;
                        ps.mPath1 = path + "/";
                        ps.mUserId = this.mUserId;
                        mPathSubscriptions[path] = ps;
                    }

                    ps.AddSubscriber(usb);

                }
                catch (Exception)
                {

                }
            }


        }


        /// <summary>
        /// Unknown paths are ignored; a path whose last subscriber is removed stays in the
        /// dictionary.
        /// </summary>
        public void RemoveSubscription(string path, 
            FileChangeSubscriberUserInterface usb)
        {
            lock(mPathSubscriptions)
            {
                try
                {
                    PathSubscription ps = null;

                    if (!mPathSubscriptions.ContainsKey(path))
                        return;
                     
                    ps = mPathSubscriptions[path];
                    ps.RemoveSubscriber(usb);

                }
                catch(System.Exception)
                {
                   
                }
            }
        }

        /// <summary>
        /// Hands the event to every path subscription of this owner while holding the lock, so adds
        /// and removes wait until delivery ends; PathSubscription decides which of its subscribers
        /// act on it.
        /// </summary>
        public void OnChange(ChangeEntry ce)
        {

            Trace.WriteLine("[Sub][Usp][onchange]:" + ce.Oper + "," + ce.Action + "," + ce.Path+","+mPathSubscriptions.Values.Count);

           
            lock (mPathSubscriptions)
            {
                foreach (PathSubscription ps in mPathSubscriptions.Values)
                {
                    ps.OnChange(ce);
                }
            }
                
        }

        /// <summary>
        /// Passes the share id and email to every path subscription under the same lock.
        /// </summary>
        public void RemoveShareSubscription(String ShareUid, String Email)
        {
            lock (mPathSubscriptions)
            {
                foreach (PathSubscription ps in mPathSubscriptions.Values)
                    ps.RemoveShareSubscription(ShareUid, Email); 
            }
        }

    }

    /// <summary>
    /// One per domain. User ids are lower-cased both when stored and when looked up, so 'ABC' and
    /// 'abc' share one entry.
    /// </summary>
    public class DomainSubscription
    {
        public String mDomainId;
        public String mDomainAdminId;
        public Dictionary<string, UserPathSubscription> mUserPathSubscriptions = new Dictionary<string, UserPathSubscription>();


        private UserPathSubscription GetOrCreateUserPathSubscription(string UserId)
        {
            string UserIdLower = UserId.ToLower();
            UserPathSubscription ups = null;
            if (mUserPathSubscriptions.ContainsKey(UserIdLower))
                ups = mUserPathSubscriptions[UserIdLower];
            else
            {
                ups = new UserPathSubscription();
                ups.mUserId = UserIdLower;
                mUserPathSubscriptions[UserIdLower] = ups;
            }

            return ups;


        }



        /// <summary>
        /// Unlike GetOrCreateUserPathSubscription, returns null for an unknown user instead of
        /// creating an entry.
        /// </summary>
        private UserPathSubscription GetUserPathSubscription(string UserId)
        {
            string UserIdLower = UserId.ToLower();
            UserPathSubscription ups = null;
            if (mUserPathSubscriptions.ContainsKey(UserIdLower))
                ups = mUserPathSubscriptions[UserIdLower];
           

            return ups;

        }
        
        /// <summary>
        /// A null or empty UserId subscribes under the domain admin's id.
        /// </summary>
        public void AddSubscription(string path,
            FileChangeSubscriberUserInterface usb,
            string UserId=null)
        {

            if (String.IsNullOrEmpty(UserId))
                UserId = mDomainAdminId;

            UserPathSubscription ups = GetOrCreateUserPathSubscription(UserId);

            ups.AddSubscription(path, usb);
            return;

           

        }


        public void RemoveSubscription(string path,
            FileChangeSubscriberUserInterface usb,
            string UserId = null)
        {

            if (String.IsNullOrEmpty(UserId))
                UserId = mDomainAdminId;

            // Uses the create variant, so removing for a user with no entry leaves an empty
            // UserPathSubscription behind.
            UserPathSubscription ups = GetOrCreateUserPathSubscription(UserId);

            ups.RemoveSubscription(path, usb);
            return;

           

        }


        /// <summary>
        /// Routes by the event's UserId, the owner of the changed item; events for owners with no
        /// subscriptions are dropped.
        /// </summary>
        public void OnChange(ChangeEntry ce)
        {
       

            Trace.WriteLine("[Sub][DomainSubscription][onchange]:" + ce.Oper + "," + ce.Action + "," + ce.Path);

            UserPathSubscription ups = GetUserPathSubscription(ce.UserId);

            if (ups == null)
            {
                Trace.WriteLine("[Sub][DomainSubscription][onchange]no usp:" + ce.Oper + "," + ce.Action + "," + ce.Path);
                return;
            }

            ups.OnChange(ce);


            
        }

       

        /// <summary>
        /// Walks every owner; each UserPathSubscription locks its own dictionary while it passes
        /// the removal on.
        /// </summary>
        public void RemoveShareSubscription(String ShareUid, String Email)
        {
            foreach (UserPathSubscription ups in mUserPathSubscriptions.Values)
                ups.RemoveShareSubscription(ShareUid, Email); 
        }
    }
    
    
    /// <summary>
    /// Subclasses supply the identity, subject, path display and acceptance test; this class owns
    /// the pending list and the email rendering.
    /// </summary>
    public abstract class FileChangeSubscriberUser : FileChangeSubscriberUserInterface
    {

        /// <summary>
        /// Pending events for this recipient, replaced by an empty list each time GetChangeContent
        /// runs.
        /// </summary>
        public List<ChangeEntry> mFilesChanged = new List<ChangeEntry>();

        public abstract Guid GetDomainId();
        public abstract Guid GetUserGuid();
        public abstract string GetRecipientEmail();

        public abstract string GetSubject();
		public abstract string TranslatePath(string UserId,string path);
        public abstract bool CanAddChange(ChangeEntry ce);
           

        /// <summary>
        /// Order matters: an access event not marked 'share' runs CanAddChange first, then
        /// purge_deleted_file is dropped, then every remaining event runs CanAddChange, so those
        /// access events are tested twice. Repeats are found with List.Contains, which uses
        /// ChangeEntry's Equals.
        /// </summary>
        public void AddChange(ChangeEntry ce)
        {
            Trace.WriteLine("[Sub][AddChange]no:" + GetRecipientEmail()+","+ce.UserId+","+ ce.Action + "," + ce.Path);

            if (ce.Action == "accessfile" &&
                (String.IsNullOrEmpty(ce.Note) || String.Compare(ce.Note, "share", true) != 0))
            {
                Trace.WriteLine("[Sub][AddChange]try access file:" + GetRecipientEmail() + "," + ce.UserId + "," + ce.Path);

                if (!CanAddChange(ce))
                {
                    Trace.WriteLine("[Sub][AddChange]ignore access file:" + GetRecipientEmail() + "," + ce.UserId + "," + ce.Path);
                    return;
                }
            }

            if (ce.Action == "purge_deleted_file")
            {
                Trace.WriteLine("[Sub][AddChange]ignore purge_deleted_file:" + GetRecipientEmail() + "," + ce.UserId + "," + ce.Path);
                return;
            }


		    if (!CanAddChange(ce))
            {
                Trace.WriteLine("[Sub][AddChange]can not add:" + GetRecipientEmail() + "," + ce.UserId + "," + ce.Action + "," + ce.Path);
		        return;
            }
             

            if (!mFilesChanged.Contains(ce))
                mFilesChanged.Add(ce);
            else
                Trace.WriteLine("[Sub][AddChange]dup:" + GetRecipientEmail() + "," + ce.UserId + "," + ce.Path);
        }

       


        


        /// <summary>
        /// Returns without mailing when nothing is pending or no row survives; in the second case
        /// GetChangeContent has already drained the list.
        /// </summary>
        public void SendChanges()
        {
            
            if (mFilesChanged.Count == 0)
            {
                Trace.WriteLine("[Sub][SendChanges]no changes:" + GetRecipientEmail());
                return;
            }


            string str = GetChangeContent();
            if (str == null)
                return;

            string subject = GetSubject();


            EmailUtils.SendFolderChangeNtification(GetDomainId(), GetRecipientEmail(), str);

        }


        /// <summary>
        /// Shows the time exactly as stored; GetChangeContent calls the offset overload instead. A
        /// null from TranslatePath drops the event.
        /// </summary>
        public string GetCEString(ChangeEntry ce)
        {
            string path = TranslatePath(ce.UserId, ce.Path);
            if (String.IsNullOrEmpty(path))
            {
                Trace.WriteLine("[Sub][GetCEString]failed:" + GetRecipientEmail() + "," + ce.Action + "," + ce.Path);
                return null;
            }

            return "<tr><td style='padding:5px'>" + HttpUtility.HtmlEncode(ce.Oper) +"</td><td style='padding:5px'>"+ HttpUtility.HtmlEncode(ce.Action) + "</td><td style='padding:5px'>" + HttpUtility.HtmlEncode(path) + "</td><td style='padding:5px'>" + ce.ChangeTime.ToString();
        }

        /// <summary>
        /// Cells hold operator, action and translated path, each HTML-encoded, then the time
        /// converted by ConvertServerDateToUserDate.
        /// </summary>
        public string GetCEString(ChangeEntry ce, double utcOffsetMins)
        {
            string path = TranslatePath(ce.UserId, ce.Path);
            if (String.IsNullOrEmpty(path))
            {
                Trace.WriteLine("[Sub][GetCEString]failed:" + GetRecipientEmail() + "," + ce.Action + "," + ce.Path);
                return null;
            }

            return "<tr><td style='padding:5px'>" + HttpUtility.HtmlEncode(ce.Oper) + "</td><td style='padding:5px'>" + HttpUtility.HtmlEncode(ce.Action) + "</td><td style='padding:5px'>" + HttpUtility.HtmlEncode(path) + "</td><td style='padding:5px'>" + ConvertServerDateToUserDate(ce.ChangeTime, utcOffsetMins).ToString();
        }

        /// <summary>
        /// No offset (NaN) returns the server time unchanged. Otherwise the time goes to UTC and the
        /// offset is added; offset 0 (UTC+00:00) gives UTC. For example, 10:00 server time at UTC+2
        /// with offset 330 becomes 08:00 UTC plus 5h30m, which is 13:30.
        /// </summary>
        public DateTime ConvertServerDateToUserDate(DateTime serverDate, double offsetMinutes)
        {
            if (double.IsNaN(offsetMinutes))
                return serverDate;

            try
            {
                DateTime serverDateToUTC = serverDate.ToUniversalTime();
                TimeSpan tsOffset = TimeSpan.FromMinutes(offsetMinutes);

                return serverDateToUTC.Add(tsOffset);
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine("[Sub][ConvertServerDateToUserDate]ex:" + ex.Message);
            }

            return serverDate;
        }

        /// <summary>
        /// Example: 'UTC-05:30' gives 5*60 = 300, plus 30 = 330, times -1 = -330; 'utc+02:00' gives
        /// 120, since the match ignores case.
        /// </summary>
        public double GetUTCOffsetMinutes(string notifTimeZoneStr)
        {
            try
            {
                // Only the exact form "UTC+HH:MM" or "UTC-HH:MM" matches. Any other text yields NaN,
                // meaning server time is shown.
                var regex = new System.Text.RegularExpressions.Regex(@"^UTC(\+|\-)(\d\d)\:(\d\d)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                System.Text.RegularExpressions.MatchCollection mc = regex.Matches(notifTimeZoneStr);

                if (mc.Count > 0)
                {
                    // A successful match has four groups: the whole text, the sign, the hours and
                    // the minutes.
                    if (mc[0].Groups.Count == 4)
                    {
                        int isNeg = 1;
                        if (mc[0].Groups[1].Value == "-")
                        {
                            isNeg = -1;
                        }
                        double offSetMins = Convert.ToDouble(mc[0].Groups[2].Value) * 60;
                        if (mc[0].Groups[3].Value != "00")
                        {
                            offSetMins = offSetMins + Convert.ToDouble(mc[0].Groups[3].Value);
                        }

                        return offSetMins * isNeg;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine("[Sub][GetUTCOffsetMinutes]ex:" + ex.Message);
            }

            return double.NaN;
        }

        /// <summary>
        /// Builds the table for all pending events; null means there is nothing to send.
        /// </summary>
        public string GetChangeContent()
        {
            
            StringBuilder htmlSb = new StringBuilder();
            htmlSb.AppendLine("\t<table>");
            htmlSb.AppendLine("\t\t<tr style='border-bottom:2px solid #cccccc;font-weight:800;'>");
            htmlSb.AppendLine("\t\t\t<td style='padding:5px; font-weight:800;'>User</td><td style='padding:5px;font-weight:800;'>Action</td><td style='padding:5px;font-weight:800;'>File/Folder</td><td style='padding:5px;font-weight:800;'>Time</td>");
            htmlSb.AppendLine("\t</tr>");


            // The pending list is swapped out before rendering, so events dropped below are not
            // retried.
            List<ChangeEntry> copyChanged = mFilesChanged;
            StringBuilder innersb = new StringBuilder();
            mFilesChanged = new List<ChangeEntry>();

            double utcOffsetMin = double.NaN;
            if (copyChanged.Count > 0)
            {
                // The recipient's time zone setting is read once per batch. When it is missing or
                // not of the form UTC±HH:MM, the offset stays NaN and rows show server time.
                string notifTimeZoneStr = ClusterSettings.GetSingleUserSetting(GetUserGuid(), "EmailNotificationsTimeZone", "personal_settings");
                if (!String.IsNullOrEmpty(notifTimeZoneStr))
                {
                    utcOffsetMin = GetUTCOffsetMinutes(notifTimeZoneStr);
                }
            }

            foreach (ChangeEntry ce in copyChanged)
            {
                string str = GetCEString(ce, utcOffsetMin);
                if (String.IsNullOrEmpty(str))
                {
                     Trace.WriteLine("[Sub][GetChangeContent]null:" + GetRecipientEmail() + "," + ce.Action + "," + ce.Path);   
                     continue;

                }

                Trace.WriteLine("[Sub][GetChangeContent]:" + GetRecipientEmail() + "," + str);
                innersb.AppendLine(str);
            }

            // A table with only its header is not sent: null tells SendChanges to skip the mail.
            if (innersb.Length == 0)
            {
                Trace.WriteLine("[Sub][GetChangeContent]empty:" + GetRecipientEmail());
                return null;
            }

            htmlSb.Append(innersb);
            htmlSb.AppendLine("\t</table>");
            

            return htmlSb.ToString();

            
        }

        
    }
}
