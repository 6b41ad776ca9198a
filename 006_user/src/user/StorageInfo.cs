/*
 * Pairs a token with a VelteZoDescriptor and records when the pair was created and last touched.
 * Most storage getters read straight through to the descriptor and return null, or 0 for port,
 * when no descriptor is set. Touch and TokenDays together measure idle time, and CacheKey and
 * HPCloudCacheKey build lookup strings from the access point, access key and user name.
 */
using System;
using System.Diagnostics;

namespace user
{
    public class StorageInfo
    {
        String token;
        String ltoken;
        String sid;
        bool checkacl;

        DateTime granttime;
        DateTime accesstime;

        public string username;

        public string ipaddr;

        VelteZoDescriptor gsd;

        public long userid = 0;

        /// <summary>
        /// Has no setter; only the two-argument constructor assigns it, so the parameterless
        /// constructor leaves it null.
        /// </summary>
        public String Token { get { return token; } }
        public String LdapToken { get { return ltoken; } set { ltoken = value; } }
        public String Sid { get { return sid; } set { sid = value; } }

        public bool CheckAcl { get { return checkacl; } set { checkacl = value; } }

        public bool UseDefaultConfigAccout { get; set; }

        public VelteZoDescriptor GSD { get { return gsd; } set { gsd = value; } }

        /// <summary>
        /// appkey and accesskey both return AccessKeyId, and appname and bucket both return Bucket.
        /// </summary>
        public string appkey
        {
            get
            {
                if (gsd == null)
                    return null;
                return gsd.AccessKeyId;
            }
        }

        public string appname
        {
            get
            {
                if (gsd == null)
                    return null;
                return gsd.Bucket;
            }
        }

        public string storageusername
        {
            get
            {
                if (gsd == null)
                    return null;
                return gsd.UserName;
            }
        }

        public string accesskey
        {
            get
            {
                if (gsd == null)
                    return null;
                return gsd.AccessKeyId;
            }
        }

        public string secretkey
        {
            get
            {
                if (gsd == null)
                    return null;
                return gsd.SecretKey;
            }
        }

        public string bucket
        {
            get
            {
                if (gsd == null)
                    return null;
                return gsd.Bucket;
            }
        }

        public string folder
        {
            get
            {
                if (gsd == null)
                    return null;
                return gsd.Folder;
            }
        }

        public string accesspoint
        {
            get
            {
                if (gsd == null)
                    return null;
                return gsd.AccessPoint;
            }
        }

        public string storageregion
        {
            get
            {
                if (gsd == null)
                    return null;
                return gsd.StorageRegion;
            }
        }

        public int port {
            get {
                if (gsd == null) return 0;

                if (gsd.AccessPoint == null) return 0;

                try {
                    Uri suri = new Uri(gsd.AccessPoint);
                    return suri.Port;
                }
                catch (Exception e) {
                    Trace.WriteLine(e.Message);
                    return 0;
                }
            }
        }

        public void Touch()
        {
            accesstime=DateTime.Now;
        }

        /// <summary>
        /// Days since the last Touch, or since construction if Touch was never called, e.g. 36 idle
        /// hours give 1.5; granttime plays no part.
        /// </summary>
        public double TokenDays
        {
            get
            {
                TimeSpan ts = DateTime.Now.Subtract(accesstime);
                return ts.TotalDays;
            }
        }


        public StorageInfo()
        {
            granttime = DateTime.Now;
            accesstime = DateTime.Now;
        }

        public StorageInfo(String _token, VelteZoDescriptor _gsd)
        {
            token = _token;
            gsd = _gsd;
            granttime = DateTime.Now;
            accesstime = DateTime.Now;
        }

        /// <summary>
        /// An empty or null access point becomes "default", so AccessPoint null with AccessKeyId
        /// "K1" gives "default-K1"; a null access key adds nothing after the dash.
        /// </summary>
        public String CacheKey()
        {
            String ap = null;
            if (string.IsNullOrEmpty(accesspoint))
                ap = "default";
            else
                ap = accesspoint;
            ap += "-";
            ap += accesskey;
            return ap;
        }

        /// <summary>
        /// Null parts format as empty text, e.g. access key "K1" and user name "u1" give
        /// "hp-K1:u1".
        /// </summary>
        public String HPCloudCacheKey()
        {
            return String.Format("hp-{0}:{1}", accesskey, username);
        }
    }//end
}
