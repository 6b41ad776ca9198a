/*
 * Defines a serializable account record and a result type that carries a list of them. GladTeam
 * keeps account, quota, plan and hosting values behind plain properties; only members marked
 * DataMember go into the data contract, and FromJson fills some of them from a parsed JSON
 * dictionary. NomralizeFolderName rewrites paths that start with a fixed root prefix, replacing
 * the storage id segment with a display name. It reads those names from cluster settings once and
 * caches them on the instance. EnumTenantsResult.FromJson runs its base parse, then builds one
 * GladTeam for each element of the Tenants array.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using VelteZo;


namespace user
{
	/// <summary>
	/// DataContractSerializer only writes members marked DataMember, so IsBiz, IsPersonal,
	/// IsCloudStorage, ForceScan, RegistedHosted, TrialedDays, TenantLogo, QuotaString, UsedString
	/// and AccountBi exist only in memory and are lost in a round trip.
	/// </summary>
	[DataContract(Namespace = "")]
	public class GladTeam
	{
		#region additional settings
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

		public bool ForceScan
		{
			get { return m_ForceScan; }
			set
			{
				m_ForceScan = value;
			}
		}

		public bool RegistedHosted
		{
			get
			{
				return m_RegistedHosted;
			}
			set
			{
				m_RegistedHosted = value;
			}
		}

		/// <summary>
		/// Whole days since CreatedTime, truncated by the int cast, so a time 10.7 days ago gives
		/// 10. An empty or unparseable CreatedTime returns TrialTimeDays + 1 (31 with the default
		/// of 30), one day past the trial length. DateTime.Parse uses the current culture, so the
		/// stored format must match it.
		/// </summary>
		public int TrialedDays
		{
			get
			{
				if (string.IsNullOrEmpty(this.CreatedTime))
					return (m_TrialTimeDays + 1);
				try
				{
					DateTime now = DateTime.Parse(this.CreatedTime);
					return (int)(DateTime.Now - now).TotalDays;
				}
				catch (Exception )
				{
					return (m_TrialTimeDays + 1);
				}
			}
		}


		bool m_IsBiz = false;
		bool m_IsPersonal = false;
		/// <summary>
		/// Cloud storage is the only one of these flags that starts as true.
		/// </summary>
		bool m_IsCloudStorage = true;
		bool m_ForceScan = false;
		bool m_RegistedHosted = false;


		public string TenantLogo { get; set; }

		public string QuotaString { get; set; }
		public string UsedString { get; set; }
		#endregion


		/// <summary>
		/// Returns the path unchanged unless it starts with the fixed root prefix and has a second
		/// segment found in the storage name map. A match replaces the first two segments with the
		/// mapped name. Every other case, including lookup errors, falls through to the original
		/// path.
		/// </summary>
		public string NomralizeFolderName(string oldpath)
		{
			if (oldpath.StartsWith("EC598600-9C74-4D65-887B-6ECB75A80A17") == false)
				return oldpath;//not root
			string[] parts = oldpath.Split(new char[] {'/'});
			// A path with no slash has only one part, so there is no storage segment to look up.
			if(parts.Length < 2)
				return oldpath;

			// The lock makes sure the name map is built by a single thread and not read while it
			// is half filled. The map belongs to this instance, so each GladTeam loads its own
			// copy.
			lock (this)
			{
				if (this.StorageNameDict == null)
				{
					StorageNameDict = new Dictionary<string, string>();

                    List<NamedValue> configArray = ClusterSettings.GetUserSettings(this.DomainId, "service_storage");
					// The map is already non-null at this point, so an empty or missing config
					// leaves it empty for good. Later calls skip the reload and return paths
					// unchanged.
					if (configArray == null || configArray.Count == 0)
						return oldpath;

					foreach (NamedValue namedValue in configArray)
					{
						try
						{
							// Each setting value is parsed as XML into a descriptor, and deleted
							// entries are skipped. A parse error or a repeated setting name (Add
							// throws on duplicates) is swallowed, so the first entry for a name
							// wins.
							VelteZoDescriptor oneNode = new VelteZoDescriptor();
							oneNode.fromXml(namedValue.Value);
							if (oneNode.IsDeleted)
								continue;
							StorageNameDict.Add(namedValue.Name, oneNode.Name);
						}
						catch (Exception )
						{

						}
					}
				}

				try
				{
					if (StorageNameDict.ContainsKey(parts[1]))
					{
						string newName = StorageNameDict[parts[1]];
						// For example, "<prefix>/s1/docs" with s1 mapped to "Shared" becomes
						// "Shared/docs". Replace acts on every occurrence of the first two
						// segments joined by a slash, not only the leading one.
						return oldpath.Replace(parts[0] + "/" + parts[1], newName);
					}
				}
				catch (Exception )
				{
				}
			}
			//not found
			return oldpath;
		}

		

		#region User Code


		/// <summary>
		/// Storage id to display name cache. It stays null until the first prefixed path is
		/// normalized, and it is guarded by the lock in NomralizeFolderName.
		/// </summary>
		Dictionary<string, string> StorageNameDict = null;
		#endregion

		#region data member
		Guid m_DomainId;
		Guid m_AdminId;
		string m_ResellerId = "";
		string _firstname = "";
		string _lastname = "";
		string _email = "";
		bool _isactivated;
		bool _isdeleted;
		/// <summary>
		/// Default quota is 1024*1024*1024 = 1073741824 until a setter or FromJson replaces it.
		/// </summary>
		long _quota = 1024*1024*1024;
		long _used = 286000000;
		string _userplan = "0";
		string _userplanused = "0";
		string m_PaypalProfileId = "";
		string m_StorageProviderId = "Default";
		string m_Edition = "";
		string m_Expire = "";
		string m_ResellerName = "";
		string m_PromoCode = "";
		string m_LastCheck = "";
		string m_TeamStatus = "";
		string m_LastQuotaScan = "";
		string m_AccountBi = "";
		string m_Org = "";
		string m_HostedOwner = "";
		string m_AccessPoint = "";
		string m_CustDNS = "";
		string m_ClusterName = "";
		string m_CreatedTime = "";
		string m_HostedStatus = "";
		int m_TrialTimeDays = 30;
		string m_DeleteInfo = "";

		[DataMember(Order = 0)]
		public Guid DomainId
		{
			get
			{
				return this.m_DomainId;
			}

			set
			{
				this.m_DomainId = value;
			}
		}

		[DataMember(Order = 1)]
		public Guid AdminId
		{
			get
			{
				return this.m_AdminId;
			}

			set
			{
				this.m_AdminId = value;
			}
		}

		[DataMember(Order = 2)]
		public string ResellerId
		{
			get
			{
				return this.m_ResellerId;
			}
			set
			{
				this.m_ResellerId = value;
			}
		}

		[DataMember(Order = 3)]
		public string FirstName
		{
			get
			{
				return this._firstname;
			}

			set
			{
				this._firstname = value;
			}
		}

		[DataMember(Order = 4)]
		public string LastName
		{
			get
			{
				return this._lastname;
			}

			set
			{
				this._lastname = value;
			}
		}

		[DataMember(Order = 5)]
		public string Email
		{
			get
			{
				return this._email;
			}

			set
			{
				this._email = value;
			}
		}

		[DataMember(Order = 6)]
		public bool IsActivated
		{
			get
			{
				return this._isactivated;
			}

			set
			{
				this._isactivated = value;
			}
		}

		[DataMember(Order = 7)]
		public bool IsDeleted
		{
			get
			{
				return this._isdeleted;
			}

			set
			{
				this._isdeleted = value;
			}
		}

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


		/// <summary>
		/// This shares Order 10 with UserPlan. Members with equal Order are written in alphabetical
		/// order, so UserPlan comes before UserPlanUsed.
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

		/// <summary>
		/// Nine members share Order 20, so the serializer writes them in alphabetical order of
		/// their names, not in the order declared here.
		/// </summary>
		[DataMember(Order = 20)]
		public string Orgnization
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

		[DataMember(Order = 20)]
		public string HostedOwner
		{
			get
			{
				return m_HostedOwner;
			}

			set
			{
				m_HostedOwner = value;
			}
		}

		[DataMember(Order = 20)]
		public string AccessPoint
		{
			get
			{
				return m_AccessPoint;
			}

			set
			{
				m_AccessPoint = value;
			}
		}

		[DataMember(Order = 20)]
		public string CustDNS
		{
			get
			{
				return m_CustDNS;
			}

			set
			{
				m_CustDNS = value;
			}
		}

		[DataMember(Order = 20)]
		public string ClusterName
		{
			get
			{
				return m_ClusterName;
			}

			set
			{
				m_ClusterName = value;
			}
		}

		[DataMember(Order = 20)]
		public string CreatedTime
		{
			get
			{
				return m_CreatedTime;
			}

			set
			{
				m_CreatedTime = value;
			}
		}

		[DataMember(Order = 20)]
		public string HostedStatus
		{
			get
			{
				return m_HostedStatus;
			}

			set
			{
				m_HostedStatus = value;
			}
		}

		[DataMember(Order = 20)]
		public int TrialTimeDays
		{
			get
			{
				return m_TrialTimeDays;
			}

			set
			{
				m_TrialTimeDays = value;
			}
		}

		[DataMember(Order = 20)]
		public string DeleteInfo
		{
			get
			{
				return m_DeleteInfo;
			}
			set
			{
				m_DeleteInfo = value;
			}
		}
		#endregion

        /// <summary>
        /// Reads only the keys named below; Edition, ResellerId, PaypalProfileId, ResellerName,
        /// PromoCode, HostedOwner and the other unlisted fields keep their current values. A
        /// missing key, or a value whose cast or conversion throws, is skipped silently. Virtual so
        /// that derived types can read more keys.
        /// </summary>
        public virtual void FromJson(Dictionary<string, object> JsonObj)
        {
            string P = null;

            P = "DomainId";
            if (JsonObj.ContainsKey(P))
            {
                try
                {
                    // new Guid throws on a null or badly formatted string; the exception is
                    // swallowed and DomainId keeps its earlier value.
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
                    // Unboxing to bool needs a boxed bool; a string such as "true" throws here and
                    // is ignored.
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
                    // Unboxing needs a value boxed as long exactly. A boxed int or double throws
                    // InvalidCastException, and the default of 1073741824 stays in place.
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

            P = "Orgnization";
            if (JsonObj.ContainsKey(P))
            {
                try
                {
                    Orgnization = (string)JsonObj[P];
                }
                catch (System.Exception)
                {
                }
            }
        }
	}

	/// <summary>
	/// Result type for a tenant listing; Tenants stays null until it is set or FromJson finds a
	/// Tenants key.
	/// </summary>
	[DataContract(Namespace = "")]
	public class EnumTenantsResult : Result
	{
		List<GladTeam> m_Tenants=null;

		[DataMember(Order = 0)]
		public List<GladTeam> Tenants
		{
			get
			{
				return m_Tenants;
			}
			set
			{
				m_Tenants = value;
			}
		}

        public override void FromJson(Dictionary<string, object> JsonObj)
        {
            // The base class parses its own fields first, and then the tenant list is added on
            // top.
            base.FromJson(JsonObj);
            object obj;
            string Prop = "Tenants";
            if (JsonObj.ContainsKey(Prop))
            {
                obj = JsonObj[Prop];
                // These casts have no try/catch, unlike those in GladTeam.FromJson, so a Tenants
                // value that is not a List<object>, or an element that is not a dictionary, throws
                // to the caller.
                List<object> list = (List<object>)obj;
                // A fresh list replaces any earlier Tenants, so entries are never merged with a
                // previous parse.
                Tenants = new List<GladTeam>();

                GladTeam team;
                foreach (object aobj in list)
                {
                    team = new GladTeam();
                    team.FromJson((Dictionary<string, object>)aobj);
                    Tenants.Add(team);
                }
            }
        }
	}
}
