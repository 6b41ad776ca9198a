/*
 * Master page for the signup pages; its only logic is IsServo, which calls the IsServoEdition
 * check on every read.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using user;

namespace LannolixSignup
{
    public partial class SiteSignup : System.Web.UI.MasterPage
    {
        public bool IsServo
        {
            get { return user.TallanorCloud.IsServoEdition(); }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
