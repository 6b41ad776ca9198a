/*
 * Obtains OAuth access tokens from a server by posting form-encoded password or refresh-token
 * grants to the "/oauth/token" path under a given endpoint and reading the JSON reply.
 * GetAnchorClient runs the password grant and, when a token comes back, wraps it with the endpoint
 * and credentials in an AnchorClient. RefreshToken exchanges the refresh token of an earlier token
 * for a new one. Both request methods report only through out parameters: on success the token is
 * set and error stays null, otherwise token is null and error is filled, falling back to a generic
 * "request_failed" error when the server gave none that could be read.
 */
using System;
using System.Net;
using System.IO;
using System.Runtime.Serialization.Json;

namespace user
{
    /// <summary>
    /// Anchor Manager Interface provides way to send HTTP requests to the Anchor.
    /// </summary>
    public class AnchorMgr
    {
        /// <summary>
        /// Returns null when no token was obtained, and the caller then finds the reason in error;
        /// on success the credentials are kept in the client next to the token.
        /// </summary>
        public static AnchorClient GetAnchorClient(string EndPoint, string UserName, string Password, out OAuthError error)
        {
            OAuthTokenAnchor otoken = null;
            // The error from the request is passed straight through, so it is null whenever a
            // client is returned.
            RequestToke(EndPoint, UserName, Password, out otoken, out error);
            if (otoken == null)
                return null;

            return new AnchorClient(otoken, EndPoint, UserName, Password);
        }

        /// <summary>
        /// Sends authentication request to the Anchor in order to get an acccess token.
        /// </summary>
        /// <param name="UserName">Domain/Username</param>
        /// <param name="Password">Password</param>
        /// <remarks>The response is stored inside token on success and inside error on a failed attempt.</remarks>
        public static void RequestToke(string EndPoint, string UserName, string Password, out OAuthTokenAnchor token, out OAuthError error)
        {
            token = null;
            error = null;

            string targetUrl = EndPoint + "/oauth/token";
            // Both values are percent-escaped so that characters such as & or = in a password
            // cannot split the form body; for example "a&b" is sent as "a%26b", and a null value
            // is sent as an empty field.
            string parameter = string.Format("grant_type=password&client_id=anchor&username={0}&password={1}", Uri.EscapeDataString(UserName ?? string.Empty), Uri.EscapeDataString(Password ?? string.Empty));

            HttpWebRequest request = HttpWebRequest.Create(targetUrl) as HttpWebRequest;
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded;charset=UTF-8";
            try
            {
                // Disposing the writer flushes and closes the request stream, which has to happen
                // before GetResponse can send the request.
                using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(parameter);
                }

                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                if (response != null)
                {
                    var serializer = new DataContractJsonSerializer(typeof(OAuthTokenAnchor));
                    // Returning early only when the token is not null sends an empty or mismatched
                    // reply on to the generic error at the end.
                    token = serializer.ReadObject(response.GetResponseStream()) as OAuthTokenAnchor;
                    if (token != null)
                        return;
                }
            }
            catch (WebException ex)
            {
                // HTTP error statuses arrive here as a WebException whose Response, when present,
                // carries the server's JSON error body.
                try
                {
                    HttpWebResponse webResponseError = ex.Response as HttpWebResponse;
                    if (webResponseError != null)
                    {
                        // Any exception while reading or parsing this body, such as a reply that
                        // is not JSON, is replaced below by an error that carries the exception
                        // message.
                        var serializer = new DataContractJsonSerializer(typeof(OAuthError));
                        error = serializer.ReadObject(webResponseError.GetResponseStream()) as OAuthError;
                    }
                }
                catch (System.Exception)
                {
                    //If we can't parse the error(example: an IP route issue) we'll create our own.
                    error = new OAuthError("request_failed", ex.Message);
                }
            }
            catch (System.IO.IOException)
            {
            }

            // Reached after every failure handled above: a reply that did not parse into a token,
            // a WebException without a readable error, or a swallowed IOException. So whenever
            // this method returns without a token, error is set.
            if (error == null)
            {
                error = new OAuthError("request_failed", "Failed to retrieve user access token.");
            }
        }

        /// <summary>
        /// Sends refresh toke request to the Anchor in order to get an acccess token.
        /// </summary>
        /// <param name="OldToken">Oauthtoken object reflecting the earlier response from the anchor.</param>
        public static void RefreshToken(string EndPoint, OAuthTokenAnchor OldToken, out OAuthTokenAnchor token, out OAuthError error)
        {
            token = null;
            error = null;

            string targetUrl = EndPoint + "/oauth/token";
            // Only the refresh token of OldToken is sent, so OldToken must not be null; a null
            // refresh token is sent as an empty field.
            string parameter = string.Format("grant_type=refresh_token&client_id=anchor&refresh_token={0}", Uri.EscapeDataString(OldToken.RefreshToken ?? string.Empty));

            HttpWebRequest request = HttpWebRequest.Create(targetUrl) as HttpWebRequest;
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded;charset=UTF-8";
            try
            {
                using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(parameter);
                }

                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                if (response != null)
                {
                    var serializer = new DataContractJsonSerializer(typeof(OAuthTokenAnchor));
                    token = serializer.ReadObject(response.GetResponseStream()) as OAuthTokenAnchor;
                    if (token != null)
                        return;
                }
            }
            catch (WebException ex)
            {
                // Here the error body is parsed without an inner try, so an exception raised while
                // reading it leaves this method and reaches the caller.
                HttpWebResponse webResponseError = ex.Response as HttpWebResponse;
                if (webResponseError != null)
                {
                    var serializer = new DataContractJsonSerializer(typeof(OAuthError));
                    error = serializer.ReadObject(webResponseError.GetResponseStream()) as OAuthError;
                }
            }
            catch(System.IO.IOException)
            { }

            // Gives the same fallback error as RequestToke whenever no token was read and the
            // server's error body did not provide one.
            if( error == null )
            {
                error = new OAuthError("request_failed", "Failed to retrieve user access token.");
            }
        }
    }
}
