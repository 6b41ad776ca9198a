/* For XML manipulation */
using System.Xml.Serialization;
using System;
using System.Xml.XPath;

using user;

namespace cloudenterprise
{
    public partial class BrandingGuide : System.Web.UI.Page
    {
        /// <summary>
        /// Empty handler: the page does no server work, so its markup renders as written.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
