/*
 * Supplies cached, authenticated Cloud Files connections to the OpenStack worker base, keyed by
 * StorageInfo.CacheKey() in a static dictionary. Every instance shares that dictionary and locks
 * it on each access. A cached connection is reused while it reports itself authenticated.
 * Otherwise a new one is built from the access point, access key and secret key. ResetConnection
 * drops the entry so the next call reconnects.
 */
using VelteZo;
using Rackspace.CloudFiles;
using Rackspace.CloudFiles.Domain;
using System;
using System.Collections.Generic;

namespace user
{
    public class RackSpaceWorker : OpenStackWorker
    {
        private static Dictionary<string, Connection> ConnectionCache = new Dictionary<string, Connection>();

        public RackSpaceWorker()
        {
        }

        public RackSpaceWorker(WcfClientLibStorage client)
        {
            m_Client = client;
        }

        protected override Connection GetOpenStackConnection(StorageInfo StorageInfo)
        {
            string cacheKey = StorageInfo.CacheKey();
            Connection Connection;
            lock (ConnectionCache)
            {
                if (ConnectionCache.ContainsKey(cacheKey))
                {
                    Connection existing = ConnectionCache[cacheKey];
                    if (existing != null)
                    {
                        if (existing.IsAuthenticated())
                        {
                            return existing;
                        }
                    }
                }
            }

            // Built outside the lock, so concurrent callers may each connect; the last one cached
            // wins.
            Connection = GetOpenStackConnection_New(StorageInfo);
            if (Connection != null)
            {
                // If CreateBucket returns false the new connection is still returned but not
                // cached, so the next call builds another.
                if (CreateBucket(StorageInfo, Connection))
                {
                    lock (ConnectionCache)
                    {
                        ConnectionCache[cacheKey] = Connection;
                    }
                }
            }

            return Connection;
        }

        protected override void ResetConnection(StorageInfo StorageInfo)
        {
            string cacheKey = StorageInfo.CacheKey();
            lock (ConnectionCache)
            {
                try
                {
                    if (ConnectionCache.ContainsKey(cacheKey))
                    {
                        ConnectionCache.Remove(cacheKey);
                    }
                }
                catch (System.Exception)
                {
                }
            }
        }

        private Connection GetOpenStackConnection_New(StorageInfo StorageInfo)
        {
            Rackspace.CloudFiles.Utils.AuthUrl type;

            UserCredentials UserCredentials;
            string region = StorageInfo.GSD.AccessPoint;
            // The access point picks the auth endpoint. Empty uses the default AuthUrl value, and
            // an AuthUrl name, matched case-insensitively, selects that endpoint. Anything else is
            // taken as an absolute auth URI, and an invalid URI throws out of this method.
            if (string.IsNullOrEmpty(region))
            {
                type = default(Rackspace.CloudFiles.Utils.AuthUrl);
                UserCredentials = new UserCredentials(StorageInfo.accesskey, StorageInfo.secretkey, default(Rackspace.CloudFiles.Utils.AuthUrl));
            }
            else
            {
                try
                {
                    type = (Rackspace.CloudFiles.Utils.AuthUrl)Enum.Parse(typeof(Rackspace.CloudFiles.Utils.AuthUrl), region, true);
                    UserCredentials = new UserCredentials(StorageInfo.accesskey, StorageInfo.secretkey, type);
                }
                catch (System.Exception)
                {
                    Uri authUri = new Uri(region);
                    UserCredentials = new UserCredentials(authUri, StorageInfo.accesskey, StorageInfo.secretkey);
                }
            }

            return new Connection(UserCredentials);
        }

        public static Result MkdirInternal(string path, StorageInfo StorageInfo)
        {
            // Lets static callers create a folder by passing a fresh worker, which has no header
            // client.
            return MkdirInternal(path, StorageInfo, new RackSpaceWorker());
        }
    }
}
