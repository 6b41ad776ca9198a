using System;

namespace user
{
    /// <summary>
    /// One partner, customer or partner user from xaf_Reseller. The licence lines, support plan,
    /// group and payment profile live in the partner's acct_info settings and are filled in by
    /// GladResellerMgr. ParentId is kept in the Fax column.
    /// </summary>
    public class GladReseller
    {
        public Guid CompanyId { get; set; }
        public string CompanyName { get; set; }
        public string ContactName { get; set; }
        public string Addr1 { get; set; }
        public string Addr2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Country { get; set; }
        public string Phone { get; set; }
        public string ParentId { get; set; }
        public string Url { get; set; }
        public string Email { get; set; }
        public string EmailLowerCase { get; set; }
        public string Password { get; set; }
        public int UserLine { get; set; }
        public int StorageLine { get; set; }
        public string ResellerRole { get; set; }
        public string Rights { get; set; }
        public Guid ResellerDomain { get; set; }
        public Guid CreateBy { get; set; }
        public DateTime CreateDate { get; set; }

        public int GCEUserLine { get; set; }
        public int HostedUserLine { get; set; }
        public int HostedStorageLine { get; set; }
        public int SupportPlan { get; set; }
        public bool Unified { get; set; }
        public string GroupId { get; set; }
        public string PaypalProfileId { get; set; }
        public int TicketCount { get; set; }

        /// <summary>
        /// Monthly price of one self-hosted and one hosted user licence, from the partner's
        /// acct_info settings "LicensePrice" and "HostedLicensePrice" (0 when not set).
        /// </summary>
        double GetPrice(string Name)
        {
            double price = 0;
            double.TryParse(ClusterSettings.GetSingleUserSetting(CompanyId, Name, "acct_info"), out price);
            return price;
        }

        /// <summary>
        /// Licences are billed at least in packs of MinLicensePack; fewer are charged as a full pack.
        /// </summary>
        public const int MinLicensePack = 5;

        public double GetLicCost(int Count)
        {
            return Count * GetPrice("LicensePrice");
        }

        public double GetHostedLicCost(int Count)
        {
            return Count * GetPrice("HostedLicensePrice");
        }

        public double GetLicCostMin(int Count)
        {
            if (Count > 0 && Count < MinLicensePack)
                Count = MinLicensePack;
            return GetLicCost(Count);
        }

        public double GetHostedLicCostMin(int Count)
        {
            if (Count > 0 && Count < MinLicensePack)
                Count = MinLicensePack;
            return GetHostedLicCost(Count);
        }

        public double GetOrigLicCost()
        {
            return GetLicCost(GCEUserLine);
        }

        public double GetOrigHostedLicCost()
        {
            return GetHostedLicCost(HostedUserLine);
        }

        /// <summary>
        /// Support plans 0 (none), 1 (standard) and 2 (premium) add a share of the licence cost and
        /// a fixed monthly base; an unknown plan counts as none.
        /// </summary>
        public double GetSupportPerc(int Plan)
        {
            if (Plan == 1)
                return 1.2;
            if (Plan == 2)
                return 1.3;
            return 1.0;
        }

        public double GetSupportCostBase(int Plan)
        {
            if (Plan == 1)
                return 10;
            if (Plan == 2)
                return 50;
            return 0;
        }

        public double SupportCostPercent
        {
            get { return GetSupportPerc(SupportPlan); }
        }

        public double SupportCostBase
        {
            get { return GetSupportCostBase(SupportPlan); }
        }
    }
}
