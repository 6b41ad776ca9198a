/*
 * Defines data-contract records for a user account, an application, a service and an upload
 * response, and fills two of them from input that has already been parsed. SingleUser can be
 * loaded from a dictionary produced by a JSON parser through FromJson, or from an XML node through
 * FromXML. Both walk a fixed list of keys, assign each one that is present, and swallow any
 * conversion error so that one bad value does not stop the rest. Dates in both paths go through
 * ConvertToDate, which reads the "/Date(...)/" form as milliseconds after 1 January 1970.
 * UploadResult overrides FromJson from its base Result: it runs the base version first, then reads
 * its own keys and builds its NamedValue lists by calling NamedValue.FromJson on each element.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace user
{
    // Use data contract serialization to serialize the data class below.
    [DataContractAttribute(Namespace = "")]
    public class SingleUser
    {
        /// <summary>
        /// The initializers below set what a new instance carries, and a property keeps that value
        /// whenever FromJson or FromXML finds no usable input for it. Fields without an initializer
        /// start as null, false, Guid.Empty or DateTime.MinValue.
        /// </summary>
        private string _firstname;
        private string _lastname;
        private string _email;
        private string _trialendtime = "";
        private DateTime _lastvisit;
        private DateTime _created;
        private string _assignserver;
        private Guid _userguid;
        private bool _isadmin;
        private bool _isguest;
        private bool _isactivated;
        private bool _isdeleted;
        private Guid _domainid;
        private bool _isrootadmin;
        /// <summary>
        /// Evaluated left to right: 1 * 1024 * 1024 gives 1,048,576 as an int, then * 1024L
        /// promotes the product to long, giving 1,073,741,824. This default stays until a loader
        /// gets a value of the exact type it expects for Quota.
        /// </summary>
        private long _quota = 1 * 1024 * 1024 * 1024L;
        /// <summary>
        /// Default for QuotaUsed. Like Quota, it is replaced only when a loader reads a value that
        /// converts without error.
        /// </summary>
        private long _used = 286000000L;
        private bool _IsADUser = false;
        private string _ProductType = "GCLOUD";
        private bool _HasStorage = true;
        private bool _SnapshotBackup = true;
        private bool _MountCloudStorage = true;
        private string _Read = "";
        private string _Write = "";
        private bool _EnforceQuotaOnClient = true;
        private string _Edition = "";
        private string _Delete = "";
        private string _List = "";
        private string _MemberOf = "";
        private string _Desc = "";
        private string _Sid = "";
        private bool _ispersonalaccount = false;
        private bool _clientsidecachedisabled = false;
        /// <summary>
        /// The default is a fixed GUID-shaped string, but UserType is stored as plain text, so
        /// neither loader checks that an incoming value has that shape.
        /// </summary>
        private string _UserType = "9379F3BF-16C4-4B24-8FF7-5164142F0A47";
        private bool _isbizaccount = false;

        private string _InstanceId = "";
        private bool _ForceVersioned = false;
        private bool _ForceOffline = false;
        private string _EncId = "";

        /// <summary>
        /// The First name
        /// </summary>
        [DataMemberAttribute(Order = 0)]
        public string FirstName
        {
            get { return _firstname; }
            set { _firstname = value; }
        }

        [DataMemberAttribute(Order = 1)]
        public string LastName
        {
            get { return _lastname; }
            set { _lastname = value; }
        }

        [DataMemberAttribute(Order = 2)]
        public string Email
        {
            get { return _email; }
            set { _email = value; }
        }

        [DataMemberAttribute(Order = 3)]
        public DateTime LastVisit
        {
            get { return _lastvisit; }
            set { _lastvisit = value; }
        }

        [DataMemberAttribute(Order = 4)]
        public DateTime Created
        {
            get { return _created; }
            set { _created = value; }
        }

        [DataMemberAttribute(Order = 5)]
        public string AssignedServer
        {
            get { return _assignserver; }
            set { _assignserver = value; }
        }

        [DataMemberAttribute(Order = 6)]
        public Guid UserGuid
        {
            get { return _userguid; }
            set { _userguid = value; }
        }

        [DataMemberAttribute(Order = 7)]
        public bool IsAdmin
        {
            get { return _isadmin; }
            set { _isadmin = value; }
        }
        /// <summary>
        /// IsAdmin and IsGuest share Order 7. DataContractSerializer writes members with equal
        /// Order alphabetically, so IsAdmin comes before IsGuest. The same rule sets the order of
        /// every other shared Order value in these classes.
        /// </summary>
        [DataMemberAttribute(Order = 7)]
        public bool IsGuest
        {
            get { return _isguest; }
            set { _isguest = value; }
        }
        /// <summary>
        /// TrialEndTime shares Order 9 with IsDeleted, so it is written after IsActivated (Order 8)
        /// and after IsDeleted, even though it is declared before both. Both loaders store it as
        /// raw text and do not pass it through ConvertToDate.
        /// </summary>
        [DataMemberAttribute(Order = 9)]
        public string TrialEndTime
        {
            get { return _trialendtime; }
            set { _trialendtime = value; }
        }
        [DataMemberAttribute(Order = 8)]
        public bool IsActivated
        {
            get { return _isactivated; }
            set { _isactivated = value; }
        }
        [DataMemberAttribute(Order = 9)]
        public bool IsDeleted
        {
            get { return _isdeleted; }
            set { _isdeleted = value; }
        }

        [DataMemberAttribute(Order = 10)]
        public Guid DomainId
        {
            get { return _domainid; }
            set { _domainid = value; }
        }

        [DataMemberAttribute(Order = 11)]
        public bool IsRootAdmin
        {
            get { return _isrootadmin; }
            set { _isrootadmin = value; }
        }

        [DataMemberAttribute(Order = 12)]
        public long Quota
        {
            get { return _quota; }
            set { _quota = value; }
        }

        [DataMemberAttribute(Order = 13)]
        public long QuotaUsed
        {
            get { return _used; }
            set { _used = value; }
        }

        [DataMemberAttribute(Order = 14)]
        public string ProductType
        {
            get { return _ProductType; }
            set { _ProductType = value; }
        }
        [DataMemberAttribute(Order = 15)]
        public bool HasStorage
        {
            get { return _HasStorage; }
            set { _HasStorage = value; }
        }
        [DataMemberAttribute(Order = 16)]
        public bool SnapshotBackup
        {
            get { return _SnapshotBackup; }
            set { _SnapshotBackup = value; }
        }
        [DataMemberAttribute(Order = 17)]
        public bool MountCloudStorage
        {
            get { return _MountCloudStorage; }
            set { _MountCloudStorage = value; }
        }
        [DataMemberAttribute(Order = 18)]
        public string ReadRight
        {
            get { return _Read; }
            set { _Read = value; }
        }
        /// <summary>
        /// ReadRight and WriteRight share Order 18, so ReadRight is written first. None of the four
        /// rights strings is read by FromJson or FromXML.
        /// </summary>
        [DataMemberAttribute(Order = 18)]
        public string WriteRight
        {
            get { return _Write; }
            set { _Write = value; }
        }
        [DataMemberAttribute(Order = 19)]
        public bool EnforceQuotaOnClient
        {
            get { return _EnforceQuotaOnClient; }
            set { _EnforceQuotaOnClient = value; }
        }
        [DataMemberAttribute(Order = 20)]
        public string Edition
        {
            get { return _Edition; }
            set { _Edition = value; }
        }
        [DataMemberAttribute(Order = 21)]
        public string DeleteRight
        {
            get { return _Delete; }
            set { _Delete = value; }
        }
        [DataMemberAttribute(Order = 22)]
        public string ListRight
        {
            get { return _List; }
            set { _List = value; }
        }
        [DataMemberAttribute(Order = 23)]
        public string MemberOf
        {
            get { return _MemberOf; }
            set { _MemberOf = value; }
        }
        [DataMemberAttribute(Order = 24)]
        public string Description
        {
            get { return _Desc; }
            set { _Desc = value; }
        }
        [DataMemberAttribute(Order = 25)]
        public string Sid
        {
            get { return _Sid; }
            set { _Sid = value; }
        }
        [DataMemberAttribute(Order = 26)]
        public bool IsADUser
        {
            get { return _IsADUser; }
            set { _IsADUser = value; }
        }
        /// <summary>
        /// IsADUser and UserType share Order 26; alphabetical order puts IsADUser first.
        /// </summary>
        [DataMemberAttribute(Order = 26)]
        public string UserType
        {
            get { return _UserType; }
            set { _UserType = value; }
        }

        [DataMemberAttribute(Order = 27)]
        public bool IsPersonalAccount
        {
            get { return _ispersonalaccount; }
            set { _ispersonalaccount = value; }
        }

        /// <summary>
        /// Three members share Order 27. They are written as DisableClientSideCache, IsBizAccount,
        /// IsPersonalAccount, because "IsB" sorts before "IsP".
        /// </summary>
        [DataMemberAttribute(Order = 27)]
        public bool DisableClientSideCache
        {
            get { return _clientsidecachedisabled; }
            set { _clientsidecachedisabled = value; }
        }

        [DataMemberAttribute(Order = 27)]
        public bool IsBizAccount
        {
            get { return _isbizaccount; }
            set { _isbizaccount = value; }
        }

        [DataMemberAttribute(Order = 28)]
        public string InstanceId
        {
            get { return _InstanceId; }
            set { _InstanceId = value; }
        }

        [DataMemberAttribute(Order = 29)]
        public bool ForceVersioned
        {
            get { return _ForceVersioned; }
            set { _ForceVersioned = value; }
        }
        [DataMemberAttribute(Order = 30)]
        public bool ForceOffline
        {
            get { return _ForceOffline; }
            set { _ForceOffline = value; }
        }

        [DataMemberAttribute(Order = 31)]
        public string EncId
        {
            get { return _EncId; }
            set { _EncId = value; }
        }

        private static DateTime InvalidTime = new DateTime(2000, 1, 1);

        /// <summary>
        /// TeamFolderOwner has the highest Order, 32, so it is written last. Neither loader reads
        /// it.
        /// </summary>
        private bool _TeamFolderOwner = false;
        [DataMemberAttribute(Order = 32)]
        public bool TeamFolderOwner
        {
            get { return _TeamFolderOwner; }
            set { _TeamFolderOwner = value; }
        }

        /// <summary>
        /// Turns text such as "/Date(1500000000000+0800)/" into a DateTime by stripping the
        /// wrapper, cutting everything from the sign onward, and adding the remaining milliseconds
        /// to 1 January 1970. FromJson and FromXML both use it for LastVisit and Created. It never
        /// throws: every failure becomes DateTime.MinValue or the 1970 epoch, as traced below.
        /// </summary>
        public static DateTime ConvertToDate(string date)
        {
            // DateTime.MinValue (1 January 0001) is returned for null or empty input and for any
            // exception caught below.
            DateTime d = new DateTime();
            try
            {
                if (!String.IsNullOrEmpty(date))
                {
                    // Removes both ends of the wrapper, so "/Date(1500000000000+0800)/" becomes
                    // "1500000000000+0800". Text without the wrapper passes through unchanged.
                    date = date.Replace("/Date(", string.Empty).Replace(")/", string.Empty);
                    // A '+' is searched for first, and '-' only if there is none. The offset after
                    // the sign is dropped rather than applied, so "+0800" and "-0500" give the
                    // same result for the same millisecond count.
                    int indexOfTime = date.IndexOf("+");
                    if (indexOfTime < 0)
                        indexOfTime = date.IndexOf("-");
                    long milSeconds = 0;
                    if (indexOfTime >= 0)
                        date = date.Remove(indexOfTime);
                    // The bool that TryParse returns is ignored. Non-numeric text or digits too
                    // large for a long leave milSeconds at 0, so the result is 1 January 1970, not
                    // MinValue.
                    long.TryParse(date, out milSeconds);

                    // With en-GB the date is read day-first. Because the day and the month in
                    // "1970,1,1" are both 1, the reading order cannot change the parsed date.
                    System.Globalization.CultureInfo cul =
                        new System.Globalization.CultureInfo("en-GB");
                    // AddMilliseconds throws ArgumentOutOfRangeException when the sum passes the
                    // end of year 9999; the catch turns that into MinValue. The result has
                    // DateTimeKind.Unspecified.
                    d = DateTime.Parse("1970,1,1", cul)
                                   .AddMilliseconds(Convert.ToDouble(milSeconds));
                }
            }
            catch
            {
                d = new DateTime();

            }
            return d;
        }

        /// <summary>
        /// Expects the value types a JSON parser produces: strings, boxed bool, boxed Int64, and
        /// dates and GUIDs as strings. Each key is checked with ContainsKey and assigned inside its
        /// own try, so a missing or mistyped value leaves that property as it was and the next key
        /// is still read. Only the keys tested here are loaded; ProductType, Edition, the rights
        /// strings, Sid, InstanceId, EncId and the rest keep their current values.
        /// </summary>
        public virtual void FromJson(Dictionary<string, object> JsonObj)
        {
            string addr = "FirstName";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    // A cast to string stores null when the entry is null. Any non-string value
                    // throws InvalidCastException, which is swallowed, and FirstName is left
                    // unchanged.
                    FirstName = (string)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "LastName";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    LastName = (string)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "Email";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    Email = (string)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "LastVisit";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    // The date has to arrive as a string. A value that is already a DateTime or a
                    // number fails the cast, and LastVisit keeps its previous value.
                    string obj = (string)JsonObj[addr];
                    LastVisit = ConvertToDate(obj);
                }
                catch (Exception)
                {

                }
            }
            addr = "Created";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    string obj = (string)JsonObj[addr];
                    Created = ConvertToDate(obj);
                }
                catch (Exception)
                {

                }
            }
            addr = "AssignedServer";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    AssignedServer = (string)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "UserGuid";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    // new Guid throws on null or on malformed text. Both exceptions are swallowed,
                    // so UserGuid keeps its previous value, by default Guid.Empty.
                    UserGuid = new Guid((string)JsonObj[addr]);
                }
                catch (Exception)
                {

                }
            }
            addr = "IsAdmin";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    // Unboxing to bool needs the stored object to be exactly a bool. A null or a
                    // string such as "true" throws, and IsAdmin is left unchanged.
                    IsAdmin = (bool)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }

            addr = "IsGuest";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    IsGuest = (bool)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "TrialEndTime";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    TrialEndTime = (string)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "IsActivated";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    IsActivated = (bool)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "IsDeleted";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    IsDeleted = (bool)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "DomainId";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    DomainId = new Guid((string)JsonObj[addr]);
                }
                catch (Exception)
                {

                }
            }
            addr = "IsRootAdmin";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    IsRootAdmin = (bool)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "Quota";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    // Unboxing needs exactly an Int64. A boxed int, double or decimal throws, even
                    // when its numeric value would fit, so Quota keeps its default of
                    // 1,073,741,824.
                    Quota = (Int64)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "QuotaUsed";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    // The same exact-type rule as Quota applies, so QuotaUsed changes only when
                    // the entry is a boxed Int64.
                    QuotaUsed = (Int64)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "EnforceQuotaOnClient";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    EnforceQuotaOnClient = (bool)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "IsADUser";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    IsADUser = (bool)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "UserType";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    UserType = (string)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "DisableClientSideCache";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    DisableClientSideCache = (bool)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "ForceVersioned";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    ForceVersioned = (bool)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }

            addr = "ForceOffline";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    ForceOffline = (bool)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }

        }

        /// <summary>
        /// Reads the same properties as FromJson, but from element text. Booleans, numbers and
        /// GUIDs are parsed from strings here rather than unboxed. An XPath that starts with // is
        /// evaluated from the root of the document that owns node, so the first matching element
        /// anywhere in that document is used, whatever node is passed in.
        /// </summary>
        public virtual void FromXML(System.Xml.XmlNode node)
        {
            string addr = "//FirstName";
            // SelectNodes runs twice for each key, once for the count and once to fetch item 0.
            // Only the first match in document order is used.
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    // InnerText joins the text of all descendants, and an empty element yields "",
                    // which is then stored as is.
                    FirstName = node.SelectNodes(addr).Item(0).InnerText;
                }
                catch (Exception)
                {

                }
            }
            addr = "//LastName";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    LastName = node.SelectNodes(addr).Item(0).InnerText;
                }
                catch (Exception)
                {

                }
            }
            addr = "//Email";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    Email = node.SelectNodes(addr).Item(0).InnerText;
                }
                catch (Exception)
                {

                }
            }
            addr = "//LastVisit";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    string obj = node.SelectNodes(addr).Item(0).InnerText;
                    // The element text goes through ConvertToDate, so it must use the
                    // "/Date(...)/" or bare-millisecond form. A text such as "2020-01-01" has its
                    // '-' cut at index 4, leaving "2020", which is read as 2020 milliseconds after
                    // the 1970 epoch.
                    LastVisit = ConvertToDate(obj);
                }
                catch (Exception)
                {

                }
            }
            addr = "//Created";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    string obj = node.SelectNodes(addr).Item(0).InnerText;
                    Created = ConvertToDate(obj);
                }
                catch (Exception)
                {

                }
            }
            addr = "//AssignedServer";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    AssignedServer = node.SelectNodes(addr).Item(0).InnerText;
                }
                catch (Exception)
                {

                }
            }
            addr = "//UserGuid";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    // The Guid constructor accepts the usual hyphenated, braced or 32-digit forms.
                    // Anything else throws FormatException, which is swallowed.
                    UserGuid = new Guid(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
            addr = "//IsAdmin";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    // bool.Parse accepts "True" or "false" in any case and with surrounding
                    // whitespace. Text such as "1" or "yes" throws, and the property keeps its
                    // previous value.
                    IsAdmin = bool.Parse(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }

            addr = "//IsGuest";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    IsGuest = bool.Parse(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
            addr = "//TrialEndTime";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    TrialEndTime = node.SelectNodes(addr).Item(0).InnerText;
                }
                catch (Exception)
                {

                }
            }
            addr = "//IsActivated";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    IsActivated = bool.Parse(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
            addr = "//IsDeleted";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    IsDeleted = bool.Parse(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
            addr = "//DomainId";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    DomainId = new Guid(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
            addr = "//IsRootAdmin";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    IsRootAdmin = bool.Parse(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
            // An XPath name test matches the whole element name, so "//Quota" does not pick up a
            // QuotaUsed element.
            addr = "//Quota";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    // Int64.Parse uses the current culture and accepts only integral text. A
                    // decimal value or one beyond the long range throws and is swallowed.
                    Quota = Int64.Parse(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
            addr = "//QuotaUsed";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    QuotaUsed = Int64.Parse(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
            addr = "//EnforceQuotaOnClient";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    EnforceQuotaOnClient = bool.Parse(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
            addr = "//IsADUser";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    IsADUser = bool.Parse(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
            addr = "//UserType";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    UserType = node.SelectNodes(addr).Item(0).InnerText;
                }
                catch (Exception)
                {

                }
            }
            addr = "//DisableClientSideCache";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    DisableClientSideCache = bool.Parse(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
            addr = "//ForceVersioned";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    ForceVersioned = bool.Parse(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }

            addr = "//ForceOffline";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    ForceOffline = bool.Parse(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
        }
    }

    /// <summary>
    /// A plain value record with no loader. Its strings stay null and Uid stays Guid.Empty until a
    /// caller or the serializer sets them.
    /// </summary>
    [DataContractAttribute(Namespace = "")]
    public class AppNode
    {
        private string name;
        private Guid uid;
        private string iconUrl;
        private string actionUrl;
        private string help;
        private string desc;
        private string signupUrl;

        [DataMemberAttribute(Order = 0)]
        public string Name { get { return this.name; } set { this.name = value; } }
        [DataMemberAttribute(Order = 1)]
        public Guid Uid { get { return this.uid; } set { this.uid = value; } }
        [DataMemberAttribute(Order = 2)]
        public string IconUrl { get { return this.iconUrl; } set { this.iconUrl = value; } }
        [DataMemberAttribute(Order = 3)]
        public string ActionUrl { get { return this.actionUrl; } set { this.actionUrl = value; } }
        [DataMemberAttribute(Order = 4)]
        public string SignupUrl { get { return this.signupUrl; } set { this.signupUrl = value; } }
        [DataMemberAttribute(Order = 5)]
        public string Help { get { return this.help; } set { this.help = value; } }
        [DataMemberAttribute(Order = 6)]
        public string Description { get { return this.desc; } set { this.desc = value; } }
    }

    /// <summary>
    /// A plain value record with no loader, serialized with its three members in Order 0 to 2.
    /// </summary>
    [DataContractAttribute(Namespace = "")]
    public class ServiceNode
    {
        private string name;
        private Guid uid;
        private string serviceUrl;

        [DataMemberAttribute(Order = 0)]
        public string Name { get { return this.name; } set { this.name = value; } }
        [DataMemberAttribute(Order = 1)]
        public Guid Uid { get { return this.uid; } set { this.uid = value; } }
        [DataMemberAttribute(Order = 2)]
        public string ServiceUrl { get { return this.serviceUrl; } set { this.serviceUrl = value; } }
    }

    /// <summary>
    /// DataContractSerializer writes the base Result's data members before this class's members,
    /// whatever Order numbers they carry. The Order values here, starting at 10, only set the order
    /// among this class's own members.
    /// </summary>
    [DataContractAttribute(Namespace = "")]
    public class UploadResult : Result
    {
        private string status;
        private string nextstep;
        private bool _homedir;
        private List<NamedValue> para;
        private List<NamedValue> meta;
        private List<NamedValue> signedmeta;
        private string url;
        private string method;
        private string _filename;
        private string _formpostfilefield;
        private string _VerStr = "";
        private bool _needsReport = false;
        private bool _needsReportFullSize = false;
        private bool _ReportSizeChange = false;
        /// <summary>
        /// Reserved and DAREPwd are serialized but not read by FromJson, so they keep their initial
        /// 0 and "" unless a caller sets them.
        /// </summary>
        private long _Reserved = 0;

        private List<NamedValue> postmeta;
        private string _DAREPwd = "";

        [DataMemberAttribute(Order = 10)]
        public string Status { get { return this.status; } set { this.status = value; } }
        [DataMemberAttribute(Order = 11)]
        public string NextStep { get { return this.nextstep; } set { this.nextstep = value; } }
        [DataMemberAttribute(Order = 12)]
        public List<NamedValue> Para { get { return para; } set { para = value; } }
        [DataMemberAttribute(Order = 13)]
        public bool IsHomeDirectory { get { return _homedir; } set { _homedir = value; } }
        [DataMemberAttribute(Order = 14)]
        public List<NamedValue> Meta { get { return meta; } set { meta = value; } }
        [DataMemberAttribute(Order = 15)]
        public string Url { get { return this.url; } set { this.url = value; } }
        [DataMemberAttribute(Order = 16)]
        public string Method { get { return this.method; } set { this.method = value; } }
        [DataMemberAttribute(Order = 17)]
        public List<NamedValue> SignedMeta { get { return signedmeta; } set { signedmeta = value; } }
        [DataMemberAttribute(Order = 18)]
        public string FormPostFileName { get { return this._filename; } set { this._filename = value; } }
        [DataMemberAttribute(Order = 19)]
        public string FormPostFileField { get { return this._formpostfilefield; } set { this._formpostfilefield = value; } }
        [DataMemberAttribute(Order = 20)]
        public bool NeedsReport { get { return this._needsReport; } set { this._needsReport = value; } }
        [DataMemberAttribute(Order = 20)]
        public bool NeedsReportFullSize { get { return this._needsReportFullSize; } set { this._needsReportFullSize = value; } }
        [DataMemberAttribute(Order = 21)]
        public bool ReportSizeChange { get { return this._ReportSizeChange; } set { this._ReportSizeChange = value; } }
        [DataMemberAttribute(Order = 22)]
        public long Reserved { get { return this._Reserved; } set { this._Reserved = value; } }
        [DataMemberAttribute(Order = 23)]
        public string UploadVerStr { get { return this._VerStr; } set { this._VerStr = value; } }
        [DataMemberAttribute(Order = 24)]
        public List<NamedValue> PostMeta { get { return postmeta; } set { postmeta = value; } }
        [DataMemberAttribute(Order = 25)]
        public string DAREPwd { get { return this._DAREPwd; } set { this._DAREPwd = value; } }

        /// <summary>
        /// Only Para starts as an empty list. Meta, SignedMeta and PostMeta stay null until
        /// FromJson finds their keys or a caller assigns them, so code that reads them must allow
        /// for null.
        /// </summary>
        public UploadResult()
        {
            this.para = new List<NamedValue>();
        }

        /// <summary>
        /// Reads the scalar keys the same guarded way SingleUser does, each one in its own try. The
        /// four list keys have no try, so a bad list value stops the method partway through.
        /// </summary>
        public override void FromJson(Dictionary<string, object> JsonObj)
        {
            // The base runs before any key here, so if it reads one of the same keys, the value
            // assigned in this method is the one that remains.
            base.FromJson(JsonObj);
            string addr = "Status";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    Status = (string)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "NextStep";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    NextStep = (string)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            
            addr = "Url";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    Url = (string)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            // This block has no try. A value that is not a List<object>, or an element that is not
            // a Dictionary<string, object>, throws out of FromJson, and the keys after this one
            // are not read. A null value passes the cast, but Para is already replaced with an
            // empty list when foreach throws NullReferenceException.
            addr = "Para";
            if (JsonObj.ContainsKey(addr))
            {
                List<object> objs = (List<object>)JsonObj[addr];
                // The list from the constructor is replaced even when the JSON array is empty.
                // Elements are added in array order, each one filled by NamedValue.FromJson.
                Para = new List<NamedValue>();
                foreach(object obj in objs)
                {
                    NamedValue nv = new NamedValue();
                    nv.FromJson((Dictionary<string, object>)obj);
                    this.Para.Add(nv);
                }
            }
            
            // Built the same way as Para. A malformed Meta value throws out of FromJson after
            // Status, NextStep, Url, Para and any keys the base read have already been assigned.
            addr = "Meta";
            if (JsonObj.ContainsKey(addr))
            {
                List<object> objs = (List<object>)JsonObj[addr];
                Meta = new List<NamedValue>();
                foreach (object obj in objs)
                {
                    NamedValue nv = new NamedValue();
                    nv.FromJson((Dictionary<string, object>)obj);
                    this.Meta.Add(nv);
                }
            }
            // IsHomeDirectory is read only after Para and Meta, so a failure in either list leaves
            // it unchanged.
            addr = "IsHomeDirectory";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    this.IsHomeDirectory = (bool)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "Method";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    this.Method = (string)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            // Built the same way as Para. A failure here leaves FormPostFileName and every key
            // after it unread.
            addr = "SignedMeta";
            if (JsonObj.ContainsKey(addr))
            {
                List<object> objs = (List<object>)JsonObj[addr];
                SignedMeta = new List<NamedValue>();
                foreach (object obj in objs)
                {
                    NamedValue nv = new NamedValue();
                    nv.FromJson((Dictionary<string, object>)obj);
                    this.SignedMeta.Add(nv);
                }
            }
            addr = "FormPostFileName";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    FormPostFileName = (string)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "FormPostFileField";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    FormPostFileField = (string)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            // NeedsReport and NeedsReportFullSize share Order 20 for serialization, but they are
            // read from separate keys, each one unboxed as an exact bool.
            addr = "NeedsReport";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    NeedsReport = (bool)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }

            addr = "NeedsReportFullSize";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    NeedsReportFullSize = (bool)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "ReportSizeChange";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    ReportSizeChange = (bool)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            // The text is stored as received. A null entry replaces the default "" with null.
            addr = "UploadVerStr";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    UploadVerStr = (string)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }

            // The last key read, so a failure while building this list leaves every earlier key
            // already assigned. The list is rebuilt from scratch, so entries from a previous call
            // or set by a caller are discarded.
            addr = "PostMeta";
            if (JsonObj.ContainsKey(addr))
            {
                List<object> objs = (List<object>)JsonObj[addr];
                PostMeta = new List<NamedValue>();
                foreach (object obj in objs)
                {
                    NamedValue nv = new NamedValue();
                    nv.FromJson((Dictionary<string, object>)obj);
                    this.PostMeta.Add(nv);
                }
            }


        }
    }

}
