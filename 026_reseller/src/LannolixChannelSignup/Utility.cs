using System;

namespace LannolixChannelSignup
{
    /// <summary>
    /// The kinds of channel entries in xaf_Reseller (its Role column), and the partner setting that
    /// holds a lead's CRM deal id (as the signup sites write it).
    /// </summary>
    public class Utility
    {
        public static string RoleChannelCompany = "ChannelCompany";
        public static string RoleChannelCompanyUser = "ChannelCompanyUser";
        public static string RoleChannelRegisteredLead = "ChannelRegisteredLead";

        public static string partner_verify3 = "PartnerPipeDrive";

        /// <summary>
        /// Whether the channel company CompanyId is one that the partner PartnerId registered.
        /// </summary>
        public static bool IsRegisteredBy(Guid CompanyId, Guid PartnerId)
        {
            var mycompanies = user.ResellerTable.GetMyCompany(PartnerId, RoleChannelCompany);
            return mycompanies != null && mycompanies.Exists(x => x.CompanyId == CompanyId);
        }
    }
}
