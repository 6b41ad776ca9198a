using System;
using System.Configuration;

namespace user
{
    /// <summary>
    /// Secret settings: kept in the cluster settings under tag cluster_factory with name and value
    /// encrypted (AccessTicket, IncludeTrailingNull), as the release admin page stores them; a
    /// setting not stored there is read from appSettings.
    /// </summary>
    public class SecureWebConfigSettings
    {
        public static string GetSetting(string name)
        {
            string value = null;
            try
            {
                value = ClusterSettings.GetSingleSetting(AccessTicket.Encrypt(name, EncryptOption.IncludeTrailingNull), "cluster_factory");
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[SecureWebConfigSettings]GetSetting:" + name + "," + e.Message);
            }
            if (!string.IsNullOrEmpty(value))
                return AccessTicket.Decrypt(value, 1).TrimEnd('\0');
            return ConfigurationManager.AppSettings[name];
        }
    }
}
