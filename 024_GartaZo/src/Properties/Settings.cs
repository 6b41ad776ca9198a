using System.Configuration;

namespace GartaZo.Properties
{
    /// <summary>
    /// Application settings of the SDK, read from the host's config file
    /// (applicationSettings/GartaZo.Properties.Settings).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default { get { return defaultInstance; } }

        /// <summary>
        /// Service endpoint used when the caller names none.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("http://127.0.0.1")]
        public string ApiEndpoint { get { return (string)this["ApiEndpoint"]; } }

        /// <summary>
        /// Address of the SOAP file-system service (WSIMFS.IMFS).
        /// </summary>
        [ApplicationScopedSetting]
        [SpecialSetting(SpecialSetting.WebServiceUrl)]
        [DefaultSettingValue("http://127.0.0.1/ws/IMFS.asmx")]
        public string GartaZo_WSIMFS_IMFS { get { return (string)this["GartaZo_WSIMFS_IMFS"]; } }

        /// <summary>
        /// Address of the SOAP transfer service (WSTransfer.Transfer); uploads replace its host
        /// with the upload node's.
        /// </summary>
        [ApplicationScopedSetting]
        [SpecialSetting(SpecialSetting.WebServiceUrl)]
        [DefaultSettingValue("http://127.0.0.1/ws/Transfer.asmx")]
        public string GartaZo_WSTransfer_Transfer { get { return (string)this["GartaZo_WSTransfer_Transfer"]; } }
    }
}
