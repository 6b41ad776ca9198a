/*
 * Holds one account record: ids, owner name and email, activation and deletion flags, quota
 * figures, plan, storage provider and status strings, plus a few in-memory flags. The record can
 * be serialised with DataContractSerializer or filled from a parsed JSON dictionary through
 * FromJson. EnumTenantsResult builds its Tenants list by creating one GladTeam per array element
 * and calling FromJson on it. FromJson sets only the properties whose keys are present and
 * readable; every other property keeps its field initializer or earlier value.
 */
namespace user
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "")]
    public class GladTeam
    {
        /// <summary>
        /// The string fields start as empty strings, except FirstName, LastName and Email, which
        /// start null.
        /// </summary>
        private string m_ResellerId = "";
        /// <summary>
        /// Starts as Guid.Empty. It stays Empty when FromJson finds no key or cannot parse the
        /// value.
        /// </summary>
        [DataMember(Order = 0)]
        public Guid DomainId { get; set; }
        [DataMember(Order = 1)]
        public Guid AdminId { get; set; }
        [DataMember(Order = 2)]
        public string ResellerId
        {
            get
            {
                return m_ResellerId;
            }
            set
            {
                m_ResellerId = value;
            }
        }

		private string _firstname;
        [DataMember(Order = 3)]
        public string FirstName
        {
            get
            {
                return _firstname;
            }
            set
            {
                _firstname = value;
            }
        }

		private string _lastname;
        [DataMember(Order = 4)]
        public string LastName
        {
            get
            {
                return _lastname;
            }
            set
            {
                _lastname = value;
            }
        }

		private string _email;
        [DataMember(Order = 5)]
        public string Email
        {
            get
            {
                return _email;
            }
            set
            {
                _email = value;
            }
        }
		private bool _isactivated = false;
        [DataMember(Order = 6)]
        public bool IsActivated
        {
            get
            {
                return _isactivated;
            }
            set
            {
                _isactivated = value;
            }
        }

		private bool _isdeleted = false;
        [DataMember(Order = 7)]
        public bool IsDeleted
        {
            get
            {
                return _isdeleted;
            }
            set
            {
                _isdeleted = value;
            }
        }

		/// <summary>
		/// The product is evaluated in int: 1024 * 1024 * 1024 = 1,073,741,824. A larger constant
		/// such as 4 * 1024 * 1024 * 1024 fails to compile on overflow unless one operand is
		/// written as 1024L.
		/// </summary>
		private long _quota = 1024 * 1024 * 1024;
        [DataMember(Order = 8)]
        public long Quota
        {
            get
            {
                return _quota;
            }
            set
            {
                _quota = value;
            }
        }

		/// <summary>
		/// 200,000,000 + 86,000,000 gives a starting value of 286,000,000.
		/// </summary>
		private long _used = 200 * 1000 * 1000 + 86000000;
        [DataMember(Order = 9)]
        public long QuotaUsed
        {
            get
            {
                return _used;
            }
            set
            {
                _used = value;
            }
        }
		/// <summary>
		/// Plan figures are held as strings, starting at "0". FromJson copies them without parsing.
		/// </summary>
		private string _userplan = "0";
        [DataMember(Order = 10)]
        public string UserPlan
        { 
            get
            {
                return _userplan;
            }
            set
            {
                _userplan = value;
            }
        }
		private string _userplanused = "0";
        /// <summary>
        /// Shares Order 10 with UserPlan. DataContractSerializer breaks equal Order values
        /// alphabetically, so UserPlan is written first.
        /// </summary>
        [DataMember(Order = 10)]
        public string UserPlanUsed
        {
            get
            {
                return _userplanused;
            }
            set
            {
                _userplanused = value;
            }
        }

		private string m_PaypalProfileId = "";
        [DataMember(Order = 11)]
        public string PaypalProfileId
        {
            get
            {
                return m_PaypalProfileId;
            }
            set
            {
                m_PaypalProfileId = value;
            }
        }

		/// <summary>
		/// Starts as "Default". FromJson replaces it only when the key holds a string or null.
		/// </summary>
		private string m_StorageProviderId = "Default";
        [DataMember(Order = 12)]
        public string StorageProviderId
        {
            get
            {
                return m_StorageProviderId;
            }
            set
            {
                m_StorageProviderId = value;
            }
        }

		private string m_Edition = "";
        [DataMember(Order = 13)]
        public string Edition
        {
            get
            {
                return m_Edition;
            }
            set
            {
                m_Edition = value;
            }
        }

		private string m_Expire = "";
        [DataMember(Order = 14)]
        public string Expire
        {
            get
            {
                return m_Expire;
            }
            set
            {
                m_Expire = value;
            }
        }

		private string m_ResellerName = "";
        [DataMember(Order = 15)]
        public string ResellerName
        {
            get
            {
                return m_ResellerName;
            }
            set
            {
                m_ResellerName = value;
            }
        }

		private string m_PromoCode = "";
        [DataMember(Order = 16)]
        public string PromoCode
        {
            get
            {
                return m_PromoCode;
            }
            set
            {
                m_PromoCode = value;
            }
        }

		private string m_LastCheck = "";
        [DataMember(Order = 17)]
        public string LastCheck
        {
            get
            {
                return m_LastCheck;
            }
            set
            {
                m_LastCheck = value;
            }
        }

		private string m_TeamStatus = "";
        [DataMember(Order = 18)]
        public string TeamStatus
        {
            get
            {
                return m_TeamStatus;
            }
            set
            {
                m_TeamStatus = value;
            }
        }

		private string m_LastQuotaScan = "";
        [DataMember(Order = 19)]
        public string LastQuotaScan
        {
            get
            {
                return m_LastQuotaScan;
            }
            set
            {
                m_LastQuotaScan = value;
            }
        }

		private string m_AccountBi = "";
        /// <summary>
        /// Properties without [DataMember] are skipped by DataContractSerializer and are not read
        /// by FromJson. That covers this one, IsBiz, IsPersonal, IsCloudStorage and ForceScan,
        /// which keep their in-memory values only.
        /// </summary>
        public string AccountBi
        {
            get
            {
                return m_AccountBi;
            }
            set
            {
                m_AccountBi = value;
            }
        }

		private string m_Org = "";
        [DataMember(Order = 20)]
        public string Organization
        {
            get
            {
                return m_Org;

            }
            set
            {
                m_Org = value;
            }
        }

		private bool m_IsBiz = false;
        public bool IsBiz
        {
            get
            {
                return m_IsBiz;
            }
            set
            {
                m_IsBiz = value;
            }
        }

		private bool m_IsPersonal = false;
        public bool IsPersonal
        {
            get
            {
                return m_IsPersonal;
            }
            set
            {
                m_IsPersonal = value;
            }
        }
		/// <summary>
		/// Defaults to true; the other untagged flags default to false.
		/// </summary>
		private bool m_IsCloudStorage = true;
        public bool IsCloudStorage
        {
            get
            {
                return m_IsCloudStorage;
            }
            set
            {
                m_IsCloudStorage = value;
            }
        }

        private bool m_ForceScan = false;
        public bool ForceScan
        {
            get
            {
                return m_ForceScan;
            }
            set
            {
                m_ForceScan = value;
            }
        }


        /// <summary>
        /// Reads each key independently. A missing key, or a value of the wrong type, leaves that
        /// property unchanged, because each cast failure is caught per key. ResellerId,
        /// PaypalProfileId, Edition, ResellerName and PromoCode are never read here, so they keep
        /// their previous values.
        /// </summary>
        public virtual void FromJson(Dictionary<string, object> JsonObj)
        {
            string P = null;

            P = "DomainId";
            if (JsonObj.ContainsKey(P))
            {
                try
                {
                    // Any failure leaves DomainId unchanged and is caught. A non-string value
                    // fails the cast, null makes new Guid throw ArgumentNullException, and
                    // malformed text throws FormatException.
                    DomainId = new Guid((string)JsonObj[P]);
                }
                catch (System.Exception)
                {
                }
            }




            P = "AdminId";
            if (JsonObj.ContainsKey(P))
            {
                try
                {
                    AdminId = new Guid((string)JsonObj[P]);
                }
                catch (System.Exception)
                {
                }
            }




            P = "FirstName";
            if (JsonObj.ContainsKey(P))
            {
                try
                {
                    // A JSON null sets FirstName to null. A non-string value throws
                    // InvalidCastException and is ignored.
                    FirstName = (string)JsonObj[P];
                }
                catch (System.Exception)
                {
                }
            }





            P = "LastName";
            if (JsonObj.ContainsKey(P))
            {
                try
                {
                    LastName = (string)JsonObj[P];
                }
                catch (System.Exception)
                {
                }
            }

            P = "Email";
            if (JsonObj.ContainsKey(P))
            {
                try
                {
                    Email = (string)JsonObj[P];
                }
                catch (System.Exception)
                {
                }
            }


            P = "IsActivated";
            if (JsonObj.ContainsKey(P))
            {
                try
                {
                    // Unboxing needs a boxed bool exactly. A string such as "true" throws and is
                    // ignored.
                    IsActivated = (bool)JsonObj[P];
                }
                catch (System.Exception)
                {
                }
            }


            P = "IsDeleted";
            if (JsonObj.ContainsKey(P))
            {
                try
                {
                    IsDeleted = (bool)JsonObj[P];
                }
                catch (System.Exception)
                {
                }
            }


            P = "Quota";
            if (JsonObj.ContainsKey(P))
            {
                try
                {
                    // Unboxing needs a boxed long exactly. If the parser yields a boxed int or
                    // double, the cast throws and Quota keeps its old value, for example the
                    // default 1,073,741,824.
                    Quota = (long)JsonObj[P];
                }
                catch (System.Exception)
                {
                }
            }


            P = "QuotaUsed";
            if (JsonObj.ContainsKey(P))
            {
                try
                {
                    QuotaUsed = (long)JsonObj[P];
                }
                catch (System.Exception)
                {
                }
            }

            P = "UserPlan";
            if (JsonObj.ContainsKey(P))
            {
                try
                {
                    UserPlan = (string)JsonObj[P];
                }
                catch (System.Exception)
                {
                }
            }

            P = "UserPlanUsed";
            if (JsonObj.ContainsKey(P))
            {
                try
                {
                    UserPlanUsed = (string)JsonObj[P];
                }
                catch (System.Exception)
                {
                }
            }


            P = "StorageProviderId";
            if (JsonObj.ContainsKey(P))
            {
                try
                {
                    StorageProviderId = (string)JsonObj[P];
                }
                catch (System.Exception)
                {
                }
            }


            P = "Expire";
            if (JsonObj.ContainsKey(P))
            {
                try
                {
                    Expire = (string)JsonObj[P];
                }
                catch (System.Exception)
                {
                }
            }



            P = "LastCheck";
            if (JsonObj.ContainsKey(P))
            {
                try
                {
                    LastCheck = (string)JsonObj[P];
                }
                catch (System.Exception)
                {
                }
            }

            P = "TeamStatus";
            if (JsonObj.ContainsKey(P))
            {
                try
                {
                    TeamStatus = (string)JsonObj[P];
                }
                catch (System.Exception)
                {
                }
            }

            P = "LastQuotaScan";
            if (JsonObj.ContainsKey(P))
            {
                try
                {
                    LastQuotaScan = (string)JsonObj[P];
                }
                catch (System.Exception)
                {
                }
            }

            // The key "Organization" is read when present; otherwise the older spelling
            // "Orgnization" is used.
            P = JsonObj.ContainsKey("Organization") ? "Organization" : "Orgnization";
            // When neither spelling is present, the lookup of "Orgnization" fails and Organization
            // keeps its value, "" by default.
            if (JsonObj.ContainsKey(P))
            {
                try
                {
                    Organization = (string)JsonObj[P];
                }
                catch (System.Exception)
                {
                }
            }
        }
    }
}
