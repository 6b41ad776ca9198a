/*
 * Describes one client device registered for a user: domain and user identity, device type, host,
 * OS and client versions, status, last login and report, and sync status, as data-contract
 * members. The auto-properties after ADDomain carry no DataMember and are filled in memory for
 * display. EnableDisplay and DisableDisplay turn Status into inline CSS style text.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace user
{
    [DataContractAttribute(Namespace = "")]
    public class GladDBDeviceNode
    {
        private String m_DomainId;
        private String m_UserId;
        private String m_UserEmail;
        private String m_DeviceType;
        private String m_HostName;

        private String m_OsVer;
        private String m_ClientVer;
        private String m_InstanceId;
        private String m_Status;
        private String m_LastLogin;
		/// <summary>
		/// SyncStatus starts at 0 and LastReport at empty for objects built in code. A
		/// DataContractSerializer skips field initializers when it creates the object, so members
		/// absent from the input stay at their type defaults (0 and null).
		/// </summary>
		private int m_SyncStatus = 0;
		private String m_LastReport = "";

        [DataMember(Order=0)]
        public String DomainId
        {
            set
            {
                m_DomainId = value;
            }

            get
            {
                return m_DomainId;
            }
        }

        [DataMember(Order = 1)]
        public String UserId
        {
            set
            {
                m_UserId = value;
            }

            get
            {
                return m_UserId;
            }
        }

        [DataMember(Order = 2)]
        public String UserEmail
        {
            set
            {
                m_UserEmail = value;
            }

            get
            {
                return m_UserEmail;
            }
        }

        [DataMember(Order = 3)]
        public String DeviceType
        {
            set
            {
                m_DeviceType = value;
            }

            get
            {
                return m_DeviceType;
            }
        }

        [DataMember(Order = 4)]
        public String HostName
        {
            set
            {
                m_HostName = value;
            }

            get
            {
                return m_HostName;
            }
        }


        [DataMember(Order = 5)]
        public String OsVer
        {
            set
            {
                m_OsVer = value;
            }

            get
            {
                return m_OsVer;
            }
        }

        [DataMember(Order = 6)]
        public String ClientVer
        {
            set
            {
                m_ClientVer = value;
            }

            get
            {
                return m_ClientVer;
            }
        }

        /// <summary>
        /// Orders jump from 6 to 8 and 9, but only relative order matters to the serializer, so the
        /// gaps change nothing.
        /// </summary>
        [DataMember(Order = 8)]
        public String InstanceId
        {
            set
            {
                m_InstanceId = value;
            }

            get
            {
                return m_InstanceId;
            }
        }

        [DataMember(Order = 9)]
        public String Status
        {
            set
            {
                m_Status = value;
            }

            get
            {
                return m_Status;
            }
        }

        [DataMember(Order = 11)]
        public String LastLogin
        {
            set
            {
                m_LastLogin = value;
            }

            get
            {
                return m_LastLogin;
            }
        }
		/// <summary>
		/// Shares Order 11 with LastLogin, and ties are written alphabetically, so LastLogin comes
		/// before LastReport.
		/// </summary>
		[DataMember(Order = 11)]
		public String LastReport
		{
			set
			{
				m_LastReport = value;
			}

			get
			{
				return m_LastReport;
			}
		}

        [DataMember(Order = 12)]
        public int SyncStatus
        {
            set
            {
                m_SyncStatus = value;
            }

            get
            {
                return m_SyncStatus;
            }
        }

		private String mADDomain = "";

		/// <summary>
		/// Having no Order, ADDomain is written before all the ordered members.
		/// </summary>
		[DataMember]
		public String ADDomain
		{
			set
			{
				mADDomain = value;
			}
			get
			{
				return mADDomain;
			}
		}

		/// <summary>
		/// These auto-properties are not DataMembers, so they never appear in the serialized
		/// contract.
		/// </summary>
		public Boolean LiveDevice
		{
			get;
			set;
		}

		public String SyncStatusIcon
		{
			get;
			set;
		}

		public String SyncStatusColor
		{
			get;
			set;
		}

		public String SyncStatusString
		{
			get;
			set;
		}

		public String CacheFolderSize
		{
			get;
			set;
		}

		public String IPAdress
		{
			get;
			set;
		}

		public String Token
		{
			get;
			set;
		}

		public String TokenExpirationTime
		{
			get;
			set;
		}

		public String TokenRemoveDisplay
		{
			get;
			set;
		}

		public String LocalBackupLocation
		{
			get;
			set;
		}

		/// <summary>
		/// Returns an empty style only when Status equals "accepted" exactly (case-sensitive), and
		/// otherwise a style that hides the element; a null Status counts as not accepted.
		/// </summary>
		public String EnableDisplay
		{
			get
			{
				if (Status == "accepted")
					return "";
				else
					return "display:none;";
			}
		}
		/// <summary>
		/// Mirrors EnableDisplay: it hides the element for an accepted device and otherwise greys
		/// its text, so exactly one of the two styles hides its element.
		/// </summary>
		public String DisableDisplay
		{
			get
			{
				if (Status == "accepted")
					return "display:none;";
				else
					return " color:#808080!important;";

				}
		}
    }
}
