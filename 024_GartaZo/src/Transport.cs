using System;
using System.Net;
using System.IO;
using System.Text;
using System.Xml;
using System.Collections.Generic;



namespace GartaZo
{
    public class Transport
    {


        /// <summary>
        /// Joins the non-empty parameters with "&amp;" and appends the session token last. The
        /// token is appended without URL-encoding, so it is sent exactly as AccountLogin holds it.
        /// </summary>
        static string MakeParameterPOSTString(APIParam[] parms, AccountLogin accountLogin)
        {
            StringBuilder

            buf = new StringBuilder();
            List<string> strings = new List<string>();
            foreach (APIParam p in parms)
            {
                string paramString = p.ToString();
                if (!string.IsNullOrEmpty(paramString))
                {
                    strings.Add(paramString);
                }

            }
            buf.Append(string.Join("&", strings.ToArray()));
            if (accountLogin != null)
            {
                string sessionToken = "sessionToken=" + accountLogin.SessionToken;
                // Avoids a leading "&" when every parameter was empty or the array was empty.
                if (buf.Length == 0)
                {
                    buf.Append(sessionToken);
                }
                else
                {
                    buf.Append("&" + sessionToken);
                }
            }
            return buf.ToString();

        }

        /// <summary>
        /// Posts one command and returns the whole response document. Code 80006 means the session
        /// expired: the loop logs in again and resends. The POST body is rebuilt on each pass, so
        /// the new session token is used. Any other non-zero code is thrown as a BrasavexException
        /// carrying the code and the ErrorMessage text. accountLogin must not be null, because the
        /// endpoint is read from it before the body is built. If the server keeps returning 80006,
        /// the loop never ends.
        /// </summary>
        public static XmlDocument ExecuteCommand(APICommand apiCommand, APIParam[] parms, AccountLogin accountLogin)
        {
            XmlDocument xmlDoc = new XmlDocument();
            int responseCode = -1;
            XmlNode response;
            string endpoint = accountLogin.ApiEndpoint + "/ws/";

            do
            {
                UriBuilder uriBuilder = new UriBuilder(endpoint + apiCommand.CmdPath);
                if (apiCommand.IsSecure)
                {
                    uriBuilder.Scheme = "HTTPS";
                    // -1 tells UriBuilder to drop any explicit port, so the default port of HTTPS
                    // is used after the switch. Other commands keep the endpoint's own port.
                    uriBuilder.Port = -1;
                }

                String postString = MakeParameterPOSTString(parms, accountLogin);

                // get byte arrays of url parameter string
                byte[] data = System.Text.Encoding.UTF8.GetBytes(postString);

                //setup the http web request
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(uriBuilder.ToString());
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                httpWebRequest.ContentLength = data.Length;

                Stream stream = httpWebRequest.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();


                //post and retrieve response
                WebResponse webResponse = httpWebRequest.GetResponse();

                //read the response into a stream
                using (StreamReader sr = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8))
                {
                    xmlDoc.Load(sr);
                }
                //select the response element
                XmlNode responseCodeNode;
                // Each pass loads into the same XmlDocument. Load replaces the previous content,
                // so only the last reply remains.
                response = xmlDoc.SelectSingleNode("Response");

                //select the response code element from inside the response element
                responseCodeNode = response.SelectSingleNode("ResponseCode");

                //retrieve response code as an int
                responseCode = Int32.Parse(responseCodeNode.InnerText);

                //if our auth token is expired, re-authorize transparently to the user
                if (responseCode == 80006)
                    accountLogin.Login();

            } while (responseCode == 80006);

            // Only 0 counts as success. A missing ErrorMessage element here would raise a
            // NullReferenceException instead of a BrasavexException.
            if (responseCode != 0)
            {
                //select the error message node and get the message error
                XmlNode errorMessage = response.SelectSingleNode("ErrorMessage");

                throw new BrasavexException(responseCode, errorMessage.InnerText);
            }

            return xmlDoc;
        }


    }
}
