/*
 * Hands out one OneDriveClient per storage access key, cached in a static dictionary that is
 * locked on each read and write. A cached client is reused while its token has more than 15
 * minutes left. Otherwise a new client is built by redeeming the access key as an OAuth refresh
 * token with personal or business app settings, then stored under the same key. Settings come from
 * the cluster store first and app config second.
 */
using System;
using System.Collections.Generic;
using System.Configuration;

namespace user
{
    public class OneDriveClientFactory
    {
        private static readonly Dictionary<string, OneDriveClient> s_ClientsByAccessKey = new Dictionary<string, OneDriveClient>();

        public static OneDriveClient GetOneDriveClient(StorageInfo StorageInfo)
        {
            string key = StorageInfo.accesskey;

            OneDriveClient OneDriveClient;
            lock (s_ClientsByAccessKey)
            {
                if (s_ClientsByAccessKey.ContainsKey(key))
                {
                    OneDriveClient client = s_ClientsByAccessKey[key];
                    OAuthToken token = client != null ? client._oauth : null;
                    if (token != null)
                    {
                        // Expiry is compared with local time; a token expiring in 10 minutes fails
                        // the check, so a fresh client is built and replaces it.
                        TimeSpan ts = token.TokenExpiry.Subtract(DateTime.Now);
                        if (ts.TotalMinutes > 15)
                        {
                            return client;
                        }
                    }
                }
            }
            // Creation runs outside the lock, so concurrent callers may each build a client; the
            // last one stored wins.
            OneDriveClient = CreateNewOneDriveClient(StorageInfo);


            if (OneDriveClient != null)
            {
                lock (s_ClientsByAccessKey)
                {
                    s_ClientsByAccessKey[key] = OneDriveClient;
                }
            }

            return OneDriveClient;
        }

        private static OneDriveClient CreateNewOneDriveClient(StorageInfo info)
        {
            // A non-empty storage region selects the business client id, callback and secret
            // instead of the personal ones.
            bool isBusiness = !string.IsNullOrEmpty(info.GSD.StorageRegion);

            string clientId = isBusiness ? GetSetting("OneDriveBizClientId") : GetSetting("SkyDriveClientId");
            string callback = isBusiness ? GetSetting("OneDriveBizCallBack") : GetSetting("SkyDriveCallBack");
            string secret = isBusiness ? GetSetting("OneDriveBizClientSecret") : GetSetting("SkyDriveClientSecret");

            OAuthToken token;
            OAuthError error;
            var oauth = new MicrosoftOAuth(string.Empty, clientId, secret, callback);
            oauth.TryUseRefreshToken(info.accesskey, out token, out error);
            if (token == null)
            {
                throw new UnauthorizedAccessException(error != null ? error.Code + ": " + error.Description : "OAuth token refresh failed");
            }

            return new OneDriveClient(info.GSD.Bucket, token);
        }

        internal static string GetSetting(string name)
        {
            string val = ClusterSettings.GetSingleSetting(name, "cluster_storage");
            return string.IsNullOrEmpty(val) ? ConfigurationManager.AppSettings[name] : val;
        }
    }
}
