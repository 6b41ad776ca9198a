using System;
using VelteZo;

namespace user
{
    /// <summary>
    /// Renewed refresh tokens are kept per storage descriptor Guid in cluster user settings under a
    /// fixed name and tag. Each method throws when the Guid string is not a valid Guid.
    /// </summary>
    public static class SharePointTokenOverride
    {
        private const string SpoRefreshTokenSettingName = "SharePointRefreshToken";
        private const string SpoRefreshTokenTag = "spo_refresh_token";

        /// <summary>
        /// Gets the stored refresh token for the Tallanor storage descriptor with the specified guid.
        /// </summary>
        /// <param name="gsdGuid">Guid of the GSD.</param>
        /// <returns>The stored refresh token or <c>null</c> if the token has not been stored.</returns>
        public static string Get(string gsdGuid)
        {
            return ClusterSettings.GetSingleUserSetting(new Guid(gsdGuid), SpoRefreshTokenSettingName, SpoRefreshTokenTag);
        }

        /// <summary>
        /// Called from ClientInvoke whenever the client reports a changed token.
        /// </summary>
        public static bool Set(string gsdGuid, string token)
        {
            return ClusterSettings.AddOrUpdateUserSetting(new Guid(gsdGuid), SpoRefreshTokenSettingName, token, SpoRefreshTokenTag);
        }

        public static void Clear(string gsdGuid)
        {
            ClusterSettings.DeleteUserSetting(new Guid(gsdGuid), SpoRefreshTokenSettingName, SpoRefreshTokenTag, null);
        }
    }
}
