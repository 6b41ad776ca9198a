/*
 * Holds one account's settings as a plain property bag. Every string field starts as an empty
 * string except HostedAdminId, which starts null, and SServoEdition, which starts as the string
 * form of ServoEditions.office. GladGCEAccountMgr fills these from stored settings. DisplayName is
 * the only property that computes anything.
 */
using System.ServiceModel;

namespace user
{
	public class GladGCEAccount
	{
		/// <summary>
		/// GladGCEAccountMgr parses this id as a Guid to look up the account's "acct_info"
		/// settings.
		/// </summary>
		private 	string	m_AccountId = "";
		public string AccountId
		{
			get{ return m_AccountId;}
			set{ m_AccountId = value;}
		}


		private 	string	m_AdminEmail = "";
		public string		AdminEmail
		{
			get{ return m_AdminEmail;}
			set{ m_AdminEmail = value;}
		}

		private 	string	m_HostName = "";
		public string		HostName
		{
			get{ return m_HostName;}
			set{ m_HostName = value;}
		}

		private 	string	m_TrialTime = "";
		public string		TrialTime
		{
			get{ return m_TrialTime;}
			set{ m_TrialTime = value;}
		}

		/// <summary>
		/// GladGCEAccountMgr fills this from the "cluster_info" setting entry, not from a key named
		/// after a trial start.
		/// </summary>
		private 	string	m_StartTrialTime = "";
		public string		StartTrialTime
		{
			get{ return m_StartTrialTime;}
			set{ m_StartTrialTime = value;}
		}

		private 	string	m_UserPlan = "";
		public string 	UserPlan
		{
			get{ return m_UserPlan;}
			set{ m_UserPlan = value;}
		}

		private 	string	m_UserPrice = "";
		public string 	UserPrice
		{
			get{ return m_UserPrice;}
			set{ m_UserPrice = value;}
		}

		private 	string	m_SPUserPrice = "";
		public string 	SPUserPrice
		{
			get{ return m_SPUserPrice;}
			set{ m_SPUserPrice = value;}
		}

		private string	m_RecurringMode = "";
		public string	RecurringMode
		{
			get{ return m_RecurringMode;}
			set{ m_RecurringMode = value;}
		}

		private 	string	m_AccountStatus = "";
		public string AccountStatus
		{
			get{ return m_AccountStatus;}
			set{ m_AccountStatus = value;}
		}

		private 	string	m_PayProfileId = "";
		public string		PayProfileId
		{
			get{ return m_PayProfileId;}
			set{ m_PayProfileId = value;}
		}

		private 	string	m_PartnerId = "";
		public string		PartnerId
		{
			get{ return m_PartnerId;}
			set{ m_PartnerId = value;}
		}


		private 	string	m_Memo = "";
		public string		Memo
		{
			get{ return m_Memo;}
			set{ m_Memo = value;}
		}

		private	 	string	m_HostedFarmID = "";
		public string HostedFarmID
		{
			get{ return m_HostedFarmID;}
			set{ m_HostedFarmID = value;}
		}

        private	 	string	m_ExtDNS = "";
        public string ExtDNS
        {
            get { return m_ExtDNS; }
            set { m_ExtDNS = value; }
        }

        /// <summary>
        /// This is an auto-property, so unlike the neighbouring strings it stays null until a
        /// loader finds a "HostedAdminId" setting.
        /// </summary>
        public string HostedAdminId { get; set; }
        private string m_ClusterName = "";
        public string ClusterName
        {
            get { return m_ClusterName; }
            set { m_ClusterName = value; }
        }

        /// <summary>
        /// Prefers ClusterName whenever it is non-empty and falls back to HostName. For example,
        /// ClusterName "" with HostName "h1" gives "h1", while ClusterName "c1" gives "c1".
        /// </summary>
        public  string	DisplayName
		{
			get
			{
                if (!string.IsNullOrEmpty(ClusterName)) return ClusterName;
				return HostName;
			}
		}
        private	 bool	m_UnlimitedGuest = false;
        public bool UnlimitedGuest
        {
			get{ return m_UnlimitedGuest;}
			set{ m_UnlimitedGuest = value;}
		}

        /// <summary>
        /// Only GetAllGCEAccounts overwrites this default from the "ServoEdition" setting; the
        /// other loaders leave it as the office edition string.
        /// </summary>
        private string m_ServoEdition = ServoEditions.office.ToString();
        public string SServoEdition
        {
            get { return m_ServoEdition;}
            set { m_ServoEdition = value; }
        }
	}

}
