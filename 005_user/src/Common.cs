/*
 * Shared constants, small data holders and helpers for pricing, password generation, permission
 * bit masks and XML or data-contract objects. Common holds user-count price tiers that feed
 * UpgradeDiscountPercent and GetPaymentInfo. GetPaymentInfo picks a per-user price by band, shapes
 * a PaymentInfo per product edition, and recurses once for the trial case. The password helpers
 * all draw from one shared RandomNumberGenerator through SecureNext, and GenerateCompliantPassword
 * combines ExtractRandomChar and ShuffleStrArr. TallanorRoleRight turns its four booleans into
 * GladAclFlags bits, and StorageInfo exposes descriptor fields behind null guards. XMLBaseObject
 * round-trips derived classes through XmlSerializer and hands the deserialized copy to CopyFields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;
using System.Diagnostics;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Xml;
using System.Xml.Serialization;
using System.ServiceModel.Dispatcher;
using System.Xml.Schema;
using System.ServiceModel.Channels;
using System.Security.Cryptography;

namespace user
{
    /// <summary>
    /// Distinct single-bit values. TallanorRoleRight.AclFlags composes the first four.
    /// </summary>
    public class GladAclFlags
    {
        //Permission Bits    
        public static uint GLAD_ACL_NONE= 0x0000;
        public static uint GLAD_ACL_READ = 0x0001;
        public static uint GLAD_ACL_WRITE = 0x0002;
        public static uint GLAD_ACL_EDIT = 0x0004;
        public static uint GLAD_ACL_DELETE = 0x0008;
        public static uint GLAD_ACL_SETPERMISSION = 0x0010;     //roles only
    }

    /// <summary>
    /// Distinct single-bit masks from 0x0001 to 0x4000 that OR together into one uint;
    /// GLAD_PERM_NONE is zero and adds nothing when combined. Example: a readable, listable root
    /// folder carries 0x0008 | 0x0040 | 0x0200 = 0x0248.
    /// </summary>
    public class FileItemPermFlag
    {
        // permission bits
        public static uint GLAD_PERM_NONE           = 0x0000;
        public static uint GLAD_PERM_SHAREROOT      = 0x0001;    // non-disregardable, non-revokable
        public static uint GLAD_PERM_REMOTELOCAL    = 0x0002;    // remote-readonly but can do local changes, if not set, can't do local modification
        public static uint GLAD_PERM_LOCAL          = 0x0004;    // for local cloud drive where user can
        public static uint GLAD_PERM_READ           = 0x0008;	 // can view content
        public static uint GLAD_PERM_WRITE          = 0x0010;    // can create new or overwrite existing files
        public static uint GLAD_PERM_DELETE         = 0x0020;    // can delete file and folders
        public static uint GLAD_PERM_LIST           = 0x0040;    // can list file & foldesr (for future use)
        public static uint GLAD_PERM_VERSIONED      = 0x0080;    // it's versioned
        public static uint GLAD_PERM_SHARE          = 0x0100;    // it's shareale
        public static uint GLAD_PERM_ROOT           = 0x0200;    // it's a root folder, can't be deleted or moved
        public static uint GLAD_PERM_TEAMFOLDER     = 0x0400;    // team level multi-user shared folder (locally sharable)
        public static uint GLAD_PERM_NOCACHE        = 0x0800;    // don't cache it, use it for backup & sync
        public static uint GLAD_PERM_HIDEDENIED     = 0x1000;    // set when hiding the folder
        public static uint GLAD_PERM_HIDDEN         = 0x2000;    // userselected hidden flag WB 4.7
        public static uint GLAD_PERM_DENYFOLDERCREATION = 0x4000;//user can't create any folder in this folder;
    }

    /// <summary>
    /// Result object filled by Common.GetPaymentInfo; the initializers here are what a caller gets
    /// back for an edition that the switch there does not match.
    /// </summary>
    public class PaymentInfo
    {
        /// <summary>
        /// UnitPrice is per user; in GetPaymentInfo, RecurringAmount and UpfrontAmount (except the
        /// team edition's fixed 0.01) are totals across all users.
        /// </summary>
        public double UnitPrice = 0;
        public double UpfrontAmount = 0;

        public double RecurringAmount = 0;
        /// <summary>
        /// GetPaymentInfo sets "MONT", "YEAR" or "NONE"; this default is the same code the team
        /// edition uses when Yearly is false.
        /// </summary>
        public string RecurringPeriod = "MONT";
       
        public string UnitDesc = "Per User";
        /// <summary>
        /// GetPaymentInfo replaces this with 365 for premium and for prof with trial, and with 30
        /// for team; prof without trial keeps 3000.
        /// </summary>
        public int StartInDays = 3000;
    }

    /// <summary>
    /// Plain holder for one subtask record; none of the setters validate, so any combination of
    /// values can be stored.
    /// </summary>
    public class GladSubtask
    {
        /// <summary>
        /// Starts as the name of the enum member pending; Status is a plain string, so any text can
        /// replace it later.
        /// </summary>
        string _status = SubtaskStatus.pending.ToString();
        public string TaskId { get; set; }

        public long SubtaskId { get; set; }

        public string TaskName { get; set; }

        public string TaskPara1 { get; set; }

        public string TaskPara2 { get; set; }
        public string TaskPara3 { get; set; }
        public long TotalSize { get; set; }
        long progressSize = 0;

        /// <summary>
        /// Not bounded by TotalSize; the setter accepts any value, including negatives.
        /// </summary>
        public long ProgressSize
        {
            get { return progressSize; }
            set { progressSize = value; }
        }
        public string Note { get; set; }
        public object Para { get; set; }

        public string Status
        {
            get
            {
               return _status;
            }
            set
            {
                _status = value;
            }
        }
        public DateTime CreateTime { get; set; }

    }

    /// <summary>
    /// Numeric and text forms are stored separately: setting Used or Quota does not update UsedStr
    /// or QuotaStr, so callers have to fill both.
    /// </summary>
    public class UserStorageInfo
    {
        long _quota = 0;
        long _used =0;
        string _name = "";

        string _usedstr="";
        string _quotastr = "";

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

        public long Used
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

        public string Name
        {
            get
            {
                return _name;
            }

            set
            {
                _name = value;
            }
        }

        public string UsedStr
        {
            get
            {
                return _usedstr;
            }

            set
            {
                _usedstr = value;
            }
        }

        public string QuotaStr
        {
            get
            {
                return _quotastr;
            }

            set
            {
                _quotastr = value;
            }
        }

    }


    public class Common
    {
        public static readonly Guid MixedRoleGuid = new Guid("{27993F35-3B3B-41D3-8051-9DBD1856D792}");
        public static readonly string CloudSyncFolderGuidStr = "43811DCD-8C5A-4EF9-B903-2EEA9CE88487";
        public static readonly string RootVersionedFolderGuidStr = "69FCD26E-63FF-4E11-814A-518774F26F12";
        /// <summary>
        /// Per-user list prices by user-count band: the suffix names the band, for example Pro5_9
        /// covers 5 to 9 users. ProAcd is the academic column and ProUpg the upgrade column.
        /// GetPaymentInfo and UpgradeDiscountPercent choose among them with the thresholds 5, 10,
        /// 25, 50 and 150, and the upgrade literals in GetPaymentInfo equal the ProUpg values.
        /// </summary>
        public const double Pro1_4 = 49.99;
        public const double Pro5_9 = 45.99;
        public const double Pro10_24 = 44.99;
        public const double Pro25_49 = 33.49;
        public const double Pro50_149 = 24.99;
        public const double Pro150 = 19.99;
        public const double ProAcd1_4 = 29.99;
        public const double ProAcd5_9 = 27.59;
        public const double ProAcd10_24 = 26.99;
        public const double ProAcd25_49 = 19.99;
        public const double ProAcd50_149 = 14.99;
        public const double ProAcd150 = 11.99;

        public const double ProUpg1_4 = 19.99;
        public const double ProUpg5_9 = 17.99;
        public const double ProUpg10_24 = 15.99;
        public const double ProUpg25_49 = 13.99;
        public const double ProUpg50_149 = 11.99;
        public const double ProUpg150 = 9.99;
        /// <summary>
        /// Stored as percentages in the same form as GetPaymentInfo's Discount parameter, where
        /// 20.0 means 20%.
        /// </summary>
        public const double ReferralDiscount = 5.0;
        public const double PartnerDiscount = 20.0;

        //tenant parameter
        public const string ResellerExpireStr = "ResellerExpireDate";

        //For tenant global falgs
        public const long FlagDisableSharing = 1;       // disable folder sharing for this tenant
        /// <summary>
        /// Tenant flags are distinct powers of two, so several combine into one long and are tested
        /// with &amp;; for example, sharing disabled plus versioning enabled is 1 | 2 = 3.
        /// </summary>
        public const long FlagEnableVersion = 2;        // enable versioning globally
        public const long FlagEnableCifs = 4;           // (default enabled) enable user sharing through CIFS
        public const long FlagDisableCache = 8;         // for indexer based backup & sync
        public const long FlagSyncPerm = 16;            // the tenant is admin enabled sharing and syncing
        public const long FlagImportAllowed = 32;
        public const long FlagDisableSharingRoot = 64;

        // REST CALL: global meta
        public const string ShortCircuitUrl = "ShortCircuitUrlToNamespace";

        /// <summary>
        /// Marks a per-user price up by 20% and rounds half up to cents. For 49.99: 49.99 * 1.2 =
        /// 59.988, times 100 is 5998.8, plus 0.5 truncates to 5999, giving 59.99.
        /// </summary>
        public static double AnnualPrice(double GCDPrice)
        {
            return (int) (GCDPrice * 1.2 * 100 + 0.5) / 100.0;
        }

        /// <summary>
        /// Returns the whole-number percent by which the upgrade price undercuts the list price in
        /// the same user band; the int cast truncates rather than rounds.
        /// </summary>
        public static int UpgradeDiscountPercent(string UserCountText)
        {
            // Defaults to 1 for null text. A non-null text that does not parse makes TryParse set
            // UserCount to 0, which still falls into the under-5 band.
            int UserCount = 1;
            if (UserCountText != null)
            {
                int.TryParse(UserCountText.Trim(), out UserCount);
            }

            double UnitPrice = Common.Pro1_4;
            double UpgUnitPrice = 19.99;

            // Bands are under 5, 5-9, 10-24, 25-49, 50-149, and 150 or more; the same thresholds
            // are used in GetPaymentInfo.
            if (UserCount < 5)
            {
                UnitPrice = Common.Pro1_4;
                UpgUnitPrice = 19.99;
            }
            else if (UserCount < 10)
            {
                UnitPrice = Common.Pro5_9;
                UpgUnitPrice = Common.ProUpg5_9;
            }
            else if (UserCount < 25)
            {
                UnitPrice = Common.Pro10_24;
                UpgUnitPrice = Common.ProUpg10_24;
            }
            else if (UserCount < 50)
            {
                UnitPrice = Common.Pro25_49;
                UpgUnitPrice = Common.ProUpg25_49;
            }
            else if (UserCount < 150)
            {
                UnitPrice = Common.Pro50_149;
                UpgUnitPrice = Common.ProUpg50_149;
            }
            else
            {
                UnitPrice = Common.Pro150;
                UpgUnitPrice = Common.ProUpg150;
            }

            // Example: 3 users give (49.99 - 19.99) * 100 / 49.99 = 60.01, returned as 60; 30
            // users give 19.5 * 100 / 33.49 = 58.2, returned as 58.
            int DiscountPercent = (int)((UnitPrice - UpgUnitPrice) * 100.0 / UnitPrice);
            return DiscountPercent;
        }

        /// <summary>
        /// Works in three stages: it picks a per-user price from the user-count band, fills PI
        /// according to the edition, then applies a percentage discount. The UpgradePrice path
        /// ignores Academic and uses the upgrade figures; otherwise Academic selects the ProAcd
        /// column.
        /// </summary>
        public static PaymentInfo GetPaymentInfo(ProductEdition Edition, bool Academic, int UserCount, bool WithTrial, bool Yearly, bool UpgradePrice = false, Double Discount = 0.0)
        {
            PaymentInfo PI = new PaymentInfo();

            Double UnitPrice = 0;
            // Holds the premium quote that the prof-with-trial case copies its recurring terms
            // from.
            PaymentInfo ProfPI = null;
            // Set to 9.99 in every band of the list-price branch. In the UpgradePrice branch it
            // stays 0.0, so a team quote built that way has a unit price of 0.
            Double ProfTeamPrice = 0.0;

            if (UpgradePrice)
            {
                // Following is the upgrade special offer for trial upgrades
                if (UserCount < 5)
                {
                    UnitPrice = 19.99;
                }
                else if (UserCount < 10)
                {
                    UnitPrice = 17.99;
                }
                else if (UserCount < 25)
                {
                    UnitPrice = 15.99;
                }
                else if (UserCount < 50)
                {
                    UnitPrice = 13.99;
                }
                else if (UserCount < 150)
                {
                    UnitPrice = 11.99;
                }
                else
                {
                    UnitPrice = 9.99;
                }
            }
            else
            {
                if (UserCount < 5)
                {
                    if (Academic)
                        UnitPrice = Common.ProAcd1_4;
                    else
                        UnitPrice = Common.Pro1_4;

                    ProfTeamPrice = 9.99;
                }
                else if (UserCount < 10)
                {
                    if (Academic)
                        UnitPrice = Common.ProAcd5_9;
                    else
                        UnitPrice = Common.Pro5_9;

                    ProfTeamPrice = 9.99;
                }
                else if (UserCount < 25)
                {
                    if (Academic)
                        UnitPrice = Common.ProAcd10_24;
                    else
                        UnitPrice = Common.Pro10_24;

                    ProfTeamPrice = 9.99;
                }
                else if (UserCount < 50)
                {
                    if (Academic)
                        UnitPrice = Common.ProAcd25_49;
                    else
                        UnitPrice = Common.Pro25_49;

                    ProfTeamPrice = 9.99;
                }
                else if (UserCount < 150)
                {
                    if (Academic)
                        UnitPrice = Common.ProAcd50_149;
                    else
                        UnitPrice = Common.Pro50_149;

                    ProfTeamPrice = 9.99;
                }
                else
                {
                    if (Academic)
                        UnitPrice = Common.ProAcd150;
                    else
                        UnitPrice = Common.Pro150;

                    ProfTeamPrice = 9.99;
                }
            }

            // Any edition not matched by a case below leaves PI at its field initializers,
            // although the discount step still runs on those zero amounts.
            switch (Edition)
            {
                case ProductEdition.prof:

                    PI.RecurringAmount = 0.99;
                    PI.RecurringPeriod = "NONE";
                    PI.UnitDesc = "Per User";
                    PI.UnitPrice = UnitPrice;
                    // A one-off charge for all seats: 3 list-price users at 49.99 give 149.97.
                    PI.UpfrontAmount = PI.UnitPrice * UserCount;
                    PI.StartInDays = 3000;

                    // With a trial, the recurring terms come from a premium quote for the same
                    // users. The nested call passes WithTrial false, so it cannot recurse again,
                    // and Discount 0.0, so the discount below is applied only once, to this quote.
                    if (WithTrial == true)
                    {
                        ProfPI = GetPaymentInfo(ProductEdition.prem, Academic, UserCount, false, true, UpgradePrice, 0.0);
                        PI.StartInDays = 365;

                        PI.RecurringAmount = ProfPI.RecurringAmount;
                        PI.RecurringPeriod = ProfPI.RecurringPeriod;
                    }
                break;

                case ProductEdition.prem:
                    // Premium bills the 20% annual markup yearly. For 3 non-academic users this
                    // gives 59.99 per user, and 179.97 as both the upfront and the recurring
                    // amount.
                    PI.UnitPrice = AnnualPrice(UnitPrice);
                    PI.RecurringAmount = PI.UnitPrice * UserCount;
                    PI.RecurringPeriod = "YEAR";
                                        
                    PI.UnitDesc = "Per User / Year";
                    PI.UpfrontAmount = PI.RecurringAmount; 
                    PI.StartInDays = 365;

                break;

                case ProductEdition.team:
                    if (Yearly)
                    {
                            // The yearly team price is twelve months less 10%, truncated to cents:
                            // 9.99 * 12 * 0.9 = 107.892, times 100 truncates to 10789, so the
                            // price is 107.89 per user.
                            int yprice = (int)((ProfTeamPrice * 12.0 * 0.9) * 100);
                            PI.RecurringPeriod = "YEAR";
                            PI.UnitPrice = ((double)yprice / 100.0);
                    }
                    else
                    {
                            PI.RecurringPeriod = "MONT";
                            PI.UnitPrice = ProfTeamPrice;
                    }
                    PI.RecurringAmount = PI.UnitPrice * UserCount;
                    PI.UnitDesc = "Per User / Year";
                    // Team takes a fixed 0.01 upfront amount whatever the user count, with a
                    // StartInDays of 30.
                    PI.UpfrontAmount = 0.01;
                    PI.StartInDays = 30;

                break;
            }

            // Discount is a percentage, and values at or below 0.1 are ignored. Example: Discount
            // 20 on a recurring amount of 179.97 gives 179.97 * 0.8 = 143.976, rounded to 143.98.
            if (Discount > 0.1)  //if 0.01  (01% --> 0.01)
            {
                PI.RecurringAmount *= (double)(1.0 - Discount/100);
                PI.UnitPrice    *= (double)(1.0 - Discount/100);
                PI.UpfrontAmount *= (double)(1.0 - Discount / 100);

                // Rounding to cents happens only on this path; undiscounted totals such as 49.99 *
                // 3 keep whatever binary fraction the multiplication produced.
                PI.RecurringAmount = Math.Round(PI.RecurringAmount, 2);
                PI.UnitPrice = Math.Round(PI.UnitPrice, 2);
                PI.UpfrontAmount = Math.Round(PI.UpfrontAmount, 2);
            }

            return PI;
        }

        //this  must be GUID not Cluster Setting
        public static readonly Guid Atmos1ServiceGuid = new Guid("{F5C75FF3-EC1F-487B-AE96-E5AD148DDDE1}");

        //this could be cluster setting.
        public static readonly Guid NameSpaceServiceGuid = new Guid("{AEEF8314-F40A-4115-8393-9A04DDB125A0}");
        public static readonly Guid VelteZoGuid = new Guid("{9b15b8cf-3299-40f2-92d2-9f4b60235ac1}");
        public static readonly Guid ClusterSettingId = new Guid("{2CD45C43-114F-406C-998C-C6B477148FC3}");
        public static readonly Guid ClusterSettingBrandingId = new Guid("{782BB769-848B-4AC8-9A51-6924A3790B14}");
        public static readonly Guid AllUsersGroupGuid = new Guid("{4A752142-ACC7-4bfb-B25D-1F36E73E0024}");
        public static readonly Guid ByocSignupInfoGuid = new Guid("{D566F1C9-1B64-495e-891D-2A1FDD85E600}");

        //Plugin coniguration id.
        public static readonly string TenantStorageRootStr = "D8F45A62-81AA-49D8-AB63-7A0BA7CC682E";

        public static readonly Guid AzurePlugin = new Guid("{A131568B-3935-440B-BDC2-FD4CBB7D15AA}");
        public static readonly Guid GooglePlugin = new Guid("{4AA3B40C-804F-479F-B89E-4A9703ACDBE9}");
        public static readonly Guid OpenStackPlugin = new Guid("{7D063939-6D4A-4360-A84D-0835F145A0EA}");
        public static readonly Guid S3ClonePlugin = new Guid("{F481003A-FF6F-432D-89CA-2E28093431C2}");
        public static readonly Guid ShareFilePlugin = new Guid("{EA60872B-9FE8-4F03-8A8B-C7123DC8360B}");

        // Following are the GUIDs for the New Plugins
        public static readonly Guid NivanixPlugin = new Guid("{FEC1CEED-C87D-4957-A07F-870C5BF1CD07}");
        
        public static readonly Guid HomeStorageServiceGuid = new Guid("{41ED6C26-D5F8-424F-A311-BB4FF88140E5}");
        /// <summary>
        /// Returns the GUID in the default Guid.ToString form: lowercase hex with hyphens and no
        /// braces.
        /// </summary>
        public static String HomeStorageServiceString
        {
            get
            {
                return HomeStorageServiceGuid.ToString();
            }
        }

        public static readonly Guid ShareFolderServiceGuid= new Guid("12D56FBD-B7FC-48B9-8B11-6B989BDFB572");

        //the folderguid id.
        public static readonly string PeerShareFolderGuidString = "69A884C0-9F3B-4736-AF57-CCA7C3CDC1B8";
        public static readonly string RecentFolderGuidString = "ACBCC443-8F37-42EE-B2F2-7B9F222E4602";
        public static readonly string SearchFolderGuidString = "4A1ADDAD-93CF-4F43-A7F3-D1036A522665";

        /// <summary>
        /// Numeric service type codes; each value is distinct, so a single equality test identifies
        /// one.
        /// </summary>
        public const int ServiceType_Main = 9;
        public const int ServiceType_HomeDir = 8;
        public const int ServiceType_ShareDir= 7;
        public const int ServiceType_Others = 0;
        public const int ServiceType_Attached = 101;
        public const int ServiceType_GIT = 102;

        /// <summary>
        /// Quota_Unlimited and ResellerSale_CreditLine are both 0, so a bare 0 cannot tell them
        /// apart; compare each only within its own group.
        /// </summary>
        public const int Quota_Unlimited = 0;
        public const int ResellerSale_CreditLine = 0;
        public const int ResellerSale_SelfPaid = 1;
        public const int ResellerSale_Referral = 2;

        // WB 4.8 change, since we are now allowing bring your own cloud, adding more options for plugin selection
        public const string BYOC0 = "Google Cloud Storage";
        /// <summary>
        /// Human-readable names numbered BYOC0 to BYOC21. This class holds no mapping between them
        /// and the short identifiers in the next group, so any translation between the two lists
        /// has to be done by the caller.
        /// </summary>
        public const string BYOC1 = "Amazon S3";
        public const string BYOC2 = "Amazon S3 Compatible";
        public const string BYOC3 = "Rackspace Cloud Files US";
        public const string BYOC4 = "Rackspace Cloud Files UK";
        public const string BYOC5 = "Internap XipCloud";
        public const string BYOC6 = "Open Stack";
        public const string BYOC7 = "HP Cloud";
        public const string BYOC8 = "EMC Atmos 1.x";
        public const string BYOC9 = "Citrix ShareFile";
        public const string BYOC10 = "Microsoft Azure Blob";
        public const string BYOC11 = "Brasavex";
        public const string BYOC12 = "EMC Atmos 2.x";
        public const string BYOC13 = "HPCloud Storage";
        public const string BYOC14 = "Google Drive";
        public const string BYOC15 = "IBM SmartCloud Object Storage";
        public const string BYOC16 = "Open Stack (KeyStone 2.0/3.0)";
        public const string BYOC17 = "Microsoft OneDrive";
        public const string BYOC18 = "Amazon S3 (GovCloud)";
        public const string BYOC19 = "Box.com";
        public const string BYOC20 = "WebDav";
        public const string BYOC21 = "Wasabi Storage";

        // WB 4.8 changes
        public const string BYOC_GOOGLE = "GSD";
        /// <summary>
        /// Short identifier strings. Two are mixed case and the rest upper case, so ordinary string
        /// equality against them is case-sensitive.
        /// </summary>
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
        public const string BYOC_WASABI = "Wasabi";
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



        /// <summary>
        /// Fixed GUID strings used as type identifiers; keep them unchanged so that values compared
        /// against them still match.
        /// </summary>
        public const string LDAP_TEAM_USER = "569E5E4B-A5A2-4305-BADC-2815ED469D2A";
        public const string LDAP_ENT_USER = "18C17928-BD40-4ABC-ADD3-D90BD2D4AF37";
        public const string LDAP_ADS_USER = "19DEA6B4-2167-4E35-8A21-703ED3CC196E";
        public const string LDAP_DEFAULT_USER = "9379F3BF-16C4-4B24-8FF7-5164142F0A47";
        public const string LDAP_LEGACY_AD_USER = "EC37CFCB-3D31-46B8-BB17-FF1D54E7CFAB";

        public const string STORAGE_FILESVR = "F98CC6A0-78EA-4B31-AD79-F4F493AA340C";
        public const string STORAGE_ALIAS = "EC598600-9C74-4D65-887B-6ECB75A80A17";
        public const string STORAGE_GIT = "D6C14CE3-9C2A-4A10-BAA9-AA22B69CFFE0";

        // Policy type ids
        public const string POLICY_NO_DOWNLOAD = "4AD47DFE-E290-453C-A1C7-6799B0394C1F";

        public const String TenantRoot = "73659E5F-F5F0-4D49-A637-B47A73515D72";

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
        public const double S50U_BYWC= 195.99;
        public const double S100U_BYWC = 299.99;
        public const double S200U_BYWC = 329.99;
        
        public const double S50G = 14.99; //this is price for Bring your own config
        public const double S200G = 59.99;//this is price for Bring your own config
        public const double S500G = 149.99;//this is price for Bring your own config
        public const double ExtraUser = 4.99;
        public const double Extra10GB = 2.99;

        //<service_storage>
        public const string StorageDescriptorTag = "service_storage";
        /// <summary>
        /// Changing any of these values changes the tag that every user of the constant reads or
        /// writes.
        /// </summary>
        public const string AccountInfoTag = "acct_info";
        public const string TwoFactorTag = "two_factor";
        public const string PartnerInfoTag = "partner_info";
        public const string FolderPermissionTag = "folder_acls";
        public const string FolderSubscription = "folder_subscription";
        public const string GroupPolicyTag = "group_policy";
        public const string ClusterSettingsTag = "cluster_settings";
        public const string GroupTag = "group";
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
        public const string WEB_NODES = "web_nodes";   // REST call server IP addresses, DNS names
        public const string StarTrialTime = "cluster_info";
        public const string EntProfileId = "ent_profileid";
        public const string Zones = "zones";
        public const string PendingDeleteStorage = "pending_delete_storage";

        public const string RecurringProfile = "recurring_profile";
        public const string LeftoverUserPlan = "left_over";

        public const string OneTimeTicket = "one_time_ticket";
        public const string ShareAttr = "peer_share_attr";

        public const string LDAP_DOMAINS = "ldap_domains";
        public const string BackupSettings = "backup_settings";

        /// <summary>
        /// Character pools for GenerateCompliantPassword. _symbols holds 31 characters, with the
        /// escaped backslash counting as one, so requiring all four pools gives a pool of 26 + 26 +
        /// 10 + 31 = 93.
        /// </summary>
        static string _symbols = "~!@#$%^&*_-+=`|\\(){}[]:;'<>,.?/";
        static string _numbers = "0123456789";
        static string _uprLetters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        static string _lwrLetters = "abcdefghijklmnopqrstuvwxyz";

        /// <summary>
        /// Seeded from the low 32 bits of the clock ticks; the password helpers below draw from
        /// _secureRng, not from this.
        /// </summary>
        public static Random rand = new Random((int)(DateTime.Now.Ticks));

        /// <summary>
        /// One shared generator; every SecureNext call draws its bytes from it.
        /// </summary>
        static readonly RandomNumberGenerator _secureRng = RandomNumberGenerator.Create();

        // cryptographically strong replacement for Random.Next(minValue, maxValue)
        static int SecureNext(int minValue, int maxValue)
        {
            // Empty or reversed ranges return minValue without drawing. Otherwise values at or
            // above limit are redrawn so that every result is equally likely. For a range of 10,
            // uint.MaxValue % 10 is 5, so limit is 4294967290, and the accepted values split
            // evenly into 10 residues.
            if (maxValue <= minValue) return minValue;
            uint range = (uint)(maxValue - minValue);
            uint limit = uint.MaxValue - (uint.MaxValue % range);
            byte[] buf = new byte[4];
            uint value;
            do
            {
                _secureRng.GetBytes(buf);
                value = BitConverter.ToUInt32(buf, 0);
            } while (value >= limit);
            // The result lies in [minValue, maxValue), matching the contract of Random.Next.
            return (int)(minValue + value % range);
        }

        /// <summary>
        /// A length of 2 or less becomes 6. Each position independently becomes a digit with
        /// probability numCount/len and otherwise a letter, so numCount sets an expected digit
        /// count, not an exact one. With len 8 and numCount 2, each character has a 2-in-8 chance
        /// of being a digit. A numCount of len or more yields only digits, and 0 or less yields
        /// only letters.
        /// </summary>
        public static string GeneratePassword(int len, int numCount)
        {
            StringBuilder sb = new StringBuilder();
            if (len <= 2)
            {
                len = 6;    //reset to 6 for safety
            }
        
            for (int i = 0; i < len; i++)
            {
                int j = SecureNext(0, len);
                if (j < numCount)
                {
                    j = SecureNext(0, 10);
                    sb.Append(j);
                }
                else
                {
                    // An even split between lowercase (97 is 'a') and uppercase (65 is 'A'), each
                    // letter drawn uniformly from 26.
                    j = SecureNext(0, 100);
                    if (j < 50)
                    {
                        j = SecureNext(0, 26);
                        char c = (char) (97 + j);
                        sb.Append(c);
                    }
                    else
                    {
                        j = SecureNext(0, 26);
                        char c = (char)(65+j);
                        sb.Append(c);
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns one character of the input as a string, each position equally likely. An empty
        /// input makes SecureNext return 0, and the indexing then throws IndexOutOfRangeException.
        /// </summary>
        public static string ExtractRandomChar(string possibleCharsStr)
        {
            char[] possibleChars = possibleCharsStr.ToCharArray();
            int rndOffset = SecureNext(0, possibleChars.Length);
            return possibleChars[rndOffset].ToString();
        }


        /// <summary>
        /// Fisher-Yates shuffle done in place, so the caller's array is reordered, then joined with
        /// no separator. SecureNext(0, n--) draws k from the old n and then decrements, so k can
        /// equal the slot being filled and an element may stay where it is. An empty or one-item
        /// array is joined unchanged.
        /// </summary>
        public static string ShuffleStrArr(string[] arr)
        {
            // Knuth shuffle algorithm
            int n = arr.Length;
            while (n > 1)
            {
                int k = SecureNext(0, n--);
                string temp = arr[n];
                arr[n] = arr[k];
                arr[k] = temp;
            }
            return string.Join("", arr);
        }


        /// <summary>
        /// Takes one random character from each required pool, fills the remaining length from the
        /// union of those pools, then shuffles so the forced characters land at random positions.
        /// Example: len 8 with uppercase and numbers gives 2 forced characters plus 6 drawn from
        /// 36. With no pool required, every character comes from the lowercase letters.
        /// </summary>
        public static string GenerateCompliantPassword(int len, bool uCaseRequired, bool lCaseRequired, bool numRequired, bool symbolRequired)
        {
            // A zero or negative length becomes 8.
            if (len <= 0) len = 8;

            List<string> chosenChars = new List<string>();
            string charsToPickFrom = "";

            if (uCaseRequired)
            {
                charsToPickFrom += _uprLetters;
                chosenChars.Add(ExtractRandomChar(_uprLetters));
            }

            if (lCaseRequired)
            {
                charsToPickFrom += _lwrLetters;
                chosenChars.Add(ExtractRandomChar(_lwrLetters));
            }

            if (numRequired)
            {
                charsToPickFrom += _numbers;
                chosenChars.Add(ExtractRandomChar(_numbers));
            }

            if (symbolRequired)
            {
                charsToPickFrom += _symbols;
                chosenChars.Add(ExtractRandomChar(_symbols));
            }

            // If len is smaller than the number of required pools, len goes negative, the fill
            // loop does not run, and the result is longer than requested: len 2 with all four
            // pools required returns 4 characters.
            len -= chosenChars.Count;       // subtract the length of rand chars added from the starting check

            if (charsToPickFrom == "")
            {
                charsToPickFrom = _lwrLetters;      //return lower case
            }

            for (int j = 0; j < len; j++)
            {
                chosenChars.Add(ExtractRandomChar(charsToPickFrom));
            }

            return ShuffleStrArr(chosenChars.ToArray());
        }


    }


    /// <summary>
    /// Data-contract type with an empty namespace; the DataMember Order values fix the element
    /// order in data-contract serialization.
    /// </summary>
    [DataContract(Namespace = "")]
    public class TallanorGroup
    {
        string _groupName;
        string _groupId;

        [DataMember(Order = 0)]
        public string GroupName
        {
            get { return _groupName; }
            set { _groupName = value; }
        }

        [DataMember(Order = 1)]
        public string GroupId
        {
            get { return _groupId; }
            set { _groupId = value; }
        }

        /// <summary>
        /// Users and Sid start as empty strings while Email and UPN start as null, so a missing
        /// value has to be tested differently on each.
        /// </summary>
        string _Users = "";
        [DataMember(Order = 2)]
        public string Users
        {
            get { return _Users; }
            set { _Users = value; }
        }

        string _Sid = "";
        [DataMember(Order = 3)]
        public string Sid
        {
            get
            {
                return _Sid;
            }
            set
            {
                _Sid = value;
            }
        }

        string _Email = null;

        [DataMember(Order = 4)]
        public string Email
        {
            get { return _Email; }
            set { _Email = value; }
        }

        string _UPN = null;

        [DataMember(Order = 5)]
        public string UPN
        {
            get { return _UPN; }
            set { _UPN = value; }
        }

        bool _IsAdGroup = false;
        [DataMember(Order = 5)]
        public bool IsAdGroup
        {
            get { return _IsAdGroup; }
            set { _IsAdGroup = value; }
        }


        /// <summary>
        /// Reads group fields from XML. Each ".//Tag" searches only beneath the given node, so with
        /// several groups in one document each call takes its own group's values. Missing tags
        /// keep the current value.
        /// </summary>
        public void FromXML(XmlNode node)
        {
            // Only GroupName, GroupId, Users and Sid are read; Email, UPN and IsAdGroup keep
            // whatever they held. Each tag is looked up twice, once to count and once to read. Any
            // exception during the read is swallowed, which leaves that field unchanged.
            string aTag = String.Empty;

            aTag = ".//GroupName";
            if (node.SelectNodes(aTag).Count > 0)
            {
                try
                {
                    GroupName = node.SelectNodes(aTag)[0].InnerText;
                }
                catch (System.Exception)
                {
                }
            }

            aTag = ".//GroupId";
            if (node.SelectNodes(aTag).Count > 0)
            {
                try
                {
                    GroupId = node.SelectNodes(aTag)[0].InnerText;
                }
                catch (System.Exception)
                {
                }
            }

            aTag = ".//Users";
            if (node.SelectNodes(aTag).Count > 0)
            {
                try
                {
                    Users = node.SelectNodes(aTag)[0].InnerText;
                }
                catch (System.Exception)
                {
                }
            }

            aTag = ".//Sid";
            if (node.SelectNodes(aTag).Count > 0)
            {
                try
                {
                    Sid = node.SelectNodes(aTag)[0].InnerText;
                }
                catch (System.Exception)
                {
                }
            }
        }
    }
    /// <summary>
    /// One object's rights held as four booleans. Each flag is exposed as a "Checked"-or-empty
    /// string, and AclFlags gives all four as one combined GladAclFlags mask.
    /// </summary>
    [DataContract(Namespace = "")]
    public class TallanorRoleRight
    {
        /// <summary>
        /// The backing fields are public, so code can bypass the properties; the copy constructor
        /// reads them directly.
        /// </summary>
        public string _objectName;
        public string _objectPath;
        public string _id;

        [DataMember(Order = 0)]
        public string ObjectName
        {
            get { return _objectName; }
            set { _objectName = value; }
        }

        [DataMember(Order = 1)]
        public string ObjectPath
        {
            get { return _objectPath; }
            set { _objectPath = value; }
        }

        public bool _view = false;

        [DataMember(Order = 2)]
        public bool View
        {
            get { return _view; }
            set { _view = value; }
        }

        public bool _add = false;
        [DataMember(Order = 3)]
        public bool Add
        {
            get { return _add; }
            set { _add = value; }
        }

        public bool _edit = false;
        [DataMember(Order = 4)]
        public bool Edit
        {
            get { return _edit; }
            set { _edit = value; }
        }

        public bool _delete = false;
        [DataMember(Order = 5)]
        public bool Delete
        {
            get { return _delete; }
            set { _delete = value; }
        }

        [DataMember(Order=6)]
        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// Returns "Checked" when the flag is set and an empty string otherwise; the other three
        /// properties behave the same for their flags.
        /// </summary>
        public string ViewChecked
        {
            get
            {
                if (_view) return "Checked";
                return "";
            }
        }

        public string AddChecked
        {
            get
            {
                if (_add) return "Checked";
                return "";
            }
        }

        public string EditChecked
        {
            get
            {
                if (_edit) return "Checked";
                return "";
            }
        }

        public string DeleteChecked
        {
            get
            {
                if (_delete) return "Checked";
                return "";
            }
        }

        /// <summary>
        /// Example: View and Delete set gives 0x0001 | 0x0008 = 0x0009.
        /// </summary>
        public UInt32 AclFlags
        {
            get
            {
                UInt32 f = 0;
                if (View) f |= GladAclFlags.GLAD_ACL_READ;
                if (Add) f |= GladAclFlags.GLAD_ACL_WRITE;
                if (Edit) f |= GladAclFlags.GLAD_ACL_EDIT;
                if (Delete) f |= GladAclFlags.GLAD_ACL_DELETE;
                return f;
            }
        }
        
        /// <summary>
        /// All four rights start false.
        /// </summary>
        public TallanorRoleRight(string name, string path, string id)
        {
            _objectName = name;
            _objectPath = path;
            _id = id;
        }

        /// <summary>
        /// Copies every field, including the four rights, into a new object, so later changes to
        /// either one leave the other as it was.
        /// </summary>
        public TallanorRoleRight(TallanorRoleRight gr)
        {
            _objectName = gr._objectName;
            _objectPath = gr._objectPath;
            _view = gr._view;
            _add = gr._add;
            _edit= gr.Edit;
            _delete = gr._delete;
            _id = gr._id;
        }

        /// <summary>
        /// OR-merge: rights set in r are added and rights already set here are never cleared, so
        /// merging several roles yields their union. Example: View set here plus Delete set in r
        /// leaves both View and Delete set.
        /// </summary>
        public void MergeRoleRights(TallanorRoleRight r)
        {
            if (r.View) View = true;
            if (r.Add) Add = true;
            if (r.Edit) Edit = true;
            if (r.Delete) Delete = true;
        }
    }

    /// <summary>
    /// Adds a list of SingleUser objects to the group. The list starts empty and is not kept in
    /// step with the inherited Users string.
    /// </summary>
    public class TallanorGroupWithUser : TallanorGroup
    {
        public List<SingleUser> m_Users = new List<SingleUser>();
    }

    /// <summary>
    /// Per-session storage context holding a token and a descriptor. Every descriptor-backed
    /// property returns null (or 0 for port) while no descriptor is set.
    /// </summary>
    public class StorageInfo
    {
        /// <summary>
        /// Set only by the two-argument constructor; Token has no setter.
        /// </summary>
        string token = null;
        public string username;
        public string ipaddr;
        string ltoken = null;
        string sid = null;
        bool checkacl = false;
	    VelteZoDescriptor gsd = null;

        DateTime granttime;

        /// <summary>
        /// Starts at construction and moves forward on each Touch; TokenDays measures from it.
        /// </summary>
        DateTime accesstime;
        public long userid;

        public string Token
        {
            get
            {
                
                return token;
            }
        }

        public string LdapToken
        {
            get
            {
                return ltoken;
            }

            set
            {
                ltoken = value;
            }
        }

        public string Sid
        {
            get
            {
                return sid;
            }
            set
            {
                sid = value;
            }
        }

        public bool CheckAcl
        {
            get
            {
                return checkacl;
            }

            set
            {
                checkacl = value;
            }
        }

        // if acl bypass user is true, use default S3 access key to access the bucket
        public bool UseDefaultConfigAccout { get; set; }


        public VelteZoDescriptor GSD
        {
            get
            {
                return gsd;
            }
            set
            {
                gsd = value;
            }
        }

        /// <summary>
        /// appkey and accesskey return the same AccessKeyId, and appname and bucket return the same
        /// Bucket.
        /// </summary>
        public string appkey
        {
            get
            {
                if (gsd == null) return null;
                return gsd.AccessKeyId;
            }
        }

        public string appname
        {
            get
            {
                if (gsd == null) return null;
                return gsd.Bucket;
            }
        }

        public string storageusername
        {
            get
            {
                if (gsd == null) return null;
                return gsd.UserName;
            }
        }

        //Following are the new syntax
        public string accesskey
        {
            get
            {
                if (gsd == null) return null;
                return gsd.AccessKeyId;
            }
        }

        public string secretkey
        {
            get
            {
                if (gsd == null) return null;
                return gsd.SecretKey;
            }
        }

        public string bucket
        {
            get
            {
                if (gsd == null) return null;
                return gsd.Bucket;
            }
        }

        public string folder
        {
            get
            {
                if (gsd == null) return null;
                return gsd.Folder;
            }
        }

        public string accesspoint
        {
            get
            {
                if (gsd == null) return null;
                return gsd.AccessPoint;
            }
        }

        public string storageregion
        {
            get
            {
                if (gsd == null) return null;
                return gsd.StorageRegion;
            }
        }

        public string SavedUserName
        {
            get;
            set;
        }

        public string SavedSecretKey
        {
            get;
            set;
        }

        /// <summary>
        /// Parses AccessPoint as an absolute URI. Without an explicit port, Uri reports the
        /// scheme's default, so an https address gives 443. An unparsable value is traced and
        /// yields 0.
        /// </summary>
        public int port
        {
            get
            {
                if (gsd == null) return 0;
                if (gsd.AccessPoint == null) return 0;
                try
                {
                    Uri u = new Uri(gsd.AccessPoint);
                    return u.Port;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                    return 0;
                }
            }
        }

        public void Touch()
        {
            accesstime = DateTime.Now;
        }

        /// <summary>
        /// Days since the last Touch or since construction, as a fraction: 36 hours gives 1.5.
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

        public StorageInfo(string _token, VelteZoDescriptor _gsd)
        {
            token = _token;
            gsd = _gsd;

            granttime = DateTime.Now;
            accesstime = DateTime.Now;
        }

        //make a key
        public string CacheKey()
        {
            // Joins the access point, or "default" when it is null or empty, with the access key.
            // Access point "ap1" and key "k1" give "ap1-k1"; with no access point the result is
            // "default-k1". With no descriptor, accesskey is null and concatenation treats it as
            // empty, giving "default-".
            string key = null;

            if (String.IsNullOrEmpty(accesspoint))
            {
                key = "default";
            }
            else
            {
                key = accesspoint;
            }


            key = key + "-" + accesskey;
            return key;
        }

        /// <summary>
        /// Format is hp-{accesskey}:{username}; key "k1" and username "u1" give "hp-k1:u1".
        /// </summary>
        public string HPCloudCacheKey()
        {
            string key = null;

            key = String.Format("hp-{0}:{1}", accesskey, username);
            return key;
        }

        /// <summary>
        /// 4.8.9 Change
        /// </summary>
        public bool NoTrashCan { get; set; }
    }
    /// <summary>
    /// Base for classes round-tripped through XmlSerializer using their runtime type. XmlSerializer
    /// always builds a new instance rather than filling an existing one, so subclasses supply
    /// CopyFields to move the data from that instance onto this one.
    /// </summary>
    public abstract class XMLBaseObject
    {
        /// <summary>
        /// Holds the last XML text passed to fromXml or produced by toRawXml.
        /// </summary>
        string _rawxml = null;

        /// <summary>
        /// Receives an instance of this object's runtime type; an implementation casts it and
        /// copies the fields it needs.
        /// </summary>
        public abstract void CopyFields(object o1);

        /// <summary>
        /// Serializes with an empty prefix-to-namespace mapping, which stops XmlSerializer from
        /// adding its default xsi and xsd declarations. It writes UTF-8 into memory, rewinds the
        /// stream and reads the text back.
        /// </summary>
        public virtual string toXml()
        {
            string s = null;
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
		    
            ns.Add("", "");	
		    XmlSerializer ser = new XmlSerializer(this.GetType());
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                using (XmlTextWriter w = new XmlTextWriter(ms, Encoding.UTF8))
                {
                    ser.Serialize(w, this, ns);
                    w.Flush();
                    ms.Seek(0, System.IO.SeekOrigin.Begin);
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(ms))
                    {
                        s = reader.ReadToEnd();
                        reader.Close();
                    }
                }
            }
            return s;
        }

        public void toRawXml()
        {
            _rawxml = toXml();
        }

        /// <summary>
        /// The empty default namespace matches the unqualified output of toXml. The string is
        /// re-encoded as UTF-8 in memory before deserializing; malformed XML makes Deserialize
        /// throw InvalidOperationException, which fromXml catches.
        /// </summary>
        protected object fromXml_Internal(string s)
        {
            XmlSerializer ser = new XmlSerializer(this.GetType(), "");

            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(ms, Encoding.UTF8))
                {
                    writer.Write(s);
                    writer.Flush();
                    ms.Seek(0, System.IO.SeekOrigin.Begin);
                    return (ser.Deserialize(ms));
                }
            }
        }

        /// <summary>
        /// XmlIgnore keeps the cached text out of the serialized output.
        /// </summary>
        [XmlIgnore]
        public String RawXml
        {
            get { return _rawxml; }
        }
        /// <summary>
        /// Stores the raw text before parsing, so RawXml holds the input even when parsing fails;
        /// on failure the error is traced and the fields are left as they were. A null result skips
        /// CopyFields.
        /// </summary>
        public virtual void fromXml(string s)
        {
            _rawxml = s;
            try
            {
                object o = fromXml_Internal(s);
                if (o != null)
                {
                    CopyFields(o);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }
        }
    }

    //Following are some security and ACL related classes

    public class ACE
    {
        //Flags
        public bool CanRead = true;
        /// <summary>
        /// Both rights default to true, so a new ACE grants read and write until one is cleared.
        /// </summary>
        public bool CanWrite = true;
    }
}
