// Written from its caller (AccountLogin): the SDK's settings class was not in the repository.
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
    }
}
