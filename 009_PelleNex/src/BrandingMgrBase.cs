namespace PelleNex
{
    /// <summary>
    /// Branding values are static, so one set of strings is shared by the whole process. Every
    /// property is null until something sets it.
    /// </summary>
    public class BrandingMgrBase : CommonDefs
    {
        //language id
        protected static string mLangId;
        //product name
        static public string ProductName
        {
            // A plain auto-property with no checks; any value, null included, is kept as is.
            get;
            set;
        }
        //drive label
        static public string DriveLabel
        {
            get;
            set;
        }
        //company URL
        static public string CompanyURL
        {
            get;
            set;
        }
        //support URL
        static public string SupportURL
        {
            get;
            set;
        }

        //login label
        static public string LoginLabel
        {
            get;
            set;
        }

        //user name label
        static public string UserNameLabel
        {
            get;
            set;
        }
        //access point label
        static public string AccessPointLabel
        {
            get;
            set;
        }
        //password label
        static public string PasswordLabel
        {
            get;
            set;
        }
        //proxy setup label
        static public string ProxySetupLabel
        {
            get;
            set;
        }
        //SSO label
        static public string SSOLabel
        {
            get;
            set;
        }
        //SSO link
        static public string SSOLink
        {
            // Kept as a string; nothing here checks that it is a valid link.
            get;
            set;
        }
        //auto login label
        static public string AutoLoginLabel
        {
            get;
            set;
        }
        //signin password label
        static public string SigninPasswordLabel
        {
            get;
            set;
        }
        //signin user name label
        static public string SigninUserNameLabel
        {
            get;
            set;
        }
        //cancel label
        static public string CancelLabel
        {
            get;
            set;
        }
        //product icon
        static public string ProductIcon
        {
            get;
            set;
        }
        //drive icon
        static public string DriveIcon
        {
            get;
            set;
        }
        //product ColodCode
        static public string ProductColodCode
        {
            get;
            set;
        }
        //systray icon config file folder
        static public string SysTrayIconLoc
        {
            // Holds a folder location, not an icon; the icon config file is read from there by
            // other code.
            get;
            set;
        }
        //drive icon ColodCode config file folder
        static public string DriveIconLoc
        {
            get;
            set;
        }
        //application icon config file folder
        static public string ApplicationIconLoc
        {
            get;
            set;
        }
    }
}
