/*
 * Code-behind with no server logic; Page_Load is empty, so the markup renders as written.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using user;

namespace cloudenterprise
{
    public partial class ClientDeployment : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
