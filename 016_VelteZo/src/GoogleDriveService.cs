/*
 * Extends the Google documents service with OAuth 2 state, turning the stored token type and
 * access token into an Authorization header and exposing the stored access key as the refresh
 * token.
 */
using System;
using System.Web;
using Google.GApps;
using Google.GData.Client;
using Google.GData.Documents;
using Google.GData.Extensions;
using System.Net;
using user;

namespace VelteZo
{
    public class GoogleDriveService : DocumentsService
    {
        public OAuth2Parameters para;

        public string RefreshToken
        {
            get
            {
                if (storageInfo == null)
                    return null;
                return storageInfo.accesskey;
            }
        }

        public NamedValue  GetAuthHeader()
        {
            NamedValue val = new NamedValue();
            val.Name = "Authorization";
            // para must be assigned first, or this line throws a NullReferenceException.
            val.Value = string.Format("{0} {1}", para.TokenType, para.AccessToken);

            return val;
        }
        public StorageInfo storageInfo;
        public GoogleDriveService(String name)
            : base(name)
        {
        }

    }
}
