/*
 * Creates, looks up and deletes application sessions kept in cluster settings under the
 * "application_session" category. Creation stores the session's XML keyed by its session id and
 * hands back its ticket. Lookup and delete both decrypt a ticket into a session id and a time
 * separated by a newline, then use that id as the settings key.
 */
using System;
using System.Diagnostics;

/* Routines to create/check/delete glad application sessions when a SDK application starts. */

namespace user {
    public class GladAppSessionMgr {

        // default to 2 hours
        public static int SessionExpirationTimeMin = 120;

        public static string CreateApplicationSession(Guid UserId, string AppId, string t, GLADTargetType type, CSCSessionPermission perms) {
            // our session object
            GladApplicationSession gladapp = new GladApplicationSession(UserId, AppId, t, type, perms);

            // store it locally, web app will read it back on demand
            ClusterSettings.AddOrUpdateSetting(gladapp.SessionId, gladapp.toXml(), "application_session");

            // give it to the app via ticket
            return gladapp.Ticket; 
        }

        public static GladApplicationSession GetApplicationSession(string ticket) {
            // note: this does the ticket validation internally, so we can be sure
            // the sessionid string is intact
            GladApplicationSession gSess = null;

            try {

                Trace.WriteLine(string.Format("[GetApplicationSession][appsession][ticket]length:{0}", ticket == null ? 0 : ticket.Length));

                string sessstr = AccessTicket.Decrypt(ticket, 1);

                string[] parts = sessstr.Split(new char[] { '\n' });

                // [sessionid]/[expires datetime]
                if (parts.Length != 2) {
                    Trace.WriteLine(string.Format("[GetApplicationSession][appsession]bad session,{0}", sessstr));
                    return null;
                }

                // A time that does not parse throws and ends in the catch below, giving null.
                DateTime exp = DateTime.Parse(parts[1]);
                // Rejects the ticket once more than SessionExpirationTimeMin minutes have passed
                // since the parsed time; with 120, a time of 10:00 checked at 12:01 gives 121
                // minutes and returns null.
                if ((DateTime.Now - exp).TotalMinutes > SessionExpirationTimeMin) {
                    Trace.WriteLine(string.Format("[GetApplicationSession][appsession]expired:{0},{1}", exp, parts[1]));
                    return null;
                }

                string glad = ClusterSettings.GetSingleSetting(parts[0], "application_session");

                // A missing or empty setting, for example after DeleteApplicationSession, counts
                // as no session.
                if (String.IsNullOrEmpty(glad)) {
                    Trace.WriteLine(string.Format("[GetApplicationSession][appsession]no session:{0},{1}", exp, parts[1]));
                    return null;
                }

                gSess = new GladApplicationSession();
                gSess.fromXml(glad);

                return gSess;

            }
            catch (Exception ex) {
                // Any failure in decrypting, parsing or reading the XML is logged and yields null.
                Trace.WriteLine(string.Format("[GetApplicationSession][appsession]{0}", ex.ToString()));
            }

            return null;
        }

        static public bool DeleteApplicationSession(string ticket) { 

            try {
                string sessstr = AccessTicket.Decrypt(ticket, 1);
                
                string[] parts = sessstr.Split( new char[] { '\n' });
                
                if (parts.Length != 2)
                    return false;

                // No expiry check here, so an expired ticket can still remove its stored session.
                return ClusterSettings.DeleteSetting( parts[0], "application_session");

            }
            catch (Exception ) {

            }

            // Reached only when an exception was swallowed above.
            return false;
        }
    }
}
