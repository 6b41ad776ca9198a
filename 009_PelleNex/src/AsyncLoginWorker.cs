/*
 * Work items run by AsynTaskPool worker threads, so DoWork blocks only a pool thread and not the
 * caller that queued the item. The login variants each call one NamespaceAPI login method and hand
 * the LoginResult to ClientOSEnv.OnLoginDone, turning most exceptions into a LoginResult whose
 * Reason is the exception message. The cloud-setting items record the change time when they are
 * constructed, send it in UTC, and only trace the outcome without reporting back. The login items
 * share ClientOSEnv.OnLoginDone as their single completion callback, so it must cope with results
 * arriving from any pool thread.
 */
using System;

using user;
/* the following classes define async tasks to be executed by AsynTaskPool
 */
namespace PelleNex {
    /*After login return the ssoauthenticationcode, we will ask client to input the two-factor code*/
    public class AsyncFinishSecondAuthLoginWorker : AsyncWorkItem {
        private string mAP;
        private LoginResult mLastResult;
        private string mCode;
        /// <summary>
        /// lr is read only inside DoWork's try block, so a null lr surfaces as a LoginResult whose
        /// Reason is the NullReferenceException message rather than as a crash.
        /// </summary>
        public AsyncFinishSecondAuthLoginWorker(string AP, LoginResult lr, string Code) {
            mAP = AP;
            mLastResult = lr;
            mCode = Code;
        }
        public void DoWork() {
            LoginResult r = null;
            System.Diagnostics.Trace.WriteLine("[cshell][seconauth]");
            try {
                // The second step sends Context1 from the first login's result together with the
                // code the user typed.
                r = NamespaceAPI.SecondStepAuth(mAP, mLastResult.Context1, mCode);
            }
            catch (Exception e) {
                r = new LoginResult();
                r.Reason = e.Message;
            }
            //invoke callback on ClientOSEnv
            ClientOSEnv.OnLoginDone(r);

        }
    }
    /// <summary>
    /// Queued delete of one cloud user setting, identified by name and tag, using the session held
    /// in ClientOSEnv.
    /// </summary>
    public class AsyncDeleteCloudUserSetting : AsyncWorkItem {
        private string mName;
        private string mTag;
        private DateTime mChangeTime;
        public AsyncDeleteCloudUserSetting(string name, string tag) {
            mName = name;
            mTag = tag;
            // Captured at construction, not in DoWork, so an item that waits in the queue still
            // carries the time the user made the change.
            mChangeTime = DateTime.Now;
        }
        public void DoWork() {
            // ToUniversalTime followed by the "u" format gives a sortable UTC timestamp ending in
            // Z; ClientOSEnv.AccessPoint and SessionToken are read when the work runs, not when it
            // is queued.
            Result r = NamespaceAPIBase.XADeleteUserSetting(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken, mName, mTag, mChangeTime.ToUniversalTime().ToString("u"));
            // A null result is only traced, without a reason, and nothing is retried.
            if (r == null) {
                System.Diagnostics.Trace.WriteLine("[cshell][cloudsetting][delete][Failed]" + mName + "," + mTag + "," +  mChangeTime.ToUniversalTime().ToString("u"));
                return;
            }
            if (!r.Success) {
                System.Diagnostics.Trace.WriteLine("[cshell][cloudsetting][delete][Failed]" + mName + "," + mTag + "," + r.Reason + "," + mChangeTime.ToUniversalTime().ToString("u"));
            }
            else {
                System.Diagnostics.Trace.WriteLine("[cshell][cloudsetting][delete][succ]" + mName + "," + mTag + "," + r.Reason + "," + mChangeTime.ToUniversalTime().ToString("u"));
            }
        }
    }
    public class AsyncTicketLoginWorker : AsyncWorkItem {
        private string mAP;
        private string mTicket;
        public AsyncTicketLoginWorker(string AP, string Ticket) {
            mAP = AP;
            mTicket = Ticket;
        }
        public void DoWork() {
            LoginResult r = null;
            System.Diagnostics.Trace.WriteLine("[cshell][Ticket]"); 
            try {
                r = NamespaceAPI.LoginToCloudWithTicket(mAP, mTicket);
            }
            catch (Exception e) {
                r = new LoginResult();
                r.Reason = e.Message;

            }
            //invoke callback on ClientOSEnv
            ClientOSEnv.OnLoginDone(r);

        }
    }
    /// <summary>
    /// Login with a saved access point and token pair, with failures reported in two different
    /// shapes.
    /// </summary>
    public class AsyncTokenLoginWorker : AsyncWorkItem {
        private SavedTokenInfo mTokenInfo;
        public AsyncTokenLoginWorker(SavedTokenInfo TokenInfo) {
            mTokenInfo = TokenInfo;
        }
        public void DoWork() {
            GTrace.TraceI("[AsyncTokenLoginWorker]");
            try {
                ClientOSEnv.OnLoginDone(NamespaceAPI.LoginToCloud(mTokenInfo.AccessPoint, mTokenInfo.Token));
            }
            catch (InvalidCastException e) {
                //TokenLogin, assume token is invalid
                ClientOSEnv.OnLoginDone(new LoginResult() { Reason = FAILED_REASON.INVALID_TOKEN.ToString() });

            }
            catch (Exception e) {
                //invoke callback on ClientOSEnv
                GTrace.TraceE("[AsyncTokenLoginWorker]excep:" + e.ToString());
                // Unlike the other login items, any other exception reaches the callback as null
                // instead of a LoginResult.
                ClientOSEnv.OnLoginDone(null);
            }             

        }
    }
    public class AsyncNativeLoginWorker : AsyncWorkItem {
        private string mUserName;
        private string mAccessPoint;
        private string mPassword;
        public AsyncNativeLoginWorker(string AccessPoint, string UserName, string Password) {
            mUserName = UserName;
            mPassword = Password;
            mAccessPoint = AccessPoint;

        }
        public void DoWork() {
            LoginResult r = null;
            System.Diagnostics.Trace.WriteLine("[cshell][Native]"); 
            try {
                r = NamespaceAPI.LoginToCloud(mAccessPoint, mUserName, mPassword);
            }
            catch (Exception e) {
                r = new LoginResult();
                r.Reason = e.Message;
            }
            //invoke callback on ClientOSEnv
            ClientOSEnv.OnLoginDone(r);
        }
    }
    /// <summary>
    /// Polls a browser-based login by session id until it resolves, fails another way, or the
    /// attempts run out.
    /// </summary>
    public class AsyncWebLoginWorker : AsyncWorkItem {
        private string mAccessPoint;
        private string mSessionId;
        public AsyncWebLoginWorker(string AccessPoint, string SessionId) {
            mSessionId = SessionId;
            mAccessPoint = AccessPoint;

        }
        public void DoWork() {
            LoginResult r = null;
            System.Diagnostics.Trace.WriteLine("[cshell][web]");
            try {
                // At most 60 calls with a 2000 ms sleep after each INVALID_PASSWORD reply, so
                // about 120 seconds of waiting; after the 60th such reply r keeps that last
                // failure.
                for (int i = 0; i < 60; i++) { //try up to 60 times, every 2 seconds
                    r = NamespaceAPI.WebLoginToCloud(mAccessPoint, mSessionId);
                    if (r != null) {
                        if (r.Success) {
                            break; //no need to continue
                        }
                        else {
                            // Reasons are compared as strings, so only an exact INVALID_PASSWORD
                            // text keeps the loop going; any other reason stops it at once.
                            if (r.Reason != FAILED_REASON.INVALID_PASSWORD.ToString()) {
                                break;
                            }
                            else //continue to retry after sleep few seconds
                            {
                                System.Threading.Thread.Sleep(2000);
                            }
                        }
                    }
                    else
                        break;
                }
            }
            catch (Exception e) {
                r = new LoginResult();
                r.Reason = e.Message;
            }
            //invoke callback on ClientOSEnv
            ClientOSEnv.OnLoginDone(r);

        }
    }
    public class AsyncSetCloudUserSetting : AsyncWorkItem {
        private string mName;
        private string mValue;
        private string mTag;
        private DateTime mChangeTime;
        public AsyncSetCloudUserSetting(string name, string value, string tag) {
            mName = name;
            mValue = value;
            mTag = tag;
            // Change time is fixed here, as in the delete item, so a later set or delete of the
            // same setting carries a later time than this one.
            mChangeTime = DateTime.Now;
        }
        public void DoWork() {
            // Sends the value with the UTC change time; the outcome is only traced, with r.Reason
            // added when the call returned a result.
            Result r = NamespaceAPIBase.XASetUserSetting(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken, mName, mValue, mTag, mChangeTime.ToUniversalTime().ToString("u"));
            if (r == null) {
                System.Diagnostics.Trace.WriteLine("[cshell][cloudsetting][set][Failed]" + mName + "," + mTag + "," + mChangeTime.ToUniversalTime().ToString("u"));
                return;
            }
            if (!r.Success) {
                System.Diagnostics.Trace.WriteLine("[cshell][cloudsetting][set][Failed]" + mName + "," + mTag + "," + r.Reason + "," + mChangeTime.ToUniversalTime().ToString("u"));
            }
            else {
                System.Diagnostics.Trace.WriteLine("[cshell][cloudsetting][set][succ]" + mName + "," + mTag + "," + r.Reason + "," + mChangeTime.ToUniversalTime().ToString("u"));
            }
        }
    }
}
