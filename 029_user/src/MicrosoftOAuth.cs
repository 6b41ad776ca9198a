using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;

namespace user
{
    /// <summary>
    /// Tokens from the Microsoft identity platform (Azure AD / OneDrive) token endpoint of a tenant;
    /// an empty tenant means "common".
    /// </summary>
    public class MicrosoftOAuth
    {
        static readonly string Authority = OneDriveClientFactory.GetSetting("MicrosoftLoginUrl") ?? "https://login.microsoftonline.com/";
        string m_Tenant, m_ClientId, m_Secret, m_Callback;

        public MicrosoftOAuth(string tenant, string clientId) : this(tenant, clientId, null, null)
        {
        }

        public MicrosoftOAuth(string tenant, string clientId, string secret, string callback)
        {
            m_Tenant = string.IsNullOrEmpty(tenant) ? "common" : tenant;
            m_ClientId = clientId;
            m_Secret = secret;
            m_Callback = callback;
        }

        /// <summary>
        /// Resource owner password grant: true when the user's name and password give a token.
        /// </summary>
        public bool TryGetTokenByUsernameAndPassword(string username, string password, out OAuthToken token, out OAuthError error)
        {
            return RequestToken("grant_type=password&resource=" + HttpUtility.UrlEncode("https://graph.microsoft.com")
                + "&username=" + HttpUtility.UrlEncode(username) + "&password=" + HttpUtility.UrlEncode(password), out token, out error);
        }

        public bool TryUseRefreshToken(string refreshToken, out OAuthToken token, out OAuthError error)
        {
            return RequestToken("grant_type=refresh_token&refresh_token=" + HttpUtility.UrlEncode(refreshToken), out token, out error);
        }

        bool RequestToken(string grant, out OAuthToken token, out OAuthError error)
        {
            token = null;
            error = null;
            StringBuilder body = new StringBuilder(grant);
            body.Append("&client_id=").Append(HttpUtility.UrlEncode(m_ClientId));
            if (!string.IsNullOrEmpty(m_Secret))
                body.Append("&client_secret=").Append(HttpUtility.UrlEncode(m_Secret));
            if (!string.IsNullOrEmpty(m_Callback))
                body.Append("&redirect_uri=").Append(HttpUtility.UrlEncode(m_Callback));

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Authority + m_Tenant + "/oauth2/token");
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(body.ToString());
                using (Stream rs = request.GetRequestStream())
                {
                    rs.Write(data, 0, data.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    token = new DataContractJsonSerializer(typeof(OAuthToken)).ReadObject(response.GetResponseStream()) as OAuthToken;
                }
            }
            catch (WebException ex)
            {
                try
                {
                    if (ex.Response != null)
                        error = new DataContractJsonSerializer(typeof(OAuthError)).ReadObject(ex.Response.GetResponseStream()) as OAuthError;
                }
                catch (Exception)
                {
                }
                if (error == null)
                    error = new OAuthError("request_failed", ex.Message);
            }
            catch (Exception ex)
            {
                error = new OAuthError("request_failed", ex.Message);
            }
            return token != null && !string.IsNullOrEmpty(token.AccessToken);
        }
    }
}
