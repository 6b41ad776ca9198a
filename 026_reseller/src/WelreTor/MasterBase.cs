using System;
using System.Web;
using System.Web.UI;

namespace WelreTor
{
    /// <summary>
    /// Base of the masters of the reseller sites: the partner and branding of the page shown in it.
    /// </summary>
    public class MasterBase : MasterPage
    {
        public Guid PageCompanyId
        {
            get
            {
                BasePage page = Page as BasePage;
                return page == null ? Guid.Empty : page.PageCompanyId;
            }
        }

        /// <summary>
        /// Whose branding the page shows: the partner's, else the tenant's of the signed-in user,
        /// else the cluster's (Guid.Empty).
        /// </summary>
        public Guid GetBrandingSettingObjectId()
        {
            BasePage page = Page as BasePage;
            if (page == null)
                return Guid.Empty;
            if (page.PageCompanyId != Guid.Empty)
                return page.PageCompanyId;
            if (page.SessionUser != null)
                return page.SessionUser.DomainId;
            return Guid.Empty;
        }
    }

    /// <summary>
    /// The ExtJS theme a user picked (cookie "mytheme"): the steel theme, or one of ExtJS's own.
    /// </summary>
    public class MyTheme
    {
        public const string DefaultTheme = "/webui/mytheme/c2steel/theme-steel-all.css";

        public static string GetThemeStringByCookieValue(HttpCookie cookie)
        {
            string theme = cookie == null ? null : cookie.Value;
            switch (theme)
            {
                case "neptune":
                case "gray":
                case "classic":
                case "access":
                    return "/webui/ext42/resources/ext-theme-" + theme + "/ext-theme-" + theme + "-all.css";
                default:
                    return DefaultTheme;
            }
        }
    }
}
