/*
 * Base HTTP client for XML services. Callers set WcfEndPoint, which builds the user, app and quota
 * service URLs, then fill whichever header properties a call needs and call HttpGet, HttpPost,
 * HttpPostString or HttpAsyncPost. Each of these creates a WebRequest, marks it as UTF-8
 * application/xml and runs AddHeaders, which copies every set header property onto the request.
 * Header values are therefore instance state that goes with every later request until it is reset.
 * Typed calls pass the response to GetObjectFromResponse, which scans the XML for the element the
 * caller names and deserializes it with DataContractSerializer. WebExceptions come back as values
 * rather than exceptions: a message string, null, or a Result with Success false, depending on the
 * method.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Data;
using System.Xml;
using System.Runtime.Serialization;
using System.Web;

using System.Diagnostics;


namespace VelteZo
{
    /// <summary>
    /// No connection is held open between calls. Each Http method creates a fresh WebRequest, so
    /// only the endpoint and header properties persist from one call to the next.
    /// </summary>
    public class WcfClientLibBase
    {
        /// <summary>
        /// This XML namespace is passed to DataContractSerializer as the root namespace, so the
        /// response element named by ObjectTag must be in this namespace to deserialize.
        /// </summary>
        public const string defaultns = "http://tempuri.org/";
        private string _user_endpoint = null;

        private string app_endpoint = null;
        /// <summary>
        /// This is only an initial base address. UserEndPoint, AppEndpoint and QuotaEndPoint stay
        /// null until WcfEndPoint is assigned, because only that setter builds them.
        /// </summary>
        private string _serv_app_path = "http://localhost:8080/rest/";

        /// <summary>
        /// It can be set directly, but the next non-null WcfEndPoint assignment overwrites it.
        /// </summary>
        public string UserEndPoint
        {
            get
            {
                return _user_endpoint;
            }
            set
            {
                _user_endpoint = value;
            }
        }

        /// <summary>
        /// It can be set directly, but the next non-null WcfEndPoint assignment overwrites it.
        /// </summary>
        public string AppEndpoint
        {
            get
            {
                return app_endpoint;
            }
            set
            {
                app_endpoint = value;
            }
        }

        /// <summary>
        /// Request URLs such as those built in QuotaLib are formed by appending a relative path, so
        /// this value is expected to end with a slash. The WcfEndPoint setter always ends it with
        /// one.
        /// </summary>
        public string QuotaEndPoint
        {
            get;
            set;
        }

        public string WcfEndPoint
        {
            set
            {
                _serv_app_path = value;
                // Assigning null stores null but leaves the three previously built URLs in place.
                if (_serv_app_path != null)
                {
                    if (_serv_app_path.EndsWith("/"))
                    {
                        UserEndPoint = _serv_app_path + "usermgmt.svc/";
                        AppEndpoint = _serv_app_path + "appmgmt.svc/";
                        QuotaEndPoint = _serv_app_path + "quota.svc/";

                    }
                    else
                    {
                        UserEndPoint = _serv_app_path + "/usermgmt.svc/";
                        AppEndpoint = _serv_app_path + "/appmgmt.svc/";
                        QuotaEndPoint = _serv_app_path + "/quota.svc/";
                    }
                }
            }

        }
        #region Headers
        private string _x_glad_newname = null;
        /// <summary>
        /// The value is stored URL-encoded, so the getter returns the encoded form and AddHeaders
        /// sends it as is. For example, setting "a b.txt" reads back as "a+b.txt". Null stays null
        /// and means no header is sent.
        /// </summary>
        public string x_glad_newname
        {
            get
            {
                return _x_glad_newname;
            }
            set
            {
                //x-glad-newname
                if (value == null)
                    _x_glad_newname = value;
                else
                    _x_glad_newname = HttpUtility.UrlEncode(value);
            }
        }
        //This is for copy only
        private string _x_glad_copyonly = null;
        /// <summary>
        /// Encoded on set in the same way as x_glad_newname. Null means no x-glad-copyonly header.
        /// </summary>
        public string x_glad_copyonly
        {
            get
            {
                return _x_glad_copyonly;
            }
            set
            {
                //x-glad-copyonly
                if (value == null)
                    _x_glad_copyonly = value;
                else
                    _x_glad_copyonly = HttpUtility.UrlEncode(value);
            }
        }

        //x-glad-altpath
        private string _x_glad_altpath = null;
        /// <summary>
        /// Encoded on set in the same way as x_glad_newname. QuotaLib.GetFullPathByEtagSize assigns
        /// it before its GET.
        /// </summary>
        public string x_glad_altpath
        {
            get
            {
                return _x_glad_altpath;
            }
            set
            {
                if (value == null)
                    _x_glad_altpath = value;
                else
                    _x_glad_altpath = HttpUtility.UrlEncode(value);
            }
        }

        //x-glad-vendor
        private string _x_glad_vendor = null;
        /// <summary>
        /// Vendor, pvendor and zip are sent verbatim, without encoding, whenever they are not null.
        /// An empty string still produces an empty header.
        /// </summary>
        public string x_glad_vendor
        {
            get
            {
                return _x_glad_vendor;
            }
            set
            {
                _x_glad_vendor = value;
            }
        }
        //x-glad-pvendor
        private string _x_glad_pvendor = null;
        public string x_glad_pvendor
        {
            get
            {
                return _x_glad_pvendor;
            }
            set
            {
                _x_glad_pvendor = value;
            }
        }
        //x-glad-zip
        private string _x_glad_zip = null;
        public string x_glad_zip
        {
            get
            {
                return _x_glad_zip;
            }
            set
            {
                _x_glad_zip = value;
            }
        }

        private string _x_glad_origin = null;
        public string x_glad_origin
        {
            get
            {
                return _x_glad_origin;
            }
            set
            {
                _x_glad_origin = value;
            }
        }

        private string _x_glad_human = null;
        public string x_glad_human
        {
            get
            {
                return _x_glad_human;
            }
            set
            {
                _x_glad_human = value;
            }
        }

        /// <summary>
        /// Sent as x-glad-token whenever it is not null, so an empty string still produces an empty
        /// header.
        /// </summary>
        private string _token = null;
        public string x_glad_token
        {
            get
            {
                return _token;
            }
            set
            {
                _token = value;
            }
        }

        /// <summary>
        /// Kept as preformatted text; the class does no date parsing. An empty value sends no
        /// header.
        /// </summary>
        private string _starttime = null;
        public string x_glad_starttime
        {
            get
            {
                return _starttime;
            }
            set
            {
                _starttime = value;
            }
        }

        /// <summary>
        /// Sent under the shorter header name x-glad-systok.
        /// </summary>
        private string _sys_token = null;
        public string x_glad_sys_token
        {
            get
            {
                return _sys_token;
            }
            set
            {
                _sys_token = value;
            }
        }

        private string _sys_vercount = null;
        public string x_glad_vercount
        {
            get
            {
                return _sys_vercount;
            }
            set
            {
                _sys_vercount = value;
            }
        }

        /// <summary>
        /// Numbers travel as strings and are not range-checked. AddHeaders tests purgedays and
        /// vercount only for null, so an empty string is still sent.
        /// </summary>
        private string _sys_purgedays = null;
        public string x_glad_purgedays
        {
            get
            {
                return _sys_purgedays;
            }
            set
            {
                _sys_purgedays = value;
            }
        }

        private string _hostid = null;
        public string x_glad_hostid
        {
            get
            {
                return _hostid;
            }
            set
            {
                _hostid = value;
            }
        }

        private string _ahostid = null;
        public string x_glad_ahostid
        {
            get
            {
                return _ahostid;
            }
            set
            {
                _ahostid = value;
            }
        }

        private string _x_glad_requestip = null;
        public string x_glad_requestip
        {
            get
            {
                return _x_glad_requestip;
            }
            set
            {
                _x_glad_requestip = value;
            }
        }

        //x_glad_uploadcap
        private string _x_glad_uploadcap = null;
        public string x_glad_uploadcap
        {
            get
            {
                return _x_glad_uploadcap;
            }
            set
            {
                _x_glad_uploadcap = value;
            }
        }

        //x_glad_uploadpara
        private string _x_glad_uploadpara = null;
        public string x_glad_uploadpara
        {
            get
            {
                return _x_glad_uploadpara;
            }
            set
            {
                _x_glad_uploadpara = value;
            }
        }

        //x_glad_uploadversion
        private string _x_glad_uploadversion = null;
        public string x_glad_uploadversion
        {
            get
            {
                return _x_glad_uploadversion;
            }
            set
            {
                _x_glad_uploadversion = value;
            }
        }

        //x_glad_original_size
        private string _x_glad_original_size = null;
        /// <summary>
        /// The header name uses a hyphen: x-glad-original-size.
        /// </summary>
        public string x_glad_original_size
        {
            get
            {
                return _x_glad_original_size;
            }
            set
            {
                _x_glad_original_size = value;
            }
        }

        //x_glad_sid
        private string _x_glad_sid = null;
        public string x_glad_sid
        {
            get
            {
                return _x_glad_sid;
            }
            set
            {
                _x_glad_sid = value;
            }
        }

        //x_glad_ltoken
        private string _x_glad_ltoken = null;
        public string x_glad_ltoken
        {
            get
            {
                return _x_glad_ltoken;
            }
            set
            {
                _x_glad_ltoken = value;
            }
        }

        private string _x_glad_domainid = null;
        /// <summary>
        /// Identifiers are sent unchanged and only when non-empty, so clearing one with "" has the
        /// same effect as null.
        /// </summary>
        public string x_glad_domainid
        {
            get
            {
                return _x_glad_domainid;
            }
            set
            {
                _x_glad_domainid = value;
            }
        }

        private string _x_glad_userid = null;
        public string x_glad_userid
        {
            get
            {
                return _x_glad_userid;
            }
            set
            {
                _x_glad_userid = value;
            }
        }

        private string _x_glad_fip = null;
        /// <summary>
        /// Sent as the standard X-Forwarded-For header rather than as an x-glad header, and only
        /// when non-empty.
        /// </summary>
        public string x_glad_fip
        {
            get
            {
                return _x_glad_fip;
            }
            set
            {
                _x_glad_fip = value;
            }
        }
        //x-glad-storeconfig
        private static string StripCR(string s)
        {
            // Removes every CR and LF so the value fits in a single header line, and returns null
            // unchanged. For example, "<A>\r\n<B>" becomes "<A><B>".
            if (s == null) return s;

            s = s.Replace("\r", "");
            s = s.Replace("\n", "");

            return s;
        }

        private string _storageconfig = null;
        /// <summary>
        /// The value is stored with line breaks removed but otherwise unencoded. AddHeaders encodes
        /// only the text inside its first &lt;Name&gt; element, and only for the outgoing header.
        /// </summary>
        public string x_glad_storeconfig
        {
            get
            {
                return _storageconfig;
            }
            set
            {
                _storageconfig = StripCR(value);
            }
        }

        //x-glad-srctime
        public string x_glad_srctime
        {
            get;
            set;
        }

        //x-glad-etag
        public string x_glad_etag
        {
            get;
            set;
        }

        //x-glad-size
        public string x_glad_size
        {
            get;
            set;
        }
        //x-glad-filehash
        public string x_glad_filehash
        {
            get;
            set;
        }

        //x-glad-homeconfig
        private string _homeconfig = null;
        /// <summary>
        /// Line breaks are removed as for x_glad_storeconfig, but this value is sent with no
        /// further encoding.
        /// </summary>
        public string x_glad_homeconfig
        {
            get
            {
                return _homeconfig;
            }
            set
            {
                _homeconfig = StripCR(value);
            }
        }

        //x_glad_showdeleted
        private string _showdeleted = null;
        public string x_glad_showdeleted
        {
            get
            {
                return _showdeleted;
            }
            set
            {
                _showdeleted = value;
            }
        }//x_glad_showdeleted

        //x_glad_purge
        private string _purgedeleted = null;
        /// <summary>
        /// AddHeaders in this class does not send this value.
        /// </summary>
        public string x_glad_purge
        {
            get
            {
                return _purgedeleted;
            }
            set
            {
                _purgedeleted = value;
            }
        }


        private string _filelastmodified = null;
        /// <summary>
        /// Held as text and sent when not null. No conversion to an HTTP date happens here.
        /// </summary>
        public string x_glad_lastmodified
        {
            get
            {
                return _filelastmodified;
            }
            set
            {
                //x-glad-lastmodified
                _filelastmodified = value;
            }
        }

        private string _device = null;
        /// <summary>
        /// Read by FromDesktopClient. AddHeaders in this class does not send it.
        /// </summary>
        public string x_glad_device
        {
            get
            {
                return _device;
            }
            set
            {
                _device = value;
            }
        }

        /// <summary>
        /// True only when x_glad_device equals "CloudDesktopTE" exactly, with case counting. Null,
        /// empty or "clouddesktopte" all give false.
        /// </summary>
        public bool FromDesktopClient
        {
            get
            {
                if (string.IsNullOrEmpty(_device)) return false;

                if (string.Compare(_device, "CloudDesktopTE") == 0) return true;

                return false;
            }


        }

        private bool _InplaceVer = false;
        /// <summary>
        /// This is a bool rather than a string. AddHeaders sends the literal "true" when it is set
        /// and sends nothing when it is false, never "false".
        /// </summary>
        [DataMember(Order = 7)]
        public bool x_glad_inplacever
        {
            get
            {
                return _InplaceVer;
            }
            set
            {
                _InplaceVer = value;
            }
        }

        private string _useragent = null;
        public string x_glad_useragent
        {
            get
            {
                return _useragent;
            }
            set
            {
                _useragent = value;
            }
        }
        private string _contenttype = null;
        /// <summary>
        /// Sent as x-glad-contenttype when non-empty. The request's own Content-Type is always
        /// application/xml, set by the Http methods.
        /// </summary>
        public string IncomingContentType
        {
            get
            {
                return _contenttype;
            }
            set
            {
                _contenttype = value;
            }
        }
        //y-glad-sharetoken
        private string _sharetoken = null;
        public string y_glad_sharetoken
        {
            get
            {
                return _sharetoken;
            }
            set
            {
                _sharetoken = value;
            }
        }
        //y-glad-sharename
        private string _sharename = null;
        /// <summary>
        /// Encoded like x_glad_newname, except that the test is IsNullOrEmpty, so an empty string
        /// is stored as empty. Because AddHeaders tests only for null, an empty value is still sent
        /// as an empty header.
        /// </summary>
        public string y_glad_sharename
        {
            get
            {
                return _sharename;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                    _sharename = value;
                else
                    _sharename = HttpUtility.UrlEncode(value);
            }
        }

        //y-glad-email
        private string _shareemail = null;
        /// <summary>
        /// Encoded the same way as y_glad_sharename. For example, "a+b" reads back as "a%2bb",
        /// since UrlEncode escapes a plus sign.
        /// </summary>
        public string y_glad_email
        {
            get
            {
                return _shareemail;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                    _shareemail = value;
                else
                    _shareemail = HttpUtility.UrlEncode(value);
            }
        }

        //x-glad-dirfilter
        private string _dirfilter = null;
        /// <summary>
        /// The filters are sent verbatim, without the URL encoding used for names, whenever they
        /// are not null.
        /// </summary>
        public string x_glad_dirfilter
        {
            get
            {
                return _dirfilter;
            }
            set
            {
                _dirfilter = value;
            }
        }

        //x-glad-filter
        private string _filter = null;
        public string x_glad_filter
        {
            get
            {
                return _filter;
            }
            set
            {
                _filter = value;
            }
        }

        //x_glad_incomingdns
        private string _incomingDNS = null;
        public string x_glad_incomingdns
        {
            get
            {
                return _incomingDNS;
            }
            set
            {
                _incomingDNS = value;
            }
        }

        //x_glad_git
        private string _GITFileSysInfo = null;
        public string x_glad_git
        {
            get
            {
                return _GITFileSysInfo;
            }
            set
            {
                _GITFileSysInfo = value;
            }
        }

        //x_glad_snapshotid
        private string _snapshotid = null;
        public string x_glad_snapshotid
        {
            get
            {
                return _snapshotid;
            }
            set
            {
                _snapshotid = value;
            }
        }

        //x_glad_fromshare
        private string _fromshare = null;
        public string x_glad_fromshare
        {
            get
            {
                return _fromshare;
            }
            set
            {
                _fromshare = value;
            }
        }
        #endregion


        /// <summary>
        /// Reads only instance state, so the order in which properties were set does not matter.
        /// Properties up to x_glad_lastmodified are sent when not null, so an empty string gives an
        /// empty header. From x_glad_uploadcap on, only non-empty values are sent. The method is
        /// virtual, so a deriving class can replace or extend the set. Each Http method calls it
        /// before GetRequestStream, since headers can no longer be changed once the request stream
        /// is open.
        /// </summary>
        protected virtual void AddHeaders(WebRequest webRequest)
        {
            if (x_glad_token != null)
            {
                webRequest.Headers["x-glad-token"] = x_glad_token;
            }

            if (x_glad_storeconfig != null)
            {
                //We need to search for <Name>

                string storeconfig = x_glad_storeconfig;
                // Encodes only the text between the first <Name> and the first </Name>; the +6
                // skips the six characters of "<Name>". For example, "<S><Name>my dir</Name></S>"
                // gives i=3, j=15, the name "my dir" and the header "<S><Name>my+dir</Name></S>".
                // If either tag is missing, the value is sent unchanged.
                int i = x_glad_storeconfig.IndexOf("<Name>");

                if (i != -1)
                {
                    string first = x_glad_storeconfig.Substring(0, i + 6);

                    int j = x_glad_storeconfig.IndexOf("</Name>");

                    if (j != -1)
                    {
                        string last = x_glad_storeconfig.Substring(j);


                        string OrgNameTag = x_glad_storeconfig.Substring(i + 6, j - i - 6);

                        // Kept local, so the property keeps the unencoded name and each request encodes it once.
                        storeconfig = first + HttpUtility.UrlEncode(OrgNameTag, Encoding.UTF8) + last;
                    }




                }//i is ok



                webRequest.Headers["x-glad-storeconfig"] = storeconfig;
            }

            if (x_glad_homeconfig != null)
            {
                webRequest.Headers["x-glad-homeconfig"] = x_glad_homeconfig;
            }

            if (x_glad_sys_token != null)
            {
                webRequest.Headers["x-glad-systok"] = x_glad_sys_token;
            }

            if (x_glad_vendor != null)
            {
                webRequest.Headers["x-glad-vendor"] = x_glad_vendor;
            }
            if (x_glad_pvendor != null)
            {
                webRequest.Headers["x-glad-pvendor"] = x_glad_pvendor;
            }
            if (x_glad_zip != null)
            {
                webRequest.Headers["x-glad-zip"] = x_glad_zip;
            }

            if (x_glad_purgedays != null)
            {
                webRequest.Headers["x-glad-purgedays"] = x_glad_purgedays;
            }

            if (x_glad_vercount != null)
            {
                webRequest.Headers["x-glad-vercount"] = x_glad_vercount;
            }

            if (x_glad_altpath != null)
            {
                webRequest.Headers["x-glad-altpath"] = x_glad_altpath;
            }

            if (x_glad_newname != null)
            {
                webRequest.Headers["x-glad-newname"] = x_glad_newname;
            }

            if (x_glad_copyonly != null)
            {
                webRequest.Headers["x-glad-copyonly"] = x_glad_copyonly;
            }

            if (y_glad_sharename != null)
            {
                webRequest.Headers["y-glad-sharename"] = y_glad_sharename;
            }
            if (y_glad_email != null)
            {
                webRequest.Headers["y-glad-email"] = y_glad_email;
            }
            if (y_glad_sharetoken != null)
            {
                webRequest.Headers["y-glad-sharetoken"] = y_glad_sharetoken;
            }

            if (x_glad_snapshotid != null)
            {
                webRequest.Headers["x-glad-snapshotid"] = x_glad_snapshotid;
            }

            if (x_glad_fromshare != null)
            {
                webRequest.Headers["x-glad-fromshare"] = x_glad_fromshare;
            }

            if (x_glad_useragent != null)
            {
                webRequest.Headers["x-glad-useragent"] = x_glad_useragent;
            }

            if (x_glad_showdeleted != null)
            {
                webRequest.Headers["x-glad-showdeleted"] = x_glad_showdeleted;
            }

            if (x_glad_incomingdns != null)
            {
                webRequest.Headers["x-glad-incomingdns"] = x_glad_incomingdns;
            }

            if (x_glad_dirfilter != null)
            {
                webRequest.Headers["x-glad-dirfilter"] = x_glad_dirfilter;
            }

            if (x_glad_filter != null)
            {
                webRequest.Headers["x-glad-filter"] = x_glad_filter;
            }

            if (x_glad_git != null)
            {
                webRequest.Headers["x-glad-git"] = x_glad_git;
            }

            if (x_glad_lastmodified != null)
            {
                webRequest.Headers["x-glad-lastmodified"] = x_glad_lastmodified;
            }


            if (x_glad_inplacever)
            {
                webRequest.Headers["x-glad-inplacever"] = "true";
            }

            // From here on, a header is added only for a non-empty value.
            if (!string.IsNullOrEmpty(x_glad_uploadcap))
            {
                webRequest.Headers["x-glad-uploadcap"] = x_glad_uploadcap;
            }

            if (!string.IsNullOrEmpty(x_glad_origin))
            {
                webRequest.Headers["x-glad-origin"] = x_glad_origin;
            }

            //_x_glad_human

            if (!string.IsNullOrEmpty(_x_glad_human))
            {
                webRequest.Headers["x-glad-human"] = _x_glad_human;

            }

            if (!string.IsNullOrEmpty(x_glad_starttime))
            {
                webRequest.Headers["x-glad-starttime"] = x_glad_starttime;

            }

            if (!string.IsNullOrEmpty(x_glad_requestip))
            {
                webRequest.Headers["x-glad-requestip"] = x_glad_requestip;
            }

            if (!string.IsNullOrEmpty(x_glad_ahostid))
            {
                webRequest.Headers["x-glad-ahostid"] = x_glad_ahostid;
            }

            if (!string.IsNullOrEmpty(x_glad_hostid))
            {
                webRequest.Headers["x-glad-hostid"] = x_glad_hostid;
            }

            if (!string.IsNullOrEmpty(x_glad_uploadpara))
            {
                webRequest.Headers["x-glad-uploadpara"] = x_glad_uploadpara;
            }

            if (!string.IsNullOrEmpty(x_glad_uploadversion))
            {
                webRequest.Headers["x-glad-uploadversion"] = x_glad_uploadversion;
            }

            if (!string.IsNullOrEmpty(x_glad_etag))
            {
                webRequest.Headers["x-glad-etag"] = x_glad_etag;
            }

            if (!string.IsNullOrEmpty(x_glad_srctime))
            {
                webRequest.Headers["x-glad-srctime"] = x_glad_srctime;
            }

            if (!string.IsNullOrEmpty(x_glad_size))
            {
                webRequest.Headers["x-glad-size"] = x_glad_size;
            }

            if (!string.IsNullOrEmpty(x_glad_filehash))
            {
                webRequest.Headers["x-glad-filehash"] = x_glad_filehash;
            }

            if (!string.IsNullOrEmpty(x_glad_original_size))
            {
                webRequest.Headers["x-glad-original-size"] = x_glad_original_size;
            }

            if (!string.IsNullOrEmpty(x_glad_sid))
            {
                webRequest.Headers["x-glad-sid"] = x_glad_sid;
            }

            if (!string.IsNullOrEmpty(x_glad_domainid))
            {
                webRequest.Headers["x-glad-domainid"] = x_glad_domainid;
            }

            if (!string.IsNullOrEmpty(x_glad_userid))
            {
                webRequest.Headers["x-glad-userid"] = x_glad_userid;
            }


            if (!string.IsNullOrEmpty(x_glad_ltoken))
            {
                webRequest.Headers["x-glad-ltoken"] = x_glad_ltoken;
            }

            if (!string.IsNullOrEmpty(x_glad_fip))
            {
                webRequest.Headers["X-Forwarded-For"] = x_glad_fip;
            }

            if (!string.IsNullOrEmpty(IncomingContentType))
            {
                webRequest.Headers["x-glad-contenttype"] = IncomingContentType;
            }
        }

        /// <summary>
        /// Returns whatever GetObjectFromResponse gives: the deserialized ObjectType instance, null
        /// when there is no response stream or no ObjectTag element, or the WebException message as
        /// a string, for example for an HTTP error status. Callers tell these cases apart by type,
        /// as QuotaLib does with "as".
        /// </summary>
        public object HttpGet(string uri, Type ObjectType, string ObjectTag)
        {

            WebRequest webRequest = System.Net.WebRequest.Create(uri);

            webRequest.ContentType = "application/xml; charset=utf-8";

            webRequest.Method = "GET";

            AddHeaders(webRequest);

            return GetObjectFromResponse(ObjectType, ObjectTag, webRequest);
        }


        /// <summary>
        /// Writes the body, starts the response asynchronously and returns without waiting for it.
        /// Success true means only that the body was written and BeginGetResponse was called, not
        /// that the server accepted the request. A WebException while opening or writing the stream
        /// gives Success false with the message as Reason.
        /// </summary>
        public user.Result HttpAsyncPost(string uri, string body)
        {
            user.Result returnResult = new user.Result();

            var webRequest = (HttpWebRequest)WebRequest.Create(uri);

            webRequest.ContentType = "application/xml; charset=utf-8";

            webRequest.Method = "POST";

            AddHeaders(webRequest);

            var requestContent = Encoding.UTF8.GetBytes(body);

            Stream requestWriter = null;
            try
            {
                // ContentLength must be set before GetRequestStream. It is the UTF-8 byte count,
                // not the string length; for example, "é" is one character but two bytes.
                webRequest.ContentLength = requestContent.Length;
                using (requestWriter = webRequest.GetRequestStream())
                {
                    requestWriter.Write(requestContent, 0, requestContent.Length);
                    requestWriter.Flush();

                    // Started after Flush and inside the using block, so the body is complete
                    // before the response is requested. The stream is disposed when the block
                    // ends.
                    var ar = webRequest.BeginGetResponse(new AsyncCallback(RespCallback), webRequest);
                }

            }
            catch (WebException webEx)
            {
                System.Diagnostics.Trace.WriteLine("failed : " + webEx.Message);
                returnResult.Success = false;
                returnResult.Reason = webEx.Message;
                return returnResult;
            }
            finally
            {
                if (requestWriter != null)
                {
                    requestWriter.Close();
                }

            }

            returnResult.Success = true;

            return returnResult;

        }

        /// <summary>
        /// Completes the response started by HttpAsyncPost and disposes it without reading it; the
        /// request comes back through AsyncState. Only a WebException is caught, and it is only
        /// traced.
        /// </summary>
        private static void RespCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                // State of request is asynchronous.
                var req = (HttpWebRequest)asynchronousResult.AsyncState;
                using (var resp1 = req.EndGetResponse(asynchronousResult))
                {
                }
            }
            catch (WebException webEx)
            {
                Trace.WriteLine(webEx.Message);
            }
        }

        /// <summary>
        /// A synchronous POST that returns the same three kinds of result as HttpGet. It also
        /// returns the WebException message when the body cannot be written, in which case
        /// GetObjectFromResponse is never reached.
        /// </summary>
        public object HttpPost(string uri, string body, Type ObjectType, string ObjectTag, int timeOut = -1)
        {

            WebRequest webRequest = System.Net.WebRequest.Create(uri);

            // -1 keeps the WebRequest default timeout. Any other value is in milliseconds and
            // limits both GetRequestStream and GetResponse.
            if (timeOut != -1)
                webRequest.Timeout = timeOut;

            webRequest.ContentType = "application/xml; charset=utf-8";

            webRequest.Method = "POST";

            AddHeaders(webRequest);

            var requestContent = Encoding.UTF8.GetBytes(body);

            Stream requestWriter = null;
            try
            {
                webRequest.ContentLength = requestContent.Length;
                requestWriter = webRequest.GetRequestStream();
                requestWriter.Write(requestContent, 0, requestContent.Length);
                requestWriter.Flush();


            }
            catch (WebException webEx)
            {
                System.Diagnostics.Trace.WriteLine("[HttpPost]:" + uri + "," + webEx.Message);
                System.Diagnostics.Trace.WriteLine("failed : " + webEx.Message);
                // The message is returned as the object result, so callers must test the result's
                // type, not just check for null.
                return webEx.Message;
            }
            finally
            {
                if (requestWriter != null)
                {
                    requestWriter.Close();
                }

            }

            // The finally block above has already closed the request stream, which completes the
            // body before the response is read.
            return GetObjectFromResponse(ObjectType, ObjectTag, webRequest);

        }

        /// <summary>
        /// Reads nodes until it reaches a start element whose name equals ObjectTag, then
        /// deserializes from that element, using ObjectTag as the root name and defaultns as the
        /// namespace. Wrapper elements around the tag are skipped. Returns null when no such
        /// element exists. Only WebException is caught, so XML or serialization errors from a
        /// malformed body reach the caller.
        /// </summary>
        private static object GetObjectFromResponse(Type ObjectType, string ObjectTag, WebRequest webRequest)

        {
            WebResponse webResponse = null;
            try
            {
                // Disposing the response at the end of this using block also closes its stream,
                // which the XmlTextReader reads from.
                using (webResponse = webRequest.GetResponse())
                {
                    if (webResponse == null)
                    {
                        return null;
                    }

                    Stream responseReader = webResponse.GetResponseStream();
                    if (responseReader == null)
                    {
                        return null;
                    }

                    using (XmlTextReader responseXmlReader = new XmlTextReader(responseReader))
                    {
                        bool ready = false;
                        while (responseXmlReader.Read())
                        {
                            // Compares the element's qualified name, so an element with a
                            // namespace prefix does not match a bare tag.
                            if (responseXmlReader.IsStartElement(ObjectTag))
                            {
                                ready = true;
                                break;
                            }
                        }

                        if (!ready)
                        {
                            return null;
                        }
                        // A serializer is built for each call from the caller's type. The reader
                        // is positioned on the matched element, which ReadObject treats as the
                        // root.
                        DataContractSerializer serializer = new DataContractSerializer(ObjectType, ObjectTag, defaultns);
                        return serializer.ReadObject(responseXmlReader);
                    }
                }
            }
            catch (WebException webEx)
            {
                System.Diagnostics.Trace.WriteLine("[GetObjectFromResponse]:" + webEx.Message);
                System.Diagnostics.Trace.WriteLine("failed " + webEx.Message);
                return webEx.Message;
            }
        }


        /// <summary>
        /// Posts the body and returns the whole response as text, without looking for any element
        /// or deserializing. A WebException while writing or reading returns null, the same result
        /// as when there is no response stream.
        /// </summary>
        public string HttpPostString(string uri, string body)
        {

            WebRequest webRequest = System.Net.WebRequest.Create(uri);

            System.Diagnostics.Trace.WriteLine("xml body : " + body);

            webRequest.ContentType = "application/xml; charset=utf-8";

            webRequest.Method = "POST";

            AddHeaders(webRequest);

            var requestContent = Encoding.UTF8.GetBytes(body);


            Stream requestWriter = null;
            try
            {
                webRequest.ContentLength = requestContent.Length;
                requestWriter = webRequest.GetRequestStream();
                requestWriter.Write(requestContent, 0, requestContent.Length);
                requestWriter.Flush();


            }
            catch (WebException webEx)
            {
                System.Diagnostics.Trace.WriteLine("failed : " + webEx.Message);
                return null;
            }
            finally
            {
                if (requestWriter != null)
                {
                    requestWriter.Close();
                }

            }



            try
            {
                WebResponse webResponse = webRequest.GetResponse();
                if (webResponse == null)
                {
                    return null;
                }

                Stream responseReader = webResponse.GetResponseStream();
                if (responseReader == null)
                {
                    return null;
                }


                StreamReader streamReader = new StreamReader(responseReader);
                // StreamReader detects the encoding from a byte order mark and otherwise reads the
                // text as UTF-8.
                var k = streamReader.ReadToEnd();
                System.Diagnostics.Trace.WriteLine(k);


                return k;



            }
            catch (WebException webEx)
            {
                System.Diagnostics.Trace.WriteLine("failed " + webEx.Message);
                return null;
            }
        }


    }
}
