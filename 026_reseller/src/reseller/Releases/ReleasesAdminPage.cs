/*
 * Base page for release admin pages: during Page_Init it grants access only to a valid session
 * with an admin or cluster-admin role. Otherwise it blanks the token cookie and redirects to the
 * login page.
 */
using System;
using System.Web;


namespace reseller.Releases
{
    public class ReleasesAdminPage : WelreTor.BasePage
    {
        private bool _isAuthenticated = false;
        private bool _redirectIfNotAuthenticated = true;

        public bool IsAuthenticated
        {
            get { return _isAuthenticated; }
        }

        /// <summary>
        /// Write-only, and read in Page_Init, so it must be set before init runs to stop the
        /// redirect.
        /// </summary>
        public bool RedirectIfNotAuthenticated
        {
            set { _redirectIfNotAuthenticated = value; }
        }

        protected void Page_Init(object sender, EventArgs e)
        {
            _isAuthenticated = false;
            if (IsValidSession && (SessionIsClusterAdmin || SessionIsAdmin))
            {
                _isAuthenticated = true;
            }
            else
            {
                // Blanked before any redirect, so it is cleared even when redirecting is turned
                // off.
                SetDomainCookie("y-glad-token", "");
                if (_redirectIfNotAuthenticated)
                    Response.Redirect("/portal/LoginPage.aspx");
            }
        }


    }
}
