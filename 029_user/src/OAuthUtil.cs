using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;
using Google.GData.Client;

namespace user
{
    /// <summary>
    /// Google OAuth 2.0 for the Google Drive store.
    /// </summary>
    public class OAuthUtil
    {
        /// <summary>
        /// Google's token endpoint; the GoogleTokenUri app setting points it elsewhere.
        /// </summary>
        public static string TokenUri = ConfigurationManager.AppSettings["GoogleTokenUri"] ?? "https://oauth2.googleapis.com/token";

        /// <summary>
        /// The default parameters: client id, secret and redirect address from appSettings
        /// (GoogleDriveClientId, GoogleClientSecret, GoogleRedirectURL), scope Google Drive.
        /// </summary>
        public static OAuth2Parameters GetOAuth2Parameter()
        {
            OAuth2Parameters p = new OAuth2Parameters();
            p.ClientId = ConfigurationManager.AppSettings["GoogleDriveClientId"];
            p.ClientSecret = ConfigurationManager.AppSettings["GoogleClientSecret"];
            p.RedirectUri = ConfigurationManager.AppSettings["GoogleRedirectURL"];
            p.Scope = "https://www.googleapis.com/auth/drive";
            return p;
        }

        /// <summary>
        /// Gets a new access token for the parameters' refresh token; a refused refresh throws
        /// WebException.
        /// </summary>
        public static void RefreshAccessToken(OAuth2Parameters parameters)
        {
            string body = "grant_type=refresh_token&refresh_token=" + HttpUtility.UrlEncode(parameters.RefreshToken)
                + "&client_id=" + HttpUtility.UrlEncode(parameters.ClientId) + "&client_secret=" + HttpUtility.UrlEncode(parameters.ClientSecret);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(TokenUri);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            byte[] data = Encoding.UTF8.GetBytes(body);
            using (Stream rs = request.GetRequestStream())
            {
                rs.Write(data, 0, data.Length);
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                OAuthToken token = (OAuthToken)new DataContractJsonSerializer(typeof(OAuthToken)).ReadObject(response.GetResponseStream());
                parameters.AccessToken = token.AccessToken;
                parameters.TokenType = token.TokenType;
                parameters.TokenExpiry = token.TokenExpiry;
            }
        }
    }
}
