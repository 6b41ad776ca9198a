/*
 * Checks a username and password against Google's ClientLogin endpoint for domains whose group
 * policy allows it, as one link of AuthenticationManager's chain. A disabled policy or a rejected
 * login answers NOT_MY_JOB, so the chain continues. Missing users, or ones blocked, deleted or
 * without a stored password, get a final failure reason instead.
 */
using System.Text;

using System.Diagnostics;
using System.Net;
using System.IO;
using System.DirectoryServices;


namespace user
{
    public class GAppsAuthenticator : GladAuthenticatorInterface
    {
        public LoginResult Login(string username, string password, ref DBUser dbUser)
        {
            LoginResult result = new LoginResult();

            if (dbUser == null)
            {
                result.Reason = "User doesn't exist";
                return result;
            }

            if (dbUser.IsActivated == false)
            {
                result.Reason = FAILED_REASON.BLOCKED_BY_ADMIN.ToString("f");
                return result;
            }

            if (dbUser.IsDeleted == true)
            {
                result.Reason = FAILED_REASON.ACCOUNT_ALREADY_DELETED.ToString("f");
                return result;
            }

            if (string.IsNullOrEmpty(dbUser.Password))
            {
                result.Reason = FAILED_REASON.INTERNAL_ERROR.ToString("f");
                return result;
            }

            // The policy value is read per domain, and anything but "true", ignoring case, leaves
            // the request to later authenticators.
            string AllowAuth = ClusterSettings.GetSingleUserSetting(dbUser.DomainId, "AllowGoogleAppLogin@4", "group_policy");

            if (string.IsNullOrEmpty(AllowAuth) == true || string.Compare(AllowAuth, "true", true) != 0)
            {
                result.Reason = FAILED_REASON.NOT_MY_JOB.ToString();
                return result;
            }
           
            result.Reason = "";

            result.Success = GAppsAuth(username, password);

            // A failed Google login passes the decision on rather than ending it.
            if (result.Success == false)
            {
                result.Reason = FAILED_REASON.NOT_MY_JOB.ToString();
            }

            return result;
        }

        /// <summary>
        /// Posts the form-encoded credentials. Receiving any response with a body stream counts as
        /// success. Error statuses surface as WebException and count as failure.
        /// </summary>
        private bool GAppsAuth(string username, string password)
        {
            WebRequest req = WebRequest.Create(@"https://www.google.com/accounts/ClientLogin");

            req.ContentType = "application/x-www-form-urlencoded";
            req.Method = "POST";
            // UrlEncode keeps characters such as '&' or '=' in a username or password from
            // breaking the form fields.
            string data = @"accountType=HOSTED_OR_GOOGLE&Email=" + System.Web.HttpUtility.UrlEncode(username) + @"&Passwd=" + System.Web.HttpUtility.UrlEncode(password) + @"&service=writely&source=Tallanor-Cloud-1.0";

            byte[] dataArray = Encoding.UTF8.GetBytes(data);
            Stream dataStream = null;

            try
            {
                WebResponse resp = null;
                // ContentLength must be set before GetRequestStream opens the request body.
                req.ContentLength = dataArray.Length;
                dataStream = req.GetRequestStream();
                dataStream.Write(dataArray, 0, dataArray.Length);
                dataStream.Flush();

                using (resp = req.GetResponse())
                {
                    if (resp == null)
                        return false;

                    Stream stream = resp.GetResponseStream();
                    if (stream == null)
                        return false;

                    return true;
                }
            }
            catch (WebException ee)
            {
                Trace.WriteLine("failed : " + ee.Message);
                if (ee.Response == null)
                    return false;

                // The error body is read and discarded, and the error response is disposed either
                // way.
                using (WebResponse errResp = ee.Response)
                {
                    Stream stream = errResp.GetResponseStream();
                    if (stream == null)
                        return false;

                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string err = reader.ReadToEnd();
                    }
                    return false;
                }
            }
            finally
            {
                // Closing the request stream in finally releases it whether the call succeeded or
                // threw.
                if (dataStream != null)
                    dataStream.Close();
            }
       }

    }
}
