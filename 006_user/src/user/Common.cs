/*
 * Holds constants shared across the program: fixed GUIDs, price tables, string tags, flag bits and
 * storage provider names. It also holds the pricing and password helpers that work from them.
 * GetPaymentInfo first picks a per-user base price from the user-count tier and the academic or
 * upgrade option. It then shapes a PaymentInfo for the requested edition, calling itself once for
 * a premium quote when a prof trial is asked for, and applies an optional percentage discount
 * last. GeneratePassword draws every random choice through NextSecure, which uses rejection
 * sampling over one shared cryptographic generator and takes a lock around each draw.
 */
namespace user
{
    using System;
    using System.Text;
    using System.Collections.Generic;
    using System.Security.Cryptography;

    public class Common
    {

        /// <summary>
        /// Kept as upper-case strings rather than Guid values. Guid.ToString() yields lower case,
        /// so an ordinal string comparison between the two forms does not match; compare
        /// case-insensitively or parse to Guid first.
        /// </summary>
        public static readonly string CloudSyncFolderGuidStr = "43811DCD-8C5A-4EF9-B903-2EEA9CE88487";
        public static readonly string RootVersionedFolderGuidStr = "69FCD26E-63FF-4E11-814A-518774F26F12";

        /// <summary>
        /// Each Guid is parsed once when Common is first touched. A malformed literal makes new
        /// Guid throw FormatException, which surfaces as a TypeInitializationException and makes
        /// every member of Common unusable. Braced and unbraced forms, as in
        /// ShareFolderServiceGuid, both parse.
        /// </summary>
        public static readonly Guid Atmos1ServiceGuid = new Guid("{F5C75FF3-EC1F-487B-AE96-E5AD148DDDE1}");
        public static readonly Guid NameSpaceServiceGuid = new Guid("{AEEF8314-F40A-4115-8393-9A04DDB125A0}");

        public static readonly Guid VelteZoGuid = new Guid("{9b15b8cf-3299-40f2-92d2-9f4b60235ac1}");

        public static readonly Guid AllUsersGroupGuid = new Guid("{4A752142-ACC7-4bfb-B25D-1F36E73E0024}");

        public static readonly Guid ByocSignupInfoGuid = new Guid("{D566F1C9-1B64-495e-891D-2A1FDD85E600}");
        public static readonly string TenantStorageRootStr = "D8F45A62-81AA-49D8-AB63-7A0BA7CC682E";

        public static readonly Guid AzurePlugin = new Guid("{A131568B-3935-440B-BDC2-FD4CBB7D15AA}");
        public static readonly Guid GooglePlugin = new Guid("{4AA3B40C-804F-479F-B89E-4A9703ACDBE9}");
        public static readonly Guid OpenStackPlugin = new Guid("{7D063939-6D4A-4360-A84D-0835F145A0EA}");
        public static readonly Guid S3ClonePlugin = new Guid("{F481003A-FF6F-432D-89CA-2E28093431C2}");
        public static readonly Guid ShareFilePlugin = new Guid("{EA60872B-9FE8-4F03-8A8B-C7123DC8360B}");
        public static readonly Guid NivanixPlugin = new Guid("{FEC1CEED-C87D-4957-A07F-870C5BF1CD07}");

        public static readonly Guid ClusterSettingId = new Guid("{2CD45C43-114F-406C-998C-C6B477148FC3}");


        public static readonly Guid HomeStorageServiceGuid = new Guid("{41ED6C26-D5F8-424F-A311-BB4FF88140E5}");
        public static readonly Guid ShareFolderServiceGuid = new Guid("12D56FBD-B7FC-48B9-8B11-6B989BDFB572");

        public static readonly string PeerShareFolderGuidString  = "69A884C0-9F3B-4736-AF57-CCA7C3CDC1B8";

        /// <summary>
        /// Non-cryptographic generator seeded from the tick count cast to int. GeneratePassword
        /// does not draw from it; it uses secureRand instead.
        /// </summary>
        public static Random rand = new Random((int)DateTime.Now.Ticks);

        /// <summary>
        /// A single cryptographic generator shared by every NextSecure call. NextSecure locks on
        /// this instance around GetBytes, so concurrent password generation is serialised on it.
        /// </summary>
        private static readonly RandomNumberGenerator secureRand = new RNGCryptoServiceProvider();


        public const double S1U = 4.99;
        public const double S2U = 9.99;
        public const double S5U = 19.99;
        public const double S10U = 34.99;
        public const double S20U = 64.99;
        public const double S50U = 149.99;
        public const double S100U = 249.99;
        public const double S200U = 299.99;

        public const double S2U_BYWC = 12.99;
        public const double S5U_BYWC = 25.99;
        public const double S10U_BYWC = 45.99;
        public const double S20U_BYWC = 84.99;
        public const double S50U_BYWC = 195.99;
        public const double S100U_BYWC = 299.99;
        public const double S200U_BYWC = 329.99;

        public const double S50G = 14.99;
        public const double S200G = 59.99;
        public const double S500G = 149.99;

        public const double ExtraUser = 4.99;
        public const double Extra10GB = 2.99;

        /// <summary>
        /// Full per-user prices by user-count tier. GetPaymentInfo and UpgradeDiscountPercent each
        /// choose the tier with their own ladder of thresholds at 5, 10, 25, 50 and 150. Adding or
        /// moving a tier means editing both ladders as well as these constants.
        /// </summary>
        public const double Pro1_4 = 49.99;
        public const double Pro5_9 = 45.99;
        public const double Pro10_24 = 44.99;
        public const double Pro25_49 = 33.49;
        public const double Pro50_149 = 24.99;
        public const double Pro150 = 19.99;

        /// <summary>
        /// Academic per-user prices. GetPaymentInfo takes these only when Academic is true and
        /// UpgradePrice is false.
        /// </summary>
        public const double ProAcd1_4 = 29.99;
        public const double ProAcd5_9 = 27.59;
        public const double ProAcd10_24 = 26.99;
        public const double ProAcd25_49 = 19.99;
        public const double ProAcd50_149 = 14.99;
        public const double ProAcd150 = 11.99;

        /// <summary>
        /// Upgrade per-user prices. With UpgradePrice true, GetPaymentInfo takes these whatever
        /// Academic says. UpgradeDiscountPercent measures them against the Pro price of the same
        /// tier.
        /// </summary>
        public const double ProUpg1_4 = 19.99;
        public const double ProUpg5_9 = 17.99;
        public const double ProUpg10_24 = 15.99;
        public const double ProUpg25_49 = 13.99;
        public const double ProUpg50_149 = 11.99;
        public const double ProUpg150 = 9.99;

        public const double ReferralDiscount = 5.0;
        public const double PartnerDiscount = 20.0;

        /// <summary>
        /// Adds 20 percent, then rounds half-up to whole cents: adding 0.5 before the int cast
        /// truncates does the rounding. Example: 49.99 gives 5998.8 + 0.5 = 5999.3, truncated to
        /// 5999, so 59.99. Inputs must stay below about 17.8 million for the scaled value to fit in
        /// an int.
        /// </summary>
        public static double AnnualPrice(double GCDPrice)
        {
            return ((int)(GCDPrice * 1.2 * 100 + 0.5)) / 100.0;
        }

        /// <summary>
        /// Returns the whole percent that the upgrade price saves against the full Pro price for
        /// the caller's tier, truncated toward zero. A null text counts as one user.
        /// </summary>
        public static int UpgradeDiscountPercent(string UserCountText)
        {
            int userCount = 1;
            if (UserCountText != null)
            {
                // On text that is not an integer, TryParse writes 0 over the default of 1. That
                // still falls into the first tier.
                int.TryParse(UserCountText.Trim(), out userCount);
            }

            double x = Common.Pro1_4;
            double y = Common.ProUpg1_4;

            // Same tier ladder as GetPaymentInfo. Zero and negative counts land in the first tier.
            if (userCount < 5)
            {
                x = Common.Pro1_4;
                y = Common.ProUpg1_4;
            }
            else if (userCount < 10)
            {
                x = Common.Pro5_9;
                y = Common.ProUpg5_9;
            }
            else if (userCount < 25)
            {
                x = Common.Pro10_24;
                y = Common.ProUpg10_24;
            }
            else if (userCount < 50)
            {
                x = Common.Pro25_49;
                y = Common.ProUpg25_49;
            }
            else if (userCount < 150)
            {
                x = Common.Pro50_149;
                y = Common.ProUpg50_149;
            }
            else
            {
                x = Common.Pro150;
                y = Common.ProUpg150;
            }

            // Example for 30 users: (33.49 - 13.99) * 100 / 33.49 is about 58.2, returned as 58.
            // For 1 to 4 users the result is 60.
            int v = (int)((x - y) * 100.0 / x);
            return v;
        }


        /// <summary>
        /// Discount is a percentage: 20 means 20 percent off every amount. The result depends only
        /// on the arguments and the price constants; no shared state is read or written.
        /// </summary>
        public static PaymentInfo GetPaymentInfo(ProductEdition Edition, bool Academic, int UserCount, 
            bool WithTrial, bool Yearly, bool UpgradePrice = false, double Discount = 0.0)
        {
            PaymentInfo MyPayment = new PaymentInfo();

            //
            // Normal User Price
            //
            double DefaultUserPrice = 0.0;

            // Set only by the nested premium quote that a prof trial uses.
            PaymentInfo UserPrePayment = null;
            // Flat per-user base used only by the team edition. Only the non-upgrade branches set
            // it to 9.99. With UpgradePrice true it stays 0, so the team unit and recurring
            // amounts come out as 0.
            double UserPrePatymentPrice = 0.0;
            

            // The upgrade ladder ignores Academic.
            if (UpgradePrice == true)
            {
                if (UserCount < 5)
                {
                    DefaultUserPrice = Common.ProUpg1_4;
                }
                else if (UserCount < 10)
                {
                    DefaultUserPrice = Common.ProUpg5_9;
                }
                else if (UserCount < 25)
                {
                    DefaultUserPrice = Common.ProUpg10_24;
                }
                else if (UserCount < 50)
                {
                    DefaultUserPrice = Common.ProUpg25_49;
                }
                else if (UserCount < 150)
                {
                    DefaultUserPrice = Common.ProUpg50_149;
                }
                else
                {
                    DefaultUserPrice = Common.ProUpg150;
                }
            }
            else if (UserCount < 5)
            {
                if (Academic == true)
                {
                    DefaultUserPrice = Common.ProAcd1_4;
                }
                else
                {
                    DefaultUserPrice = Common.Pro1_4;
                }
                UserPrePatymentPrice = 9.99;
            }
            else if (UserCount < 10)
            {
                if (Academic == true)
                {
                    DefaultUserPrice = Common.ProAcd5_9;
                }
                else
                {
                    DefaultUserPrice = Common.Pro5_9;
                }
                UserPrePatymentPrice = 9.99;
            }
            else if (UserCount < 25)
            {
                if (Academic == true)
                {
                    DefaultUserPrice = Common.ProAcd10_24;
                }
                else
                {
                    DefaultUserPrice = Common.Pro10_24;
                }
                UserPrePatymentPrice = 9.99;
            }
            else if (UserCount < 50)
            {
                if (Academic == true)
                {
                    DefaultUserPrice = Common.ProAcd25_49;
                }
                else
                {
                    DefaultUserPrice = Common.Pro25_49;
                }
                UserPrePatymentPrice = 9.99;
            }
            else if (UserCount < 150)
            {
                if (Academic == true)
                {
                    DefaultUserPrice = Common.ProAcd50_149;
                }
                else
                {
                    DefaultUserPrice = Common.Pro50_149;
                }
                UserPrePatymentPrice = 9.99;
            }
            else
            {
                if (Academic == true)
                {
                    DefaultUserPrice = Common.ProAcd150;
                }
                else
                {
                    DefaultUserPrice = Common.Pro150;
                }
                UserPrePatymentPrice = 9.99;
            }

            double UpfrontPerUser;
            // An Edition value with no case here returns MyPayment with the PaymentInfo field
            // defaults.
            switch (Edition)
            {
                // One-off purchase. The upfront amount is unit price times users; for example, 3
                // non-academic users at 49.99 gives 149.97. The recurring part is a nominal 0.99
                // on period NONE, and billing starts 3000 days out.
                case ProductEdition.prof:
                    MyPayment.RecurringAmount = 0.99;
                    MyPayment.RecurringPeriod = "NONE";


                    MyPayment.UnitDesc = "Per User";
                    MyPayment.UnitPrice = DefaultUserPrice;
                    MyPayment.UpfrontAmount = MyPayment.UnitPrice * UserCount;

                    MyPayment.StartInDays = 1000 * 3;

                    if (WithTrial == true)
                    {
                        // The nested call asks for prem, which never recurses, so the recursion
                        // stops after one level. It passes the same UpgradePrice but no Discount.
                        // The recurring amount copied back is undiscounted and is discounted only
                        // once, by the step below. Example: 3 users at AnnualPrice(49.99) = 59.99
                        // recur at 179.97 per YEAR.
                        UserPrePayment = GetPaymentInfo(ProductEdition.prem, Academic, UserCount, false, true, UpgradePrice);
                        MyPayment.StartInDays = 365;
                        MyPayment.RecurringAmount = UserPrePayment.RecurringAmount;
                        MyPayment.RecurringPeriod = UserPrePayment.RecurringPeriod;
                    }
                    break;

                // The unit is AnnualPrice of the tiered base. The whole first-year total is taken
                // upfront and then recurs each YEAR, starting after 365 days.
                case ProductEdition.prem:
                    MyPayment.UnitPrice = Common.AnnualPrice(DefaultUserPrice);

                    MyPayment.RecurringAmount = MyPayment.UnitPrice * UserCount;
                    MyPayment.RecurringPeriod = "YEAR";
                    MyPayment.UnitDesc = "Per User / Year";
                    MyPayment.UpfrontAmount = MyPayment.RecurringAmount;
                    MyPayment.StartInDays = 365;

                    break;
                case ProductEdition.team:
                    if (Yearly == true)
                    {
                        // Twelve payments less 10 percent, truncated to cents: 9.99 * 12 * 0.9 *
                        // 100 = 10789.2, cast to 10789, so 107.89 per user.
                        UpfrontPerUser = (int)(UserPrePatymentPrice * 12 * 0.9 * 100);

                        MyPayment.RecurringPeriod = "YEAR";
                        MyPayment.UnitPrice = UpfrontPerUser / 100d;
                    }
                    else
                    {
                        
                        UpfrontPerUser = UserPrePatymentPrice;

                        MyPayment.RecurringPeriod = "MONT";
                        MyPayment.UnitPrice = UpfrontPerUser;
                    }

                    
                    // The recurring total is the per-user unit times UserCount. Upfront is a token
                    // 0.01, and billing starts after 30 days.
                    MyPayment.RecurringAmount = MyPayment.UnitPrice * UserCount;
                    MyPayment.UnitDesc = "Per User / Year";
                    MyPayment.UpfrontAmount = 0.01;
                    MyPayment.StartInDays = 30;
                    break;
            }

            // Discounts of 0.1 percent or less, negative ones included, are ignored. Each amount
            // is scaled and then rounded by Math.Round, which sends exact midpoints to the even
            // cent. Example: 20 on 149.97 gives 119.976, rounded to 119.98.
            if (Discount > 0.1)
            {
                MyPayment.RecurringAmount *= (1 - (Discount / 100));
                MyPayment.UnitPrice *= (1 - (Discount / 100));
                MyPayment.UpfrontAmount *= (1 - (Discount / 100));

                MyPayment.RecurringAmount = Math.Round(MyPayment.RecurringAmount, 2);
                MyPayment.UnitPrice = Math.Round(MyPayment.UnitPrice, 2);
                MyPayment.UpfrontAmount = System.Math.Round(MyPayment.UpfrontAmount, 2);

            }

            return MyPayment;
        }

        /// <summary>
        /// Each position is a digit with probability numCount/len; otherwise it is a letter, with
        /// upper and lower case equally likely. numCount is therefore an expected count, not an
        /// exact one. With len 8 and numCount 2, each position is a digit one time in four. A
        /// numCount at or above len gives all digits, and zero or less gives none. Output uses only
        /// 0–9, a–z and A–Z.
        /// </summary>
        public static string GeneratePassword(int len, int numCount)
        {
            StringBuilder password = new StringBuilder();
            // Lengths of 2 or less, negative ones included, become 6. The digit odds are then
            // computed against 6 as well.
            if (len <= 2)
            {
                len = 6;
            }

            for (int i = 0; i < len; i++)
            {
                int pick = NextSecure(len);
                if (pick < numCount)
                {
                    pick = NextSecure(10);
                    password.Append(pick);
                }
                else
                {
                    // Picks 0 to 49 of the 100 choose lower case, so each case has even odds.
                    pick = NextSecure(100);
                    if (pick < 50)
                    {
                        pick = NextSecure(26);
                        char lower = (char)('a' + pick);
                        password.Append(lower);
                    }
                    else
                    {
                        pick = NextSecure(26);
                        char upper = (char)('A' + pick);
                        password.Append(upper);
                    }
                }
            }

            return password.ToString();
        }

        /// <summary>
        /// Returns a uniformly distributed value in the range 0 to maxValue - 1. For a maxValue of
        /// zero or less it returns 0 without drawing.
        /// </summary>
        private static int NextSecure(int maxValue)
        {
            if (maxValue <= 0)
            {
                return 0;
            }

            byte[] buffer = new byte[4];
            // limit is the largest multiple of maxValue not above uint.MaxValue. Draws at or above
            // it are repeated, so the modulo below favours no remainder. For maxValue 10:
            // uint.MaxValue % 10 is 5, limit is 4294967290, and the 4294967290 accepted values
            // split evenly over 0–9.
            uint limit = uint.MaxValue - (uint.MaxValue % (uint)maxValue);
            uint value;
            do
            {
                // Serialises all callers on the shared secureRand instance.
                lock (secureRand)
                {
                    secureRand.GetBytes(buffer);
                }
                value = BitConverter.ToUInt32(buffer, 0);
            }
            while (value >= limit);

            return (int)(value % (uint)maxValue);
        }
  
        public const int ServiceType_Main = 9;
        public const int ServiceType_HomeDir = 8;
        public const int ServiceType_ShareDir = 7;
        public const int ServiceType_Others = 0;



        /// <summary>
        /// Formatted on every read. Guid.ToString() yields lower-case hex with hyphens and no
        /// braces.
        /// </summary>
        public static string HomeStorageServiceString
        {
            get
            {
                return HomeStorageServiceGuid.ToString();
            }
        }

        /// <summary>
        /// Being const, these values are copied into every assembly compiled against them. Changing
        /// one requires rebuilding those callers, or they keep the old text.
        /// </summary>
        public const string StorageDescriptorTag = "service_storage";
        public const string AccountInfoTag = "acct_info";
        public const string PartnerInfoTag = "partner_info";
        // Public Share & Private Share
        public const string FolderPermissionTag = "folder_acls";
        // Subscription
        public const string FolderSubscription = "folder_subscription";
        // Policies: Download Policy
        public const string GroupPolicyTag = "group_policy";
        public const string GroupTag = "group";
        // Access Role
        public const string RoleTag = "role";
        public const string AdminRole = "admin";
        public const string PublicUrl = "public_url";
        public const string Ticket = "ticket";
        public const string LDAP = "ldap";
        public const string LDAP_ENDPOINT = "ldap_endpoint";

        public const string DEFAULT_DOMAIN_AUTH = "default_domain_auth";
        public const string DEFAULT_DOMAIN_ID = "default_domain_id";
        public const string DEFAULT_ADMIN_ID = "default_admin_id";
        public const string TEAM_USERMGR = "team_usermgr";
        public const string TEAM_GROUPMGR = "group_usermgr";

        public const string GlobalTag = "global";

      
        public const string ExternalDNS = "externaldns";
        public const string UseLDAPHomeDrive = "use_ldap_homedrv";
        public const string WORKER_NODES = "worker_nodes";
        public const string WEB_NODES = "web_nodes";
        public const string StarTrialTime = "cluster_info";
        public const string EntProfileId = "ent_profileid";
        public const string Zones = "zones";

        public const string PendingDeleteStorage = "pending_delete_storage";

        public const string RecurringProfile = "recurring_profile";
        public const string LeftoverUserPlan = "left_over";

        public const string OneTimeTicket = "one_time_ticket";

        public const int Quota_Unlimited = 0;


		/// <summary>
		/// Distinct powers of two in a long, so they combine with | and are tested with &amp;. For
		/// example, FlagEnableVersion | FlagEnableCifs is 6.
		/// </summary>
		public const long FlagDisableSharing = 1;
		public const long FlagEnableVersion = 2;
		public const long FlagEnableCifs = 4;
		public const long FlagDisableCache = 8;

        public const string ResellerExpireStr = "ResellerExpireDate";

        public const string ShortCircuitUrl = "ShortCircuitUrlToNamespace";


        /// <summary>
        /// Display names numbered 0 to 20. The BYOC_ short codes below are separate constants, and
        /// no code in this class maps one to the other.
        /// </summary>
        public const string BYOC0 = "Google Cloud Storage";
        public const string BYOC1 = "Amazon S3";
        public const string BYOC2 = "Amazon S3 Compatible";
        public const string BYOC3 = "Rackspace Cloud Files US";
        public const string BYOC4 = "Rackspace Cloud Files UK";
        public const string BYOC5 = "Internap XipCloud";
        public const string BYOC6 = "Open Stack";
        public const string BYOC7 = "HP Cloud";
        public const string BYOC8 = "EMC Atmos 1.x";
        public const string BYOC9 = "Citrix ShareFile";
        public const string BYOC10 = "Windows Azure Blob";
        public const string BYOC11 = "Brasavex";
        public const string BYOC12 = "EMC Atmos 2.x";
        public const string BYOC13 = "HPCloud Storage";
        public const string BYOC14 = "Google Drive";
        public const string BYOC15 = "IBM SmartCloud Object Storage";
        public const string BYOC16 = "Open Stack (KeyStone 2.0)";
        public const string BYOC17 = "Windows SkyDrive";
        public const string BYOC18 = "Amazon S3 (GovCloud)";
        public const string BYOC19 = "Box.com";
        public const string BYOC20 = "WebDav";

        public const string BYOC_GOOGLE = "GSD";
        public const string BYOC_AMAZONS3 = "S3";
        public const string BYOC_AMAZONS3_OTHERS = "S3CLONE";
        public const string BYOC_OPENSTACK_RACK_US = "OPENSTACK_RACK_US";
        public const string BYOC_OPENSTACK_RACK_UK = "OPENSTACK_RACK_UK";
        public const string BYOC_OPENSTACK_INTERNAP = "OPENSTACK_INAP";
        public const string BYOC_OPENSTACK_OTHERS = "OPENSTACK";
        public const string BYOC_OPENSTACK_HPC = "OPENSTACK_HPC";

        public const string BYOC_ATMOS = "ATMOS";
        public const string BYOC_SHAREFILE = "ShareFile";
        public const string BYOC_AZURE = "AZURE";
        public const string BYOC_BRASAVEX = "BRASAVEX";
        public const string BYOC_ATMOS2 = "ATMOS2";
        public const string BYOC_HPCLOUD2 = "HPCLOUD2";
        public const string BYOC_GOOGLEDRIVE = "GOOGDRIVE";
        public const string BYOC_IBMSMARTCLOUD = "IBMSMARTCLOUD";
        public const string BYOC_KEYSTONE = "KEYSTONE";
        public const string BYOC_SKYDRIVE = "SKYDRIVE";
        public const string BYOC_S3GOVCLOUD = "GOVCLOUD";
        public const string BYOC_BOX = "BOX";
        public const string BYOC_WEBDAV = "WEBDAV";


        public const string LDAP_TEAM_USER = "569E5E4B-A5A2-4305-BADC-2815ED469D2A";
        public const string LDAP_ENT_USER = "18C17928-BD40-4ABC-ADD3-D90BD2D4AF37";
        public const string LDAP_ADS_USER = "19DEA6B4-2167-4E35-8A21-703ED3CC196E";
        public const string LDAP_DEFAULT_USER = "9379F3BF-16C4-4B24-8FF7-5164142F0A47";
        public const string LDAP_LEGACY_AD_USER = "EC37CFCB-3D31-46B8-BB17-FF1D54E7CFAB";


        public const string STORAGE_FILESVR = "F98CC6A0-78EA-4B31-AD79-F4F493AA340C";


        public const string POLICY_NO_DOWNLOAD = "4AD47DFE-E290-453C-A1C7-6799B0394C1F";

        public const int ResellerSale_CreditLine = 0;
        public const int ResellerSale_SelfPaid = 1;
        public const int ResellerSale_Referral = 2;
    }
}
