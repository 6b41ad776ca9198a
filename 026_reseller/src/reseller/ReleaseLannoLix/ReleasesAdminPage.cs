using System;
using WelreTor;

namespace reseller.ReleaseLannoLix
{
    
    /// <summary>
    /// Base page for release administration.  
    /// </summary>
    public class ReleasesAdminPage : BasePage
    {
        private bool _isAuthenticated = false;

        /// <summary>
        ///Indicates if current user has enough power to access this page.
        /// </summary>
        public bool IsAuthenticated
        {
            get { return _isAuthenticated; }
        }

        private bool _redirectIfNotAuthenticated = true;

        /// <summary>
        ///Indicates if to redirect if user is not authenticated. Default is true.
        ///</summary>
        public bool RedirectIfNotAuthenticated
        {
            set { _redirectIfNotAuthenticated = value; }
        }

        /// <summary>
        /// The check runs in Init, so access is settled before any Load handler on a derived page
        /// runs.
        /// </summary>
        protected void Page_Init(object sender, EventArgs e)
        {
         
            // Reset on every request, because the page instance must not carry a granted state
            // forward.
            _isAuthenticated = false;
            
            if (IsValidSession  && (SessionIsClusterAdmin || SessionIsAdmin) ) {
                _isAuthenticated = true;
            }
            else {
                // The token cookie is blanked before redirecting, so a stale session is not
                // reused. When redirect is off the page still renders, and callers must check
                // IsAuthenticated themselves.
                SetDomainCookie("y-glad-token", "");
                
                if (_redirectIfNotAuthenticated)
                    Response.Redirect("/portal/LoginPage.aspx");
            }
        }
    }
}
