using System.Xml;

namespace GartaZo
{
    /// <summary>
    /// The credentials of one account and the session token the service gave them. Transport reads
    /// ApiEndpoint and SessionToken from here and calls Login again when the token has expired.
    /// </summary>
    public class AccountLogin
    {
        private string appKey;
        private string username;
        private string appName;
        private string password;
        private string apiEndpoint;
        private string sessionToken;

        public string Username { get { return username; } }
        public string AppName { get { return appName; } }
        public string ApiEndpoint { get { return apiEndpoint; } }
        public string SessionToken { get { return sessionToken; } }

        /// <summary>
        /// Uses the endpoint from the SDK's settings (ApiEndpoint).
        /// </summary>
        public AccountLogin(string appKey, string username, string appName, string password)
            : this(appKey, username, appName, password, Properties.Settings.Default.ApiEndpoint)
        {
        }

        public AccountLogin(string appKey, string username, string appName, string password, string endpoint)
        {
            this.appKey = appKey;
            this.username = username;
            this.appName = appName;
            this.password = password;
            this.apiEndpoint = endpoint;
        }

        /// <summary>
        /// Logs in and keeps the new session token. A refused login throws BrasavexException.
        /// </summary>
        public void Login()
        {
            APIParam[] parms = new APIParam[] { new APIParam("appKey", appKey),
                                                new APIParam("appName", appName),
                                                new APIParam("userName", username),
                                                new APIParam("password", password) };

            XmlDocument xmlDoc = Transport.ExecuteCommand(APICommands.LOGIN, parms, this);

            sessionToken = xmlDoc.SelectSingleNode("Response/SessionToken").InnerText;
        }
    }
}
